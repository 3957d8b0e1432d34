/*
 * Immutable snapshot record whose properties are set only through object initializers; any left
 * unset keep their defaults of false, zero or null.
 */
using System.Text.Json.Serialization;

namespace TelroVia.Core;

public sealed record Status
{
    public bool Up { get; init; }
    public string? Busy { get; init; }
    public string? Mode { get; init; }
    /// <summary>
    /// Nullable, so an absent value stays distinct from zero.
    /// </summary>
    public long? Since { get; init; }
    public string? ServerId { get; init; }
    public string? ServerIp { get; init; }
    public string? ServerName { get; init; }
    public int Port { get; init; }
    public int FecPort { get; init; }
    public string? Routing { get; init; }
    public bool Fec { get; init; }
    public bool FecSuspended { get; init; }
    public Geo? Geo { get; init; }
    public long? HandshakeAge { get; init; }
    public long Rx { get; init; }
    public long Tx { get; init; }
    /// <summary>
    /// Nullable, so an unknown state stays distinct from false.
    /// </summary>
    public bool? Healthy { get; init; }
    public int Game { get; init; }
    public int Bypass { get; init; }
}
