/*
 * Records a player's ping during game matches and keeps a history of them on disk. A background
 * thread wakes about once a second and, under a lock, asks the engine's state and collects the
 * game's active flows on the match port range. While any flow is active it opens or extends a
 * match record, picks a primary peer, measures ICMP, TCP and gateway round trips to it, appends a
 * sample and publishes a fresh Live snapshot. Finish runs when no peer has been active for
 * MatchTimeout seconds, the engine goes down, or StopMatch is called, and it shares the lock so it
 * cannot interleave with a tick.
 */
using System.IO;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>
/// ضبط پینگ بازیکن هنگام مسابقه و ذخیره تاریخچه.
/// </summary>
public sealed class Recorder
{
    private const int MatchPortMin = Engine.MatchPortMin, MatchPortMax = Engine.MatchPortMax;
    /// <summary>
    /// Both values are seconds: a flow or match counts as over after 20 s without activity, and a
    /// match shorter than 60 s is discarded.
    /// </summary>
    private const double MatchTimeout = 20, MinMatch = 60;
    /// <summary>
    /// Once a match is written, files beyond this many are deleted, oldest name first.
    /// </summary>
    private const int KeepMatches = 200;

    private readonly Engine _engine;
    private readonly Action<string> _log;

    /// <summary>
    /// The snapshot is replaced whole rather than mutated, and volatile lets readers on other
    /// threads see the newest one.
    /// </summary>
    public volatile LiveInfo Live = LiveInfo.Idle;
    private MatchData? _rec;
    /// <summary>
    /// The primary peer's port, used by the TCP ping fallback.
    /// </summary>
    private int _targetPort;

    // جریان‌های بازی زیر پورت مسابقه: حفظ ناقص دسترس بین نمونه‌ها حتی وقتی لحظه‌ای دسترسی نیست
    private readonly object _lock = new();
    /// <summary>
    /// The value holds the byte total last seen and the Unix time in seconds when it last changed.
    /// </summary>
    private readonly Dictionary<(string Ip, string Proto, int Port), (long Bytes, double Last)> _flows = new();

    public Recorder(Engine engine, Action<string> log)
    {
        _engine = engine;
        _log = log;
    }

    /// <summary>
    /// Unix time in seconds with a millisecond fraction.
    /// </summary>
    private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    public void Start()
    {
        new Thread(Run) { IsBackground = true, Name = "recorder" }.Start();
    }

