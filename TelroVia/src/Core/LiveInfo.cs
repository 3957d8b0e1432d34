namespace TelroVia.Core;

/// <summary>One latency sample — a row of a match's history.</summary>
public sealed record Sample(double T, double? MatchIcmp, double? MatchTcp, double? Tunnel)
{
    /// <summary>ICMP if available, TCP otherwise.</summary>
    public double? MatchPing => MatchIcmp ?? MatchTcp;

    public System.Text.Json.Nodes.JsonArray ToJson() => new(T, MatchIcmp, MatchTcp, Tunnel);

    public static Sample? FromJson(System.Text.Json.Nodes.JsonNode? n)
    {
        if (n is not System.Text.Json.Nodes.JsonArray a || a.Count < 4) return null;
        var t = JsonFile.Num(a[0]);
        return t is null ? null : new Sample(t.Value, JsonFile.Num(a[1]), JsonFile.Num(a[2]), JsonFile.Num(a[3]));
    }
}

/// <summary>Live session state. <see cref="Idle"/> when there's nothing to show.</summary>
public sealed record LiveInfo(bool Active = false, string? File = null, double Start = 0, double Elapsed = 0,
    string? Target = null, Sample? Last = null, string? LastFile = null)
{
    public static readonly LiveInfo Idle = new(Active: false);
}
