/*
 * Turns server JSON into immutable records for the shop: each purchasable plan with its tier,
 * price, sale window, kind and unlimited flag; the plan list with the purchase switch and VAT
 * rate; and the caller's own subscription. PlanInfo.Parse reads every field through the JsonFile
 * helpers, fills in defaults for missing keys and works out the discounted final price.
 * PlansInfo.Parse runs that parser over each element of the "plans" array. SaleAt and PriceAt take
 * the current instant as an argument, so the caller supplies the clock.
 */
#pragma warning disable IDE0059, IDE0018
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
namespace TelroVia.Core;

/// <summary>One purchasable plan on the shop.</summary>
public sealed record PlanInfo(string Id, string Slug, string Name, string Tier, long PriceToman,
    long TrafficBytes, int Days, string Description, string? ImageUrl, int SortOrder, bool Active)
{
    /// <summary>Known tier keys; any other tier maps to "other".</summary>
    public static readonly IReadOnlyList<string> KnownTiers = ["bronze", "silver", "gold", "diamond"];
    /// <summary>
    /// Matching is case-sensitive, so null, "platinum" or "Gold" all become "other".
    /// </summary>
    public static string TierOf(string? tier) => KnownTiers.Contains(tier) ? tier! : "other";

    // kind = "download": a downloads-app plan.
    public const string KindGame = "game", KindDownload = "download";
    /// <summary>
    /// SaleAt uses these three together: the percent must be positive, the final price must be
    /// above 0 and below PriceToman, and DiscountEndsAt must parse to an instant later than now. A
    /// missing or unparsable end time therefore means no sale.
    /// </summary>
    public int DiscountPercent { get; init; } = 0;
    public long FinalPriceToman { get; init; } = 0;
    public string? DiscountEndsAt { get; init; } = null;
    public string Kind { get; init; } = KindGame;
    public bool IsDownload => Kind == KindDownload;
    /// <summary>
    /// Parse marks any plan whose traffic is at or above this value as Unlimited.
    /// </summary>
    public const long UnlimitedBytes = 1125899906842624L; // 2^50 bytes (1 PiB)
    /// <summary>True for a no-cap plan — traffic_bytes is at/above the server's sentinel.</summary>
    public bool Unlimited { get; init; } = false;
    // Card color preset — null when the server sends none.
    public string? Color { get; init; } = null;
    /// <summary>The discount end instant, or null when no discount is scheduled.</summary>
    public DateTimeOffset? DiscountEnds =>
        DateTimeOffset.TryParse(DiscountEndsAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
    /// <summary>The sale percentage at instant <paramref name="now"/>, or 0 when there is none.</summary>
    public int SaleAt(DateTimeOffset now) =>
        DiscountPercent > 0 && FinalPriceToman > 0 && FinalPriceToman < PriceToman
            && DiscountEnds is { } end && end > now ? DiscountPercent : 0;
    /// <summary>The price that applies at instant <paramref name="now"/> (FinalPriceToman while the sale runs, PriceToman otherwise).</summary>
    public long PriceAt(DateTimeOffset now) => SaleAt(now) > 0 ? FinalPriceToman : PriceToman;

    public static PlanInfo Parse(JsonNode? p)
    {
        long price = (long)(JsonFile.Num(p, "priceToman") ?? 0);
        // Out-of-range values are clamped and fractions are cut off. For example, 120 becomes 90,
        // -5 becomes 0 and 12.7 becomes 12.
        int discount = (int)Math.Clamp(JsonFile.Num(p, "discountPercent") ?? 0, 0, 90);
        // A finalPriceToman of 0 means "no rounding, use the %" — never read that literal 0 as a price.
        double? fp = JsonFile.Num(p, "finalPriceToman");
        // A missing, zero or negative final price falls back to the rounded percentage. For
        // example, price 1005 with 10% gives 904.5, which rounds to 905.
        long final = (fp is > 0) ? (long)fp.Value
            : (long)Math.Round(price * (100 - discount) / 100.0, MidpointRounding.AwayFromZero);
        long traffic = (long)(JsonFile.Num(p, "trafficBytes") ?? 0);
        // FinalPriceToman is capped at the list price. Kind becomes download if either "kind" or
        // "tier" says so, and such a tier itself maps to "other". A plan counts as active when
        // "active" is absent.
        return new PlanInfo(
            JsonFile.Str(p, "id") ?? "",
            JsonFile.Str(p, "slug") ?? "",
            JsonFile.Str(p, "name") ?? "",
            TierOf(JsonFile.Str(p, "tier")),
            price,
            traffic,
            (int)(JsonFile.Num(p, "days") ?? 0),
            JsonFile.Str(p, "description") ?? "",
            NullIfEmpty(JsonFile.Str(p, "imageUrl")),
            (int)(JsonFile.Num(p, "sortOrder") ?? 0),
            JsonFile.Bool(p, "active") ?? true)
        { DiscountPercent = discount, FinalPriceToman = Math.Min(final, price), DiscountEndsAt = NullIfEmpty(JsonFile.Str(p, "discountEndsAt")),
          Kind = (JsonFile.Str(p, "kind") == KindDownload) || (JsonFile.Str(p, "tier") == KindDownload) ? KindDownload : KindGame,
          Unlimited = JsonFile.Bool(p, "unlimited") == true || traffic >= UnlimitedBytes,
          Color = NullIfEmpty(JsonFile.Str(p, "color")) };
    }

    /// <summary>
    /// Whitespace-only strings also become null.
    /// </summary>
    internal static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

/// <summary>Payload of the shop plan list + the purchase gate.</summary>
public sealed record PlansInfo(bool PurchaseEnabled, string? TermsUrl, List<PlanInfo> Plans)
{
    public int VatPercent { get; init; } = 0;
    /// <summary>
    /// The purchase switch defaults to off. A missing or non-array "plans" gives an empty list.
    /// </summary>
    public static PlansInfo Parse(JsonNode? r) => new(
        JsonFile.Bool(r, "purchaseEnabled") ?? false,
        PlanInfo.NullIfEmpty(JsonFile.Str(r, "termsUrl")),
        r?["plans"] is JsonArray a ? a.Select(PlanInfo.Parse).ToList() : new List<PlanInfo>())
    {
        // The VAT rate is clamped to 0–100 and its fraction is dropped.
        VatPercent = (int)Math.Clamp(JsonFile.Num(r, "vatPercent") ?? 0, 0, 100)
    };
}

/// <summary>Payload of the caller's own subscription.</summary>
public sealed record SubscriptionInfo(bool Subscriber, bool Active, string? PlanId, string? PlanName,
    string? PlanTier, string? ExpiresAt)
{
    public static readonly SubscriptionInfo None = new(false, false, null, null, null, null);
    public static SubscriptionInfo Parse(JsonNode? s)
    {
        // Null, arrays and plain values all return the shared None instance.
        if (s is not JsonObject) return None;
        JsonNode? pl = s["plan"];
        // The subscriber and active flags default to false. The plan fields come from the nested
        // "plan" object.
        return new(JsonFile.Bool(s, "subscriber") ?? false,
            JsonFile.Bool(s, "active") ?? false,
            JsonFile.Str(pl, "id"), JsonFile.Str(pl, "name"), JsonFile.Str(pl, "tier"),
            JsonFile.Str(s, "expiresAt"));
    }
}
