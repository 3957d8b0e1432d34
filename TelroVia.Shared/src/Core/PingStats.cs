namespace TelroVia.Core;

/// <summary>Loss 0-100, 100 = host unreachable (avg/min/max null).</summary>
public sealed record PingStats(double? Avg, double? Min, double? Max, double Loss, int N);
