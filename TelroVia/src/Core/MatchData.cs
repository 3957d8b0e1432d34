/*
 * Converts one match's recorded timeline to and from a JSON object. ToJson writes a version
 * marker, the column names and each sample as a positional array through Sample.ToJson. FromJson
 * rebuilds the record, returns null when the node is not an object or has no numeric start, and
 * fills other missing keys with defaults instead of failing.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>One match's recorded timeline. Samples are stored positionally as
/// [t, match_icmp, match_tcp, tunnel]; the "fields" entry names the columns.</summary>
public sealed class MatchData
{
    public double Start { get; set; }
    public double? End { get; set; }
    public string? Server { get; set; }
    public string? Location { get; set; }
    public string? Mode { get; set; }
    public bool Fec { get; set; }
    public List<string> Peers { get; set; } = new();
    public List<Sample> Samples { get; set; } = new();
    public double LastSeen { get; set; }

    /// <summary>The target the session measured against; null when none is known.</summary>
    public string? Target { get; set; }

    /// <summary>
    /// FromJson never reads the version and fields entries back, so sample rows must keep the
    /// column order t, match_icmp, match_tcp, tunnel.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["version"] = 1,
        ["start"] = Start,
        ["fields"] = new JsonArray("t", "match_icmp", "match_tcp", "tunnel"),
        ["server"] = Server,
        ["location"] = Location,
        ["mode"] = Mode,
        ["fec"] = Fec,
        ["peers"] = new JsonArray(Peers.Select(p => (JsonNode)p).ToArray()),
        ["samples"] = new JsonArray(Samples.Select(s => (JsonNode)s.ToJson()).ToArray()),
        ["last_seen"] = LastSeen,
        ["target"] = Target,
        ["end"] = End,
    };

    /// <summary>null, if the record is unreadable.</summary>
    public static MatchData? FromJson(JsonNode? d)
    {
        // A missing or non-numeric start makes the whole record unreadable; every other key is
        // optional.
        var start = JsonFile.Num(d, "start");
        if (d is not JsonObject || start is null) return null;
        // Null peers become empty strings, rows that Sample.FromJson rejects are dropped, Fec
        // defaults to false and an absent last_seen falls back to Start.
        return new MatchData
        {
            Start = start.Value,
            End = JsonFile.Num(d, "end"),
            Server = JsonFile.Str(d, "server"),
            Location = JsonFile.Str(d, "location"),
            Mode = JsonFile.Str(d, "mode"),
            Fec = JsonFile.Bool(d, "fec") ?? false,
            Peers = (d["peers"] as JsonArray)?.Select(p => p?.ToString() ?? "").ToList() ?? new List<string>(),
            Samples = (d["samples"] as JsonArray)?.Select(Sample.FromJson).OfType<Sample>().ToList() ?? new List<Sample>(),
            LastSeen = JsonFile.Num(d, "last_seen") is { } ls ? ls : start.Value,
            Target = JsonFile.Str(d, "target"),
        };
    }
}
