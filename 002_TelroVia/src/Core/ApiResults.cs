using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record TicketInfo(
    string Id,
    string Subject,
    string Status,
    string? CreatedAt,
    string? LastMessageAt,
    TicketUser? User,
    int Messages)
{
    public static TicketInfo Parse(JsonNode? t) => new(
        JsonFile.Str(t, "id") ?? "",
        JsonFile.Str(t, "subject") ?? "",
        JsonFile.Str(t, "status") is "open" or "answered" or "closed" ? JsonFile.Str(t, "status")! : "open",
        JsonFile.Str(t, "createdAt"),
        JsonFile.Str(t, "lastMessageAt"),
        TicketUser.Parse(t?["user"]),
        (int)(JsonFile.Num(t, "messages") ?? 0));

    public static string StatusText(string status) => status switch
    {
        "open" => "در انتظار پاسخ",
        "answered" => "پاسخ داده شد",
        "closed" => "بسته",
        _ => status,
    };
}

public sealed record TicketMessage(
    string Id,
    string Author,
    string Body,
    string? CreatedAt)
{
    public static TicketMessage Parse(JsonNode? m) => new(
        JsonFile.Str(m, "id") ?? "",
        JsonFile.Str(m, "author") == "admin" ? "admin" : "user",
        JsonFile.Str(m, "body") ?? "",
        JsonFile.Str(m, "createdAt"));

    public bool FromAdmin => Author == "admin";
}

public sealed record TicketThread(
    TicketInfo Ticket,
    TicketUser? User,
    List<TicketMessage> Messages)
{
    public static TicketThread Parse(JsonNode? r)
    {
        var ticket = TicketInfo.Parse(r?["ticket"]);
        var user = TicketUser.Parse(r?["user"]) ?? ticket.User;
        var messages = r?["messages"] is JsonArray a
            ? a.Select(TicketMessage.Parse).ToList()
            : new List<TicketMessage>();
        return new TicketThread(ticket with { User = user }, user, messages);
    }
}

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

    public static List<TutorialInfo> ParseList(JsonNode? r) =>
        r?["tutorials"] is JsonArray a
            ? a.Select(Parse).ToList()
            : new List<TutorialInfo>();
}

public sealed class ApiException : Exception
{
    public ApiException(int status, string? code, string message, JsonObject? body = null)
        : base(message)
    {
        Status = status;
        Code = code;
        Body = body;
    }

    public int Status { get; }
    public string? Code { get; }
    public JsonObject? Body { get; }
    public bool IsNetwork => Status == 0;
}
