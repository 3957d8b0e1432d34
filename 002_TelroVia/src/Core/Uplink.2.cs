namespace TelroVia.Core;

// Default-route uplink: gateway, interface index, source address, alias, address family and Wi-Fi flag.
public sealed record Uplink(string Gateway, int IfIndex, string Src, string Alias = "?", bool Ipv6 = false, bool Wifi = false);

public sealed record PingStats(double? Avg, double? Min, double? Max, double Loss, int N);
