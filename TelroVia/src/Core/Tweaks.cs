using System.IO;
using System.Net.NetworkInformation;
using System.Windows;

namespace TelroVia.Core;

/// <summary>
/// Options that only act while the toggle is on and put back what they move.
/// Each step is logged — system settings are never changed silently.
/// </summary>
public sealed class Tweaks
{
    private const double HeavyMbps = 4;
    private static readonly TimeSpan WifiRestoreGrace = TimeSpan.FromMinutes(5);
    private static readonly string StateFile = Path.Combine(Paths.Run, "wifi-guard.txt");
    private const double WifiGuardAfter = 45;

    private readonly Engine _engine;
    private readonly Action<string> _log;
    private readonly Action<string, string> _toast;
    private readonly HashSet<int> _boosted = [];

    private string? _wifiOff;
    private DateTime _lastMatch;
    private (long bytes, DateTime at)? _last;
    private int _heavyTicks;
    private bool _heavyWarned;

    public Tweaks(Engine e, Action<string> log, Action<string, string> toast)
    { _engine = e; _log = log; _toast = toast; }

    private static long? UplinkBytes(int ifIndex)
    {
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                if (n.GetIPProperties().GetIPv4Properties()?.Index == ifIndex)
                {
                    var s = n.GetIPStatistics();
                    return s.BytesReceived + s.BytesSent;
                }
        }
        catch (NetworkInformationException) { }
        return null;
    }

    private static WinNet.RunResult Netsh(string alias, bool enabled) =>
        WinNet.RunHiddenRaw(Path.Combine(Environment.SystemDirectory, "netsh.exe"),
            $"wlan set autoconfig enabled={(enabled ? "yes" : "no")} interface=\"{alias.Replace("\"", "")}\"", 15);

    /// <summary>Stops Wi-Fi background scanning on the given interface; a marker file
    /// lets a later start turn it back on if this run ends without restoring it.</summary>
    private void WifiScan(string alias, bool enabled)
    {
        if (!enabled) // stop scanning; the marker file is written first
        {
            File.WriteAllText(StateFile, alias);
            var r = Netsh(alias, false);
            if (r.Code == 0)
            {
                _wifiOff = alias;
                _log($"جست‌وجوی خودکار وای‌فای ({alias}) متوقف شد (تا 5 دقیقه بعد از آخرین مسابقه)");
            }
            else
            {
                File.Delete(StateFile); // نشد خاموشش کرد، فایل به حالت جلو نماند
                _log("توقف جست‌وجوی وای‌فای ناموفق بود: " + (r.Out + " " + r.Err).Trim());
                _wifiOff = null;
            }
        }
    }

    public void RestoreWifi()
    {
        var a = _wifiOff;
        _wifiOff = null;
        if (a == null) return;
        var r = Netsh(a, true);
        if (r.Code == 0) File.Delete(StateFile); // همین که روشن شد، نشانه باید پاک بشود
        _log(r.Code == 0 ? $"جست‌وجوی خودکار وای‌فای ({a}) دوباره روشن شد" : "روشن کردن دوباره‌ی جست‌وجوی وای‌فای ناموفق بود: " + r.Out);
    }

    /// <summary>Called every few seconds: the Wi-Fi guard, the heavy-traffic warning and the game priority boost.</summary>
    public void Tick()
    {
        var live = _engine.Recorder?.Live ?? LiveInfo.Idle;
        var now = DateTime.UtcNow;
        var up = _engine.Uplink ?? WinNet.FindUplink();
        if (live.Active) _lastMatch = now;

        // Wi-Fi guard: after 45 s of a live match on Wi-Fi, background scanning stops; back 5 min after the match
        if (_engine.Prefs.WifiGuard && live.Active && live.Elapsed >= WifiGuardAfter && up is { Wifi: true } && _wifiOff == null)
            WifiScan(up.Alias, false);
        else if (_wifiOff != null && (!_engine.Prefs.WifiGuard || (!live.Active && now - _lastMatch >= WifiRestoreGrace)))
            RestoreWifi();

        // heavy traffic on the uplink during a match (downloads, streams) is warned about once per match
        if (live.Active && up != null && UplinkBytes(up.IfIndex) is { } bytes)
        {
            if (_last is { } l && (now - l.at).TotalSeconds > 0)
            {
                double mbps = (bytes - l.bytes) * 8 / 1e6 / (now - l.at).TotalSeconds;
                _heavyTicks = mbps > HeavyMbps ? _heavyTicks + 1 : 0;
                if (_heavyTicks >= 2 && !_heavyWarned)
                {
                    _heavyWarned = true;
                    _log($"ترافیک سنگین دیگری حین مسابقه ({mbps:0.#} Mbps)");
                    _toast("ترافیک سنگین دیگری (دانلود یا پخش) روی اینترنت هست؛ پینگ بازی بالا می‌رود", "warn");
                }
            }
            _last = (bytes, now);
        }
        else if (!live.Active) { _last = null; _heavyTicks = 0; _heavyWarned = false; }

        // game priority: each running game process once
        if (!_engine.Prefs.GamePriority) return;
        var pids = WinNet.PidsByName([Plan.GameExe]).Select(p => p.Pid).ToHashSet();
        _boosted.IntersectWith(pids);
        foreach (var pid in pids.Where(p => !_boosted.Contains(p)))
        {
            try
            {
                using var proc = System.Diagnostics.Process.GetProcessById(pid);
                proc.PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                _log($"اولویت پردازش بازی (PID {pid}) بالا برده شد");
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
            { _log("بالا بردن اولویت بازی ناموفق بود: " + e.Message); }
            _boosted.Add(pid);
        }
    }

    /// <summary>Anything a previous run left switched off, back on. The file survives a hard exit, not just a soft close.
    /// The marker is deleted even when netsh fails, so a bad entry is not retried on every start.</summary>
    public static void StartupRestore(Action<string> log)
    {
        try
        {
            if (!File.Exists(StateFile)) return;
            var a = File.ReadAllText(StateFile).Trim();
            if (a != "" && Netsh(a, true).Code == 0)
                log($"جست‌وجوی خودکار وای‌فای ({a}) که از اجرای قبلی خاموش مانده بود روشن شد");
            File.Delete(StateFile);
        }
        catch (IOException) { }
    }
}
