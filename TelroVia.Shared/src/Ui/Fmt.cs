/*
 * Number, size, duration and date formatting as the views show it. Latin numbers inside Persian
 * text are wrapped with Iso (a left-to-right isolate) so they keep their order; dates are shown
 * in the Persian (Solar Hijri) calendar, local time.
 */
using System;
using System.Globalization;
using TelroVia.Core;

namespace TelroVia.Ui;

public static class Fmt
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly PersianCalendar Pc = new();

    /// <summary>Wraps text in a left-to-right isolate (LRI … PDI).</summary>
    public static string Iso(string text) => "\u2066" + text + "\u2069";

    /// <summary>Rounded to a whole number.</summary>
    public static string R(double v) => Math.Round(v).ToString("0", Inv);

    /// <summary>One decimal place, without a trailing ".0".</summary>
    public static string D1(double v) => Math.Round(v, 1).ToString("0.#", Inv);

    /// <summary>Milliseconds, e.g. "42 ms".</summary>
    public static string Ms(double ms) => Iso(R(ms) + " ms");

    public static string Mbps(double mbps) => Iso((mbps >= 10 ? R(mbps) : D1(mbps)) + " Mbps");

    /// <summary>Seconds as m:ss, or h:mm:ss from one hour.</summary>
    public static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>A duration in words, e.g. "1h 05m", "4m 10s", "12s".</summary>
    public static string Dur(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : t.TotalMinutes >= 1 ? $"{t.Minutes}m {t.Seconds:00}s" : $"{t.Seconds}s";
    }

    /// <summary>A byte count with a binary unit, e.g. "1.5 GB".</summary>
    public static string Bytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        while (Math.Abs(bytes) >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return (i == 0 ? R(bytes) : D1(bytes)) + " " + units[i];
    }

    /// <summary>A byte count for Persian text.</summary>
    public static string Size(double bytes) => Iso(Bytes(bytes));

    /// <summary>A plan's traffic: its size, or "نامحدود" for an unlimited plan.</summary>
    public static string Traffic(long bytes) => bytes >= PlanInfo.UnlimitedBytes ? L.T("نامحدود") : Size(bytes);

    /// <summary>A price in toman with Persian digits and thousands separators.</summary>
    public static string Toman(long toman) => PersianDigits(toman.ToString("#,0", Inv).Replace(",", "٬")) + " " + L.T("تومان");

    /// <summary>Latin digits replaced by Persian ones.</summary>
    public static string PersianDigits(string s)
    {
        var c = s.ToCharArray();
        for (int i = 0; i < c.Length; i++) if (c[i] is >= '0' and <= '9') c[i] = (char)('۰' + (c[i] - '0'));
        return new string(c);
    }

    /// <summary>Whole days from now until an ISO time (rounded up), or null when it can't be read.</summary>
    public static int? DaysUntil(string? iso) => Parse(iso) is { } t ? (int)Math.Ceiling((t - DateTimeOffset.UtcNow).TotalDays) : null;

    /// <summary>An ISO time as a Persian date (and time), or "—" when it can't be read.</summary>
    public static string WhenIso(string? iso, bool withTime = false) => Parse(iso) is { } t ? When(t, withTime) : "—";

    /// <summary>A unix time in seconds as a Persian date (and time).</summary>
    public static string When(double unixSeconds, bool withTime = false) =>
        When(DateTimeOffset.FromUnixTimeMilliseconds((long)(unixSeconds * 1000)), withTime);

    private static string When(DateTimeOffset t, bool withTime)
    {
        var d = t.ToLocalTime().DateTime;
        string s = $"{Pc.GetYear(d)}/{Pc.GetMonth(d):00}/{Pc.GetDayOfMonth(d):00}";
        if (withTime) s += $" {d:HH:mm}";
        return Iso(s);
    }

    private static DateTimeOffset? Parse(string? iso) =>
        DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var t) ? t : null;
}
