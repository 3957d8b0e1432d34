/*
 * Turns recorded match files into latency statistics and spike lists, caching each parsed file
 * together with its summary. Load reads a JSON file under Paths.Matches and reparses and
 * resummarizes it only when its UTC last-write time changes. List loads every file in descending
 * ordinal name order and skips unreadable ones. Delete checks the name before removing the file
 * and its cache entry, and all cache access holds CacheLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelroVia.Core;

public sealed record MatchListItem(string Name, double Start, double Duration, double? Avg, double? Max, double Loss, int Spikes, string Mode, bool Fec);

public static class Matches
{
    // key → (mtimeUTC, MatchData, MatchSummary)
    private static readonly Dictionary<string, (DateTime M, MatchData D, MatchSummary S)> Cache = new();
    private static readonly object CacheLock = new();

    private static double R1(double v) => Math.Round(v, 1);

    public static MatchSummary Summarize(MatchData d)
    {
        var n = d.Samples.Count;
        var icmpRows = d.Samples.Count(x => x.MatchIcmp != null);
        // ICMP is used only when at least 30% of samples carry it, so 3 of 10 qualifies and 2 does
        // not; rows without ICMP then fall back to TCP.
        var useIcmp = n > 0 && icmpRows >= n * 0.3;
        var game = d.Samples.Select(x => useIcmp ? x.MatchIcmp ?? x.MatchTcp : x.MatchTcp).ToArray();
        var hasGame = game.Any(v => v != null);
        var tun = d.Samples.Select(x => x.Tunnel).ToArray();
        var values = (hasGame ? game : tun).OfType<double>().ToList();
        // Loss is counted against the ICMP series in ICMP mode, and against the tunnel series in
        // TCP mode or when there are no game values.
        var reference = hasGame ? (useIcmp ? game : tun) : tun;
        var lost = Enumerable.Range(0, n).Where(i => reference[i] == null).ToList();
        // A missing or non-positive End falls back to Start plus the last sample's offset.
        var end = d.End > 0 ? d.End.Value : d.Start + (n > 0 ? d.Samples[^1].T : 0);

        var ms = new MatchSummary
        {
            N = n, UseIcmp = useIcmp, HasGame = hasGame, Game = game, Tun = tun, Lost = lost,
            Loss = n > 0 ? R1(lost.Count * 100.0 / n) : 0,
            Duration = end - d.Start,
        };
        var tv = tun.OfType<double>().ToList();
        if (tv.Count > 0) ms = ms with { TunAvg = R1(tv.Average()) };
        if (values.Count == 0) return ms;

        var sorted = values.Order().ToList();
        var avg = values.Average();
        var jitter = values.Count > 1
            ? R1(values.Zip(values.Skip(1), (a, b) => Math.Abs(a - b)).Average())
            : 0;
        // With 20 values this picks index 18; with 1 or 2 values it picks index 0.
        var p95 = R1(sorted[values.Count > 1 ? (int)(values.Count * 0.95) - 1 : 0]);
        ms = ms with
        {
            Avg = R1(avg), Min = R1(sorted.Min()), Max = R1(sorted.Max()), Jitter = jitter, P95 = p95,
        };

        var med = sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2;
        // The threshold is the larger of 1.5× median and median+40: a median of 60 gives
        // max(90,100)=100, and a median of 100 gives 150.
        var thr = Math.Max(med * 1.5, med + 40);
        var cand = hasGame ? game : tun;
        var lostSet = lost.ToHashSet();

        var spikes = new List<Spike>();
        Spike? cur = null;
        for (var i = 0; i < n; i++)
        {
            var v = cand[i];
            var t = d.Samples[i].T;
            // A sample joins a spike if it has no value and is a lost reference sample, or if it
            // exceeds the threshold.
            if (v == null && lostSet.Contains(i) || v > thr)
            {
                // Hits within 3 time units of the current spike's end extend it; otherwise a new
                // spike starts.
                if (cur != null && t - cur.End <= 3)
                {
                    cur = cur with { End = t, Peak = Math.Max(cur.Peak, v ?? 0), Lost = cur.Lost + (v == null ? 1 : 0) };
                    spikes[^1] = cur;
                }
                else
                {
                    cur = new Spike(t, t, v ?? 0, v == null ? 1 : 0);
                    spikes.Add(cur);
                }
            }
        }

        return ms with { Spikes = spikes };
    }

    public static (MatchData D, MatchSummary S)? Load(string name)
    {
        var file = Path.Combine(Paths.Matches, name);
        DateTime m;
        try { if (!File.Exists(file)) return null; m = File.GetLastWriteTimeUtc(file); } catch (IOException) { return null; }
        lock (CacheLock)
        {
            if (!Cache.TryGetValue(name, out var cached) || cached.M != m)
            {
                var d = MatchData.FromJson(JsonFile.Read(file));
                // Unparseable data returns null and is not cached.
                if (d == null) return null;
                cached = (m, d, Summarize(d));
                Cache[name] = cached;
            }
            return (cached.D, cached.S);
        }
    }

    public static List<MatchListItem> List()
    {
        var list = new List<MatchListItem>();
        if (!Directory.Exists(Paths.Matches)) return list;
        foreach (var name in Directory.GetFiles(Paths.Matches, "*.json").Select(Path.GetFileName)
                     .OrderDescending(StringComparer.Ordinal))
        {
            var r = Load(name);
            if (r == null) continue;
            var (d, s) = r.Value;
            list.Add(new MatchListItem(name, d.Start, s.Duration, s.Avg, s.Max, s.Loss, s.Spikes.Count, d.Mode, d.Fec));
        }
        return list;
    }

    /// <summary>
    /// Counts files without parsing them, so unreadable files are included, unlike in List.
    /// </summary>
    public static int Count() => Directory.Exists(Paths.Matches) ? Directory.GetFiles(Paths.Matches, "*.json").Length : 0;

    public static void Delete(string name)
    {
        // Only ten ASCII digits followed by ".json" pass, e.g. "1234567890.json".
        if (!name.EndsWith(".json") || name.Length != 15 || !name[..10].All(char.IsAsciiDigit))
            throw new ArgumentException("bad match name");
        File.Delete(Path.Combine(Paths.Matches, name));
        lock (CacheLock) Cache.Remove(name);
    }
}
