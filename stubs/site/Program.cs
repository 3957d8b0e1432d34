// Stand-in for the service's site API that ClientApi talks to: a small working replacement
// serving only the routes the app calls, from users.json and data.json, with tokens and tickets
// kept in memory. Start: dotnet run --project stubs/site (listens on http://127.0.0.1:5080).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();

var dir = AppContext.BaseDirectory;
var users = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "users.json")))!.AsArray();
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "data.json")))!;
var tokens = new ConcurrentDictionary<string, JsonNode>();
var tickets = new ConcurrentDictionary<string, List<Ticket>>();
int ticketSeq = 0, messageSeq = 0;

static IResult Error(int status, string code, string? message = null) =>
    Results.Json(message == null ? new JsonObject { ["error"] = code } : new JsonObject { ["error"] = code, ["message"] = message }, statusCode: status);

JsonNode? UserOf(HttpRequest req)
{
    var h = req.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && tokens.TryGetValue(h[7..], out var u) ? u : null;
}

JsonObject Account(JsonNode u, string? device, HttpRequest req)
{
    long total = (long)u["totalBytes"]!, used = (long)u["usedBytes"]!;
    var expires = (string)u["expiresAt"]!;
    var status = used >= total ? "exhausted" : DateTime.Parse(expires).ToUniversalTime() > DateTime.UtcNow ? "active" : "expired";
    bool active = status == "active";
    var site = $"{req.Scheme}://{req.Host}";
    return new JsonObject
    {
        ["user"] = new JsonObject { ["firstName"] = (string?)u["firstName"], ["lastName"] = (string?)u["lastName"], ["identifier"] = (string?)u["identifier"] },
        ["traffic"] = new JsonObject { ["totalBytes"] = total, ["usedBytes"] = used, ["remainingBytes"] = Math.Max(0, total - used),
            ["expiresAt"] = expires, ["status"] = status },
        ["device"] = device == null ? null : new JsonObject { ["name"] = device },
        ["links"] = new JsonObject { ["dashboard"] = site + "/dashboard", ["register"] = site + "/register", ["forgot"] = site + "/forgot" },
        ["subscription"] = new JsonObject { ["subscriber"] = true, ["active"] = active, ["plan"] = u["plan"]?.DeepClone(), ["expiresAt"] = expires },
    };
}

app.MapPost("/api/v1/client/login", (JsonObject body, HttpRequest req) =>
{
    var id = ((string?)body["identifier"])?.Trim();
    var user = users.FirstOrDefault(u => string.Equals((string?)u!["identifier"], id, StringComparison.OrdinalIgnoreCase));
    if (user == null || (string?)user["password"] != (string?)body["password"])
        return Error(401, "invalid_credentials", "ایمیل/موبایل یا رمز عبور درست نیست");
    var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    tokens[token] = user;
    return Results.Json(new JsonObject { ["token"] = token, ["account"] = Account(user, (string?)body["device"]?["name"], req) });
});

app.MapPost("/api/v1/client/logout", (HttpRequest req) =>
{
    if (UserOf(req) == null) return Error(401, "unauthorized");
    tokens.TryRemove(req.Headers.Authorization.ToString()[7..], out _);
    return Results.Json(new JsonObject { ["ok"] = true });
});

app.MapGet("/api/v1/client/account", (HttpRequest req) =>
    UserOf(req) is { } u ? Results.Json(Account(u, null, req)) : Error(401, "unauthorized"));

app.MapGet("/api/v1/client/servers", (HttpRequest req) =>
{
    if (UserOf(req) == null) return Error(401, "unauthorized");
    var list = new JsonArray(data["servers"]!.AsArray().Select(s => (JsonNode)new JsonObject
    {
        ["id"] = (string?)s!["id"], ["name"] = (string?)s["name"], ["location"] = (string?)s["location"],
        ["countryCode"] = (string?)s["countryCode"], ["host"] = (string?)s["host"], ["online"] = (bool?)s["online"],
    }).ToArray());
    return Results.Json(new JsonObject { ["servers"] = list });
});

app.MapPost("/api/v1/client/servers/{id}/config", (string id, JsonObject body, HttpRequest req) =>
{
    if (UserOf(req) == null) return Error(401, "unauthorized");
    var s = data["servers"]!.AsArray().FirstOrDefault(x => (string?)x!["id"] == id);
    if (s == null) return Error(404, "not_found", "سرور پیدا نشد");
    var key = (string?)body["publicKey"];
    var raw = new byte[32];
    if (key == null || !Convert.TryFromBase64String(key, raw, out int n) || n != 32) return Error(400, "bad_key", "کلید عمومی دستگاه معتبر نیست");
    var h = SHA256.HashData(raw); // a stable tunnel address for each device key, inside 10.66.0.0/16
    return Results.Json(new JsonObject
    {
        ["serverId"] = id, ["name"] = (string?)s["name"], ["host"] = (string?)s["host"], ["publicKey"] = (string?)s["publicKey"],
        ["presharedKey"] = Convert.ToBase64String(SHA256.HashData([.. raw, .. System.Text.Encoding.UTF8.GetBytes(id)])),
        ["address"] = $"10.66.{1 + h[0] % 254}.{2 + h[1] % 252}", ["dns"] = "10.66.0.1",
        ["mtu"] = s["mtu"]?.DeepClone(), ["awgPort"] = s["awgPort"]?.DeepClone(), ["altPorts"] = s["altPorts"]?.DeepClone(),
        ["fec"] = s["fec"]?.DeepClone(), ["awg"] = s["awg"]?.DeepClone(), ["routing"] = "game",
    });
});

