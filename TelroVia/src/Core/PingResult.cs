/*
 * One ping sample; speed-test routing falls back to Tunnel when SpeedTunnel is null.
 */
namespace TelroVia.Core;

public sealed record PingResult(double? Ms, bool Tunnel, long Ts, double? Down = null, double? Up = null, string? Target = null, bool? SpeedTunnel = null)
{
    public bool SpeedThroughTunnel => SpeedTunnel ?? Tunnel;
}
