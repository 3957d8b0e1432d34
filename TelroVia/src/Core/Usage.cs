/*
 * Tracks received and sent bytes per day and per Persian-calendar month and stores the totals in a
 * local JSON file. Tick samples the cumulative counters of the active physical interfaces, adds
 * each interface's growth since the previous Tick, and writes the file at most once every 30
 * seconds. Roll runs under the lock before any read or update, so totals from a past day or month
 * are zeroed before anything uses them. Save writes any pending changes immediately.
 */
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>Daily + monthly volume (Persian calendar months) — local-only file.</summary>
public sealed class Usage
{
    private static readonly string FilePath = Path.Combine(Paths.Data, "usage.json");
    private static readonly PersianCalendar Persian = new();
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(30);

    private readonly object _lock = new();
    /// <summary>
    /// Holds the last cumulative counters seen per interface Id, which are used only to compute the
    /// deltas in Tick.
    /// </summary>
    private readonly Dictionary<string, (long Rx, long Tx)> _last = new();
    private string _day, _month;
    private long _dayRx, _dayTx, _monthRx, _monthTx;
    private bool _dirty;
    private DateTime _saved = DateTime.UtcNow;

    public Usage()
    {
        JsonNode? d = JsonFile.Read(FilePath);
        _day = JsonFile.Str(d, "day") ?? "";
        _month = JsonFile.Str(d, "month") ?? "";
        _dayRx = (long)(JsonFile.Num(d, "day_rx") ?? 0);
        _dayTx = (long)(JsonFile.Num(d, "day_tx") ?? 0);
        _monthRx = (long)(JsonFile.Num(d, "month_rx") ?? 0);
        _monthTx = (long)(JsonFile.Num(d, "month_tx") ?? 0);
    }

    public UsageInfo Info
    {
        get
        {
            lock (_lock)
            {
                Roll();
                // Returns the day total, the month total, and the month's received and sent bytes,
                // in that order.
                return new UsageInfo(_dayRx + _dayTx, _monthRx + _monthTx, _monthRx, _monthTx);
            }
        }
    }

    public void Tick()
    {
        // The interface counters are read before the lock is taken, so the lock is held only while
        // merging.
        Dictionary<string, (long Rx, long Tx)> now = Counters();
        lock (_lock)
        {
            Roll();
            foreach ((string id, (long rx, long tx)) in now)
            {
                if (_last.TryGetValue(id, out (long Rx, long Tx) prev))
                {
                    // A counter that went backwards, as after an interface reset, adds nothing for
                    // this tick. For example, with a previous value of 1000, a reading of 1500
                    // adds 500, while a reading of 200 adds 0 and becomes the new baseline.
                    long drx = rx >= prev.Rx ? rx - prev.Rx : 0;
                    long dtx = tx >= prev.Tx ? tx - prev.Tx : 0;
                    if (drx + dtx > 0)
                    {
                        _dayRx += drx;
                        _dayTx += dtx;
                        _monthRx += drx;
                        _monthTx += dtx;
                        _dirty = true;
                    }
                }
                // An interface seen for the first time only records its baseline, so bytes it
                // carried before this point are never counted.
                _last[id] = (rx, tx);
            }

            // Automatic writes are throttled by the time of the last attempt; Save bypasses this
            // throttle.
            if (_dirty && DateTime.UtcNow - _saved >= SaveEvery)
                SaveLocked();
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            if (_dirty)
                SaveLocked();
        }
    }

    private void SaveLocked()
    {
        try
        {
            JsonFile.Write(FilePath, new JsonObject
            {
                ["day"] = _day,
                ["month"] = _month,
                ["day_rx"] = _dayRx,
                ["day_tx"] = _dayTx,
                ["month_rx"] = _monthRx,
                ["month_tx"] = _monthTx,
            });
            // A failed write leaves _dirty set, but _saved still advances, so the next automatic
            // attempt waits another 30 seconds.
            _dirty = false;
        }
        catch
        {
        }
        _saved = DateTime.UtcNow;
    }

    private void Roll()
    {
        DateTime now = DateTime.Now;
        string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The month key is the Persian year and a two-digit Persian month, so month 7 becomes
        // "07"; the day key uses the local Gregorian date.
        string month = $"{Persian.GetYear(now)}-{Persian.GetMonth(now):00}";
        if (day != _day)
        {
            _day = day;
            _dayRx = _dayTx = 0;
            _dirty = true;
        }
        if (month != _month)
        {
            _month = month;
            _monthRx = _monthTx = 0;
            _dirty = true;
        }
    }

    private static Dictionary<string, (long Rx, long Tx)> Counters()
    {
        Dictionary<string, (long Rx, long Tx)> c = new();
        try
        {
            foreach (NetworkInterface ni in
                     NetworkInterface.GetAllNetworkInterfaces())
            {
                // Down, loopback and tunnel-type interfaces are skipped, as are the two interfaces
                // named by Engine.AwgIf and Engine.TunIf.
                if (ni.OperationalStatus != OperationalStatus.Up
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                    || ni.Name == Engine.AwgIf || ni.Name == Engine.TunIf)
                    continue;
                IPInterfaceStatistics s = ni.GetIPStatistics();
                c[ni.Id] = (s.BytesReceived, s.BytesSent);
            }
        }
        catch (NetworkInformationException)
        {
        }
        // If enumeration throws NetworkInformationException, only the interfaces collected before
        // the error are returned.
        return c;
    }
}
