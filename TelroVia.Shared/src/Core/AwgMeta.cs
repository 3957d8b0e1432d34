/*
 * Carries a configuration's name, FEC port and key, alternative ports and routing. HasFec is true
 * only when the port lies in 1–65535 and the key is non-empty.
 */
namespace TelroVia.Core;

/// <summary>
/// What a whole multi-line AWG configuration means to the app overlay. A
/// configuration is several lines — Interface, Peer, keys, plus the AWG
/// parameters the overlay strips before use — and the name, the FEC port and
/// the alternative ports ride in lines the # and ## comment conventions (from
/// amnezia-vpn/amnezia-client) already define. WireGuard and OpenVPN have no
/// such lines and yield <see cref="HasFec"/> == false.
/// </summary>
public sealed record AwgMeta(
    string? Name,
    int? FecPort,
    string? FecKey,
    int[] Alt,
    string? Routing)
{
    /// <summary>
    /// Port 0 or 65536, or a null or empty key, gives false.
    /// </summary>
    public bool HasFec => FecPort is > 0 and < 65536 && !string.IsNullOrEmpty(FecKey);
}
