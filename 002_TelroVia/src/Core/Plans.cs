using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record PlanInfo(string Id, string Slug, string Name, string Tier, long PriceToman, long TrafficBytes, int Days, string Description, string ImageUrl, int SortOrder, bool Active)
{
    public static PlanInfo Parse(JsonNode p)
    {
        bool known = JsonFile.Str(p, "tier") is "bronze" or "silver" or "gold";
        return new PlanInfo(
            Id: JsonFile.Str(p, "id") ?? "",
            Slug: JsonFile.Str(p, "slug") ?? "",
            Name: JsonFile.Str(p, "name") ?? "",
            Tier: known ? JsonFile.Str(p, "tier") : "other",
            PriceToman: (long)(JsonFile.Num(p, "priceToman") ?? 0),
            TrafficBytes: (long)(JsonFile.Num(p, "trafficBytes") ?? 0),
            Days: (int)(JsonFile.Num(p, "days") ?? 0),
            Description: JsonFile.Str(p, "description") ?? "",
            ImageUrl: NullIfEmpty(JsonFile.Str(p, "imageUrl")),
            SortOrder: (int)(JsonFile.Num(p, "sortOrder") ?? 0),
            Active: JsonFile.Bool(p, "active") ?? true);
    }

    internal static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}

public sealed record PlansInfo(bool PurchaseEnabled, string? TermsUrl, List<PlanInfo> Plans)
{
    public static PlansInfo Parse(JsonNode r) => new(
        JsonFile.Bool(r, "purchaseEnabled") ?? false,
        PlanInfo.NullIfEmpty(JsonFile.Str(r, "termsUrl")),
        r?["plans"] is JsonArray arr ? arr.Select(PlanInfo.Parse).ToList() : new List<PlanInfo>());
}

public sealed record SubscriptionInfo(bool Subscriber, bool Active, string? PlanId, string? PlanName, string? PlanTier, string? ExpiresAt)
{
    public static readonly SubscriptionInfo None = new(false, false, null, null, null, null);

    public static SubscriptionInfo Parse(JsonNode? s)
    {
        if (s is not JsonObject) return None;
        JsonNode? pl = s["plan"];
        return new SubscriptionInfo(
            JsonFile.Bool(s, "subscriber") ?? false,
            JsonFile.Bool(s, "active") ?? false,
            JsonFile.Str(pl, "id"), JsonFile.Str(pl, "name"), JsonFile.Str(pl, "tier"),
            JsonFile.Str(s, "expiresAt"));
    }
}
