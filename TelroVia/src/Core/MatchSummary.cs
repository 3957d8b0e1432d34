namespace TelroVia.Core;

/// <summary>یک انفجار تأخیر: از Start تا End، با ذروهٔ Peak.</summary>
public sealed record Spike(double Start, double End, double Peak, int Lost);

/// <summary>خلاصهٔ یک بازی/تست: تمام آمارهای محاسبه‌شده برای تصمیم‌گیری بعدی.</summary>
public sealed record MatchSummary
{
    /// <summary>تعداد کل پروب‌ها.</summary>
    public int N { get; init; }

    /// <summary>روش اندازه‌گیری: true = ICMP.</summary>
    public bool UseIcmp { get; init; }

    /// <summary>آیا تأخیر بازی در دسترس بوده است.</summary>
    public bool HasGame { get; init; }

    /// <summary>تأخیر بازی بر حسب میلی‌ثانیه؛ مقدار null یعنی پاسخ نرسیده (افت بسته).</summary>
    public double?[] Game { get; init; } = [];

    /// <summary>تأخیر تونل VPN بر حسب میلی‌ثانیه.</summary>
    public double?[] Tun { get; init; } = [];

    /// <summary>شاخص پروب‌های بی‌پاسخ.</summary>
    public List<int> Lost { get; init; } = [];

    /// <summary>نرخ افت بسته در بازه ۰ تا ۱.</summary>
    public double Loss { get; init; }

    /// <summary>مدت اندازه‌گیری.</summary>
    public double Duration { get; init; }

    /// <summary>میانگین تأخیر بازی.</summary>
    public double? Avg { get; init; }

    /// <summary>کمینه تأخیر بازی.</summary>
    public double? Min { get; init; }

    /// <summary>بیشینه تأخیر بازی.</summary>
    public double? Max { get; init; }

    /// <summary>ناپایداری تأخیر.</summary>
    public double? Jitter { get; init; }

    /// <summary>صدک ۹۵ تأخیر بازی.</summary>
    public double? P95 { get; init; }

    /// <summary>جهش‌های تأخیر.</summary>
    public List<Spike> Spikes { get; init; } = [];

    /// <summary>میانگین تأخیر مسیر تونل.</summary>
    public double? TunAvg { get; init; }
}
