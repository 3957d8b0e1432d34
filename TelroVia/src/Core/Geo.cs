/*
 * Immutable positional record of four nullable location strings, compared by value.
 */
namespace TelroVia.Core;

public sealed record Geo(string? Cc, string? Country, string? City, string? Ip);
