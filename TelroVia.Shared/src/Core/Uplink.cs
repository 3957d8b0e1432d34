namespace TelroVia.Core;

/// <summary>Default gateway on the lowest-metric default route.</summary>
public sealed record Uplink(
    string Gateway, int IfIndex, string Src,
    string Alias = "?", bool Ipv6 = false, bool Wifi = false);
