/*
 * Maps API JSON into tutorial records, substituting defaults for missing or unrecognized fields;
 * ParseList maps each element of a response's "tutorials" array through Parse.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record TutorialInfo(
    string Id,
    string Title,
    string Kind,
    string Body,
    string? MediaUrl,
    string Platform,
    int SortOrder,
    bool Published,
    string? UpdatedAt)
{
    /// <summary>
    /// An unknown or missing kind becomes "text" and platform becomes "all"; sortOrder is cast to
    /// int, and published defaults to true.
    /// </summary>
    public static TutorialInfo Parse(JsonNode? t) => new(
        JsonFile.Str(t, "id") ?? "",
        JsonFile.Str(t, "title") ?? "",
        JsonFile.Str(t, "kind") is "text" or "image" or "video" ? JsonFile.Str(t, "kind")! : "text",
        JsonFile.Str(t, "body") ?? "",
        PlanInfo.NullIfEmpty(JsonFile.Str(t, "mediaUrl")),
        JsonFile.Str(t, "platform") is "all" or "windows" or "android" ? JsonFile.Str(t, "platform")! : "all",
        (int)(JsonFile.Num(t, "sortOrder") ?? 0),
        JsonFile.Bool(t, "published") ?? true,
        JsonFile.Str(t, "updatedAt"));

    /// <summary>
    /// A null response or a non-array "tutorials" value yields an empty list.
    /// </summary>
    public static List<TutorialInfo> ParseList(JsonNode? r) =>
        r?["tutorials"] is JsonArray a
            ? a.Select(Parse).ToList()
            : new List<TutorialInfo>();
}
