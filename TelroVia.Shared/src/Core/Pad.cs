namespace TelroVia.Core;

/// <summary>A detected pad: its index, whether it is wired, and its battery level.</summary>
public sealed record Pad(int Index, bool Wired, int Level);
