/*
 * Builds immutable support-ticket records from JSON nodes, with each type's static Parse reading
 * fields through the JsonFile helpers and filling in defaults for missing values.
 * TicketThread.Parse handles a whole conversation: it parses the ticket summary, picks a user and
 * parses each message, and each message in turn parses its images. Users that are not JSON objects
 * become null, and images that fail parsing are dropped.
 */
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>کاربر یک تیکت.</summary>
public sealed record TicketUser(string Id, string FirstName, string LastName, string Email, string? Phone)
{
    /// <summary>
    /// Trim removes the joining space when a name part is empty, so "" and "Smith" give "Smith".
    /// </summary>
    public string FullName => (FirstName + " " + LastName).Trim();

    /// <summary>
    /// A non-object node yields null, which lets TicketThread.Parse fall back to another user.
    /// </summary>
    public static TicketUser? Parse(JsonNode? u) => u is not JsonObject
        ? null
        : new TicketUser(
            JsonFile.Str(u, "id") ?? "",
            JsonFile.Str(u, "firstName") ?? "",
            JsonFile.Str(u, "lastName") ?? "",
            JsonFile.Str(u, "email"),
            JsonFile.Str(u, "phone"));
}

/// <summary>خلاصهٔ یک تیکت در فهرست.</summary>
public sealed record TicketInfo(
    string Id, string Subject, string Status, string? CreatedAt, string? LastMessageAt,
    TicketUser? User, int Messages)
{
    /// <summary>
    /// Only the three known statuses are kept, and any other or missing status becomes "open". A
    /// missing message count becomes 0.
    /// </summary>
    public static TicketInfo Parse(JsonNode? t) => new(
        JsonFile.Str(t, "id") ?? "",
        JsonFile.Str(t, "subject") ?? "",
        JsonFile.Str(t, "status") is "open" or "answered" or "closed" ? JsonFile.Str(t, "status")! : "open",
        JsonFile.Str(t, "createdAt"),
        JsonFile.Str(t, "lastMessageAt"),
        TicketUser.Parse(t?["user"]),
        (int)(JsonFile.Num(t, "messages") ?? 0));

    /// <summary>متن وضعیت به فارسی.</summary>
    public static string StatusText(string status) => status switch
    {
        "open" => TelroVia.Ui.L.T("در انتظار پاسخ"),
        "answered" => TelroVia.Ui.L.T("پاسخ داده شد"),
        "closed" => TelroVia.Ui.L.T("بسته"),
        _ => status,
    };
}

/// <summary>یک پیام یک تیکت.</summary>
public sealed record TicketMessage(string Id, string Author, string Body, string? CreatedAt)
{
    /// <summary>پیام از پشتیبانی است.</summary>
    public bool FromAdmin => Author == "admin";

    /// <summary>تصاویر پیام.</summary>
    public IReadOnlyList<TicketImage> Images { get; init; } = Array.Empty<TicketImage>();

    /// <summary>
    /// Any author other than exactly "admin" becomes "user". OfType removes the images whose Parse
    /// returned null.
    /// </summary>
    public static TicketMessage Parse(JsonNode? m) => new(
        JsonFile.Str(m, "id") ?? "",
        JsonFile.Str(m, "author") == "admin" ? "admin" : "user",
        JsonFile.Str(m, "body") ?? "",
        JsonFile.Str(m, "createdAt"))
    {
        Images = (m?["images"] as JsonArray)?.Select(TicketImage.Parse).OfType<TicketImage>().ToList() ?? new(),
    };
}

/// <summary>یک تصویر پیام تیکت.</summary>
public sealed record TicketImage(string Id, string Type, int Width, int Height, long Size)
{
    /// <summary>
    /// An image is rejected unless its id has 1 to 100 characters. A missing type defaults to
    /// "image/jpeg", and missing sizes become 0.
    /// </summary>
    public static TicketImage? Parse(JsonNode? i) => i is not JsonObject
        || JsonFile.Str(i, "id") is not { Length: > 0 and <= 100 } id
            ? null
            : new(id, JsonFile.Str(i, "type") ?? "image/jpeg",
                (int)(JsonFile.Num(i, "width") ?? 0),
                (int)(JsonFile.Num(i, "height") ?? 0),
                (long)(JsonFile.Num(i, "size") ?? 0));
}

/// <summary>گفت‌وگوی یک تیکت.</summary>
public sealed record TicketThread(TicketInfo Ticket, TicketUser? User, List<TicketMessage> Messages)
{
    public static TicketThread Parse(JsonNode? r)
    {
        var info = TicketInfo.Parse(r?["ticket"]);
        // The top-level user is preferred, and the ticket's embedded user is the fallback.
        var user = TicketUser.Parse(r?["user"]) ?? info.User;
        var list = (r?["messages"] as JsonArray)?.Select(TicketMessage.Parse).ToList() ?? new();
        // The with expression makes Ticket.User match the thread's chosen user.
        return new(info with { User = user }, user, list);
    }
}
