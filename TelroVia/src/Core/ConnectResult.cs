/*
 * Immutable outcome record: Ok is required, every other field defaults to null or false.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TelroVia.Core;

public sealed record ConnectResult(bool Ok, string? Mode = null, bool Fec = false, bool Fallback = false,
    Dictionary<string, string>? Errors = null, string? Error = null);