    private void Run()
    {
        while (true)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The lock is shared with StopMatch, so a manual stop never lands halfway through
                // a tick.
                lock (_lock) Tick();
            }
            catch (Exception e)
            {
                _log("recorder: " + e.Message);
            }
            // Keeps a one-second period: a 0.3 s tick sleeps 0.7 s, and a 1.2 s tick still sleeps
            // the 0.05 s floor.
            Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0.05, 1 - sw.Elapsed.TotalSeconds)));
        }
    }

    /// <summary>اتصال‌های فعال بازی زیر پورت مسابقه با وابستگی به شرایط.</summary>
    private List<(string Ip, string Proto, int Port, double Last)> Peers(bool direct)
    {
        double now = Now();
        var seen = new HashSet<(string, string, int)>();
        if (direct)
        {
            // مسابقه مستقیم: فلوها از دسترسی جزئیِ ETW نود (پروسس، سایز واقعی، زمان)؛
            // fallback اگر ETW در دسترس نباشد
            var gamePids = WinNet.PidsByName([Plan.GameExe]).Select(p => p.Pid).ToHashSet();
            // The game's process IDs are handed to EtwNet before its flows are read.
            EtwNet.GamePids = gamePids;
            if (EtwNet.Running)
            { 
                foreach (var (ip, proto, port, bytes, last) in EtwNet.Flows(MatchTimeout))
                {
                    if (port is < MatchPortMin or > MatchPortMax) continue;
                    seen.Add((ip, proto, port));
                    _flows[(ip, proto, port)] = (bytes, last);
                }
            }
            else if (gamePids.Count > 0)
            {
                foreach (var (pid, _, ip, port) in WinNet.TcpConnections())
                {
                    if (!gamePids.Contains(pid) || port is < MatchPortMin or > MatchPortMax) continue;
                    var k = (ip, "tcp", port);
                    seen.Add(k);
                    // Because this path has no byte counter, a connection stays active for as long
                    // as it is listed.
                    _flows[k] = (0, now); // شمارنده سایز نداریم؛ زمان=اکنون
                }
            }
        }
        // Direct mode iterates an empty array, so engine connections are read only in tunnelled
        // modes.
        foreach (var c in direct ? new JsonArray() : _engine.Connections())
        {
            var meta = c?["metadata"];
            if (!string.Equals(Path.GetFileName(JsonFile.Str(meta, "processPath") ?? ""), Plan.GameExe,
                    StringComparison.OrdinalIgnoreCase)) continue;
            int port = (int?)JsonFile.Num(meta, "destinationPort") ?? 0;
            if (port is < MatchPortMin or > MatchPortMax) continue;
            string ip = JsonFile.Str(meta, "destinationIP") ?? "";
            if (ip == "" || ip.Contains(':')) continue; // IPv6 از دسترسی تونلی نداریم
            var key = (ip, JsonFile.Str(meta, "network") ?? "tcp", port);
            // Upload and download are summed because only a change in the total matters.
            long bytes = (long)((JsonFile.Num(c, "upload") ?? 0) + (JsonFile.Num(c, "download") ?? 0));
            seen.Add(key);
            // Last moves only when the byte total changes, so an idle open connection ages out:
            // 5000 bytes at t=100 and still 5000 at t=121 drops it from the result.
            if (!_flows.TryGetValue(key, out var prev)) _flows[key] = (bytes, now);
            else if (bytes != prev.Bytes) _flows[key] = (bytes, now);
        }
        // فلوهای تمام‌شده: بعد از مهلت حذف؛ قبل از آن با زمان قبلی برگردانده می‌شوند
        foreach (var key in _flows.Where(kv => now - kv.Value.Last > MatchTimeout && !seen.Contains(kv.Key))
                                   .Select(kv => kv.Key).ToList())
            _flows.Remove(key);
        // Entries older than MatchTimeout that were seen this tick stay in the dictionary but are
        // not returned.
        return _flows.Where(kv => now - kv.Value.Last <= MatchTimeout)
                     .Select(kv => (kv.Key.Ip, kv.Key.Proto, kv.Key.Port, kv.Value.Last)).ToList();
    }

    private void Tick()
    {
        var s = _engine.State;
        bool direct = s.Mode == "direct";
        // While the engine is down no peers are gathered, which lets the timeout check below
        // finish any open match.
        var peers = s.Up ? Peers(direct) : new List<(string Ip, string Proto, int Port, double Last)>();
        double now = Now();

        if (peers.Count > 0)
        {
            if (_rec == null)
            {
                Directory.CreateDirectory(Paths.Matches);
                _rec = new MatchData
                {
                    Start = Math.Round(now, 1),
                    Server = direct ? null : s.ServerIp,
                    Location = s.ServerName,
                    Mode = s.Mode,
                    Fec = s.Fec,
                };
                _log("مسابقه شروع شد: " + string.Join("، ", peers.Select(p => $"{p.Ip}:{p.Port}/{p.Proto}")));
            }
            // Max keeps LastSeen from moving backwards when the newest flow drops out.
            _rec.LastSeen = Math.Max(_rec.LastSeen, peers.Max(p => p.Last));
            // Because false sorts before true, Last picks the most recently active UDP peer, or
            // the most recent TCP peer if there is no UDP peer.
            var primary = peers.OrderBy(p => p.Proto == "udp").ThenBy(p => p.Last).Last();
            _rec.Target = primary.Ip;
            _targetPort = primary.Port;
            foreach (var (ip, proto, port, _) in peers)
            {
                string key = $"{ip}:{port}/{proto}";
                if (!_rec.Peers.Contains(key)) _rec.Peers.Add(key);
            }
        }

        // With no match open, Live goes idle but keeps the last saved file name.
        if (_rec == null) { Live = new LiveInfo(LastFile: Live.LastFile); return; }

        // A LastSeen of 0 is treated as now, giving a gap of 0, so only a real gap over 20 s or a
        // down engine ends the match.
        if (now - (_rec.LastSeen == 0 ? now : _rec.LastSeen) > MatchTimeout || !s.Up)
        {
            Finish();
            return;
        }

        double? tcp, icmp, tunnel;
        if (s.Mode == "awg")
        {
            // مسیر تونل: میانبر مودم + کنترل مقصد هر دو روی اینترفیس تونل
            string target = _rec!.Target!, src = s.ClientIp!, gw = _engine.TunGw;
            // Both ICMP pings run in parallel with the TCP measurement, and their results are
            // joined after it.
            var tA = Task.Run(() => WinNet.IcmpPing(target, src));
            var tB = Task.Run(() => WinNet.IcmpPing(gw, src));
            // TcpRtt is tried first; only if it gives null is a TCP ping to the peer's port made.
            tcp = WinNet.TcpRtt(target, src) ?? WinNet.TcpPing(target, _targetPort, src, 0.9);
            icmp = tA.Result; tunnel = tB.Result;
        }
        else
        {
            // ICMP روی همان IP نسخه‌ی اینترفیس پایه (IPv6 مقصد با IPv4 ارسال نمی‌شود)
            string target = _rec!.Target!;
            int port = _targetPort;
            var u = _engine.Uplink;
            // IPv6 targets get no ICMP value, and a missing uplink gives no gateway value.
            var tA = Task.Run<double?>(() => target.Contains(':') ? null : WinNet.IcmpPing(target, u?.Src));
            var tB = Task.Run<double?>(() => u == null ? null : WinNet.IcmpPing(u.Gateway, u.Src));
            // The uplink source address is passed only for IPv4 targets.
            tcp = WinNet.TcpRtt(target, u?.Src) ?? WinNet.TcpPing(target, port, target.Contains(':') ? null : u?.Src, 0.9);
            icmp = tA.Result; tunnel = tB.Result;
        }
        // Sample time is seconds since the match start, rounded to 0.1 and never negative.
        double rel = Math.Max(0, Math.Round(now - _rec!.Start, 1));
        var sample = new Sample(rel, icmp, tcp, tunnel);
        _rec.Samples.Add(sample);
        // Partial saves happen on the 1st, 11th, 21st and later such samples.
        if (_rec.Samples.Count % 10 == 1) Save();
        Live = new LiveInfo(true, NameOf(_rec), _rec.Start, rel, _rec.Target, sample);
    }

    /// <summary>
    /// The file name is the whole start second, so 12345.6 gives "12345.json".
    /// </summary>
    private static string NameOf(MatchData rec) => $"{(long)rec.Start}.json";

    private void Save()
    {
        var j = _rec!.ToJson();
        // A null end marks a file written while its match is still in progress.
        j["end"] = null;
        JsonFile.Write(Path.Combine(Paths.Matches, NameOf(_rec)), j);
    }

    private void Finish()
    {
        // Clearing the record and flows before the null check means the next tick always starts a
        // fresh match.
        var rec = _rec;
        _rec = null;
        _flows.Clear();
        if (rec == null) return;
        string path = Path.Combine(Paths.Matches, NameOf(rec));
        // With Start 1000 and LastSeen 1075, last is 75, samples with T ≤ 76 are kept, the samples
        // taken while waiting out the timeout are dropped, and End becomes 1075.
        double last = (rec.LastSeen == 0 ? rec.Start : rec.LastSeen) - rec.Start;
        rec.Samples = rec.Samples.Where(s => s.T <= last + 1).ToList();
        rec.End = Math.Round(rec.Start + last, 1);
        if (last < MinMatch)
        {
            // This removes any partial file that Save wrote for the short session.
            File.Delete(path);
            _log($"جلسه‌ی کوتاه روی پورت مسابقه ({last:0} ثانیه) ذخیره نشد");
        }
        else
        {
            JsonFile.Write(path, rec.ToJson());
            _log($"مسابقه ثبت شد: {last / 60:0.0} دقیقه، {rec.Samples.Count} نمونه");
            // Ordinal name order keeps the KeepMatches last-sorting files and deletes the rest.
            foreach (var old in Directory.GetFiles(Paths.Matches, "*.json").Order(StringComparer.Ordinal)
                                         .SkipLast(KeepMatches)) File.Delete(old);
        }
        Live = new LiveInfo(LastFile: last >= MinMatch ? Path.GetFileName(path) : null);
    }

    /// <summary>پایان دستی مسابقه (قطع اتصال از داشبورد).</summary>
    public void StopMatch()
    {
        lock (_lock)
        {
            Finish();
        }
    }
}
