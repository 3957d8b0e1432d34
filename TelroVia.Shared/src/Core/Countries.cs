/*
 * Reads a country list bundled as an embedded JSON resource, once and on first use, into an
 * ordered list and a lookup keyed by code. Every public lookup first passes the code through
 * Normalize, so only two uppercase ASCII letters can match. NameOf picks the English or Persian
 * name from L.English. FlagPng opens the embedded PNG named after the lowercase code. Search ranks
 * countries against a query after Fold has made Arabic and Persian letter forms, zero-width
 * non-joiners and spaces compare equal.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>یک کشور: کد ۲ حرفی، نام فارسی و نام انگلیسی</summary>
public sealed record Country(string Code, string Name, string English);

/// <summary>فهرست کشورها + نام (فارسی/انگلیسی) + پرچم. داده و پرچم با اپ باندل شده‌اند</summary>
public static class Countries
{
    private static readonly Assembly Asm = typeof(Countries).Assembly;

    /// <summary>
    /// Lazy runs Load on the first access through All, Find or Search. In its default thread-safe
    /// mode, a load that threw is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<(IReadOnlyList<Country> all, Dictionary<string, Country> byCode)> Data = new(Load);

    private static (IReadOnlyList<Country>, Dictionary<string, Country>) Load()
    {
        using Stream s = Asm.GetManifestResourceStream("flags/countries.json")
            ?? throw new InvalidOperationException("flags/countries.json missing");
        using var doc = JsonDocument.Parse(s);
        var list = new List<Country>();
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            var code = el.GetProperty("code").GetString() ?? "";
            // Entries whose code is not exactly two characters are skipped. A missing "fa" name
            // falls back to the code, and so does a missing or null "en".
            if (code.Length != 2) continue;
            list.Add(new Country(
                code.ToUpperInvariant(),
                el.GetProperty("fa").GetString() ?? code,
                el.TryGetProperty("en", out var en) ? en.GetString() ?? code : code));
        }
        // ToDictionary throws on a duplicate code after uppercasing, so one repeated entry makes
        // the whole load fail.
        return (list, list.ToDictionary(c => c.Code, StringComparer.Ordinal));
    }

    public static IReadOnlyList<Country> All => Data.Value.all;

    /// <summary>یک کد ۲ حرفی رو تمیز می‌کنه؛ هر چیزی جز دو حرف بزرگ انگلیسی → تهی (همون «کشور نداره»)</summary>
    public static string Normalize(string? code)
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        // For example, " ir " gives "IR", while "I1", "IRN" or null give "". An empty result is
        // never a key in the lookup, so Find returns null for it.
        return c.Length == 2 && c.All(ch => ch is >= 'A' and <= 'Z') ? c : "";
    }

    public static Country? Find(string? code) => Data.Value.byCode.GetValueOrDefault(Normalize(code));

    public static bool IsKnown(string? code) => Find(code) is not null;

    public static string? NameOf(string? code)
    {
        var c = Find(code);
        return c == null ? null : (L.English ? c.English : c.Name);
    }

    /// <summary>پرچم به صورت PNG از منابع جاسازی‌شده؛ کشور ناشناخته → null</summary>
    public static Stream? FlagPng(string? code)
    {
        var c = Find(code);
        // GetManifestResourceStream returns null when no PNG exists for a known code. The caller
        // owns any returned stream and must dispose it.
        return c == null
            ? null
            : Asm.GetManifestResourceStream("flags/" + c.Code.ToLowerInvariant() + ".png");
    }

    /// <summary>جست‌وجو با نام فارسی، انگلیسی یا کد؛ ترتیب: کد دقیق، شروع نام فارسی، بخشی از نام فارسی، شروع کد، بخشی از نام انگلیسی</summary>
    public static List<Country> Search(string? query)
    {
        var q = Fold(query);
        if (q.Length == 0) return All.ToList();
        // Code matching uses the trimmed, uppercased raw query rather than the folded one. So "de"
        // hits code DE at rank 0, but "d e" matches no code.
        var upper = (query ?? "").Trim().ToUpperInvariant();
        return All.Select(c => new
            {
                Country = c,
                Rank = c.Code == upper ? 0
                    : Fold(c.Name).StartsWith(q, StringComparison.Ordinal) ? 1
                    : Fold(c.Name).Contains(q, StringComparison.Ordinal) ? 2
                    : c.Code.StartsWith(upper, StringComparison.Ordinal) ? 3
                    : Fold(c.English).Contains(q, StringComparison.Ordinal) ? 4
                    : -1
            })
            .Where(x => x.Rank >= 0).OrderBy(x => x.Rank).Select(x => x.Country).ToList();
    }

    /// <summary>برگردوندن «ی» عربی و «ک» به فارسی و حذف نیم‌فاصله/فاصله، تا «كانادا» هم «کانادا» رو پیدا کنه</summary>
    private static string Fold(string? s) => string.IsNullOrWhiteSpace(s) ? ""
        : s.Trim().Replace('ي', 'ی').Replace('ك', 'ک').Replace("\u200C", "").Replace(" ", "").ToLower(CultureInfo.InvariantCulture);
}
