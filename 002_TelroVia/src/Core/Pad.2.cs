namespace TelroVia.Core;
public sealed record Pad(int Index, bool Wired, int Level);