app.MapGet("/api/v1/app/latest", () => Results.Json(new JsonObject { ["windows"] = data["latest"]!.DeepClone() }));
app.MapGet("/api/v1/plans", () => Results.Json(data["plans"]!.DeepClone()));
app.MapGet("/api/v1/tutorials", (string? platform) => Results.Json(new JsonObject
{
    ["tutorials"] = new JsonArray(data["tutorials"]!.AsArray()
        .Where(t => (string?)t!["platform"] is "all" || (string?)t!["platform"] == platform).Select(t => t!.DeepClone()).ToArray()),
}));
app.MapGet("/media/{name}", (string name) =>
{
    var path = Path.Combine(dir, "media", Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "image/png") : Error(404, "not_found");
});

// ---- tickets, kept per user ----
List<Ticket> TicketsOf(JsonNode u) => tickets.GetOrAdd((string)u["id"]!, _ => []);

JsonObject Info(Ticket t, JsonNode u) => new()
{
    ["id"] = t.Id, ["subject"] = t.Subject, ["status"] = t.Status, ["createdAt"] = t.Created.ToString("O"),
    ["lastMessageAt"] = t.Messages[^1].At.ToString("O"), ["messages"] = t.Messages.Count,
    ["user"] = new JsonObject { ["id"] = (string?)u["id"], ["firstName"] = (string?)u["firstName"], ["lastName"] = (string?)u["lastName"],
        ["email"] = (string?)u["identifier"], ["phone"] = (string?)u["phone"] },
};

JsonObject Thread(Ticket t, JsonNode u) => new()
{
    ["ticket"] = Info(t, u),
    ["messages"] = new JsonArray(t.Messages.Select(m => (JsonNode)new JsonObject
        { ["id"] = m.Id, ["author"] = m.Author, ["body"] = m.Body, ["createdAt"] = m.At.ToString("O") }).ToArray()),
};

Message NewMessage(string body) => new($"m{Interlocked.Increment(ref messageSeq)}", "user", body, DateTime.UtcNow);

app.MapGet("/api/v1/client/tickets", (HttpRequest req) =>
{
    if (UserOf(req) is not { } u) return Error(401, "unauthorized");
    var list = TicketsOf(u);
    lock (list)
        return Results.Json(new JsonObject
        {
            ["canCreate"] = list.Count(t => t.Status != "closed") < 5,
            ["tickets"] = new JsonArray(list.AsEnumerable().Reverse().Select(t => (JsonNode)Info(t, u)).ToArray()),
        });
});

app.MapPost("/api/v1/client/tickets", (JsonObject body, HttpRequest req) =>
{
    if (UserOf(req) is not { } u) return Error(401, "unauthorized");
    string subject = ((string?)body["subject"] ?? "").Trim(), text = ((string?)body["message"] ?? "").Trim();
    if (subject.Length == 0 || text.Length == 0) return Error(422, "validation", "موضوع و متن تیکت را بنویس");
    var list = TicketsOf(u);
    lock (list)
    {
        if (list.Count(t => t.Status != "closed") >= 5) return Error(429, "too_many_open", "حداکثر ۵ تیکت باز");
        var t = new Ticket($"t{Interlocked.Increment(ref ticketSeq)}", subject, DateTime.UtcNow) { Messages = { NewMessage(text) } };
        list.Add(t);
        return Results.Json(Thread(t, u));
    }
});

app.MapGet("/api/v1/client/tickets/{id}", (string id, HttpRequest req) =>
{
    if (UserOf(req) is not { } u) return Error(401, "unauthorized");
    var list = TicketsOf(u);
    lock (list) return list.FirstOrDefault(t => t.Id == id) is { } t ? Results.Json(Thread(t, u)) : Error(404, "not_found", "تیکت پیدا نشد");
});

app.MapPost("/api/v1/client/tickets/{id}/messages", (string id, JsonObject body, HttpRequest req) =>
{
    if (UserOf(req) is not { } u) return Error(401, "unauthorized");
    var list = TicketsOf(u);
    lock (list)
    {
        if (list.FirstOrDefault(t => t.Id == id) is not { } t) return Error(404, "not_found", "تیکت پیدا نشد");
        if (t.Status == "closed") return Error(409, "ticket_closed", "این تیکت بسته شده است");
        var text = ((string?)body["message"] ?? "").Trim();
        if (text.Length == 0) return Error(422, "validation", "متن پیام را بنویس");
        t.Messages.Add(NewMessage(text));
        t.Status = "open";
        return Results.Json(new JsonObject { ["ticket"] = Info(t, u) });
    }
});

app.MapPost("/api/v1/client/tickets/{id}/close", (string id, HttpRequest req) =>
{
    if (UserOf(req) is not { } u) return Error(401, "unauthorized");
    var list = TicketsOf(u);
    lock (list)
    {
        if (list.FirstOrDefault(t => t.Id == id) is not { } t) return Error(404, "not_found", "تیکت پیدا نشد");
        t.Status = "closed";
        return Results.Json(new JsonObject { ["ticket"] = Info(t, u) });
    }
});

app.Run();

sealed record Message(string Id, string Author, string Body, DateTime At);

sealed class Ticket(string id, string subject, DateTime created)
{
    public string Id { get; } = id;
    public string Subject { get; } = subject;
    public DateTime Created { get; } = created;
    public string Status { get; set; } = "open";
    public List<Message> Messages { get; } = [];
}
