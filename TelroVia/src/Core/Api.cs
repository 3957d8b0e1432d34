/*
 * Client for a JSON web service, built on JsonApi, that covers login, account details, the server
 * list, tunnel configs, update checks, plans, support tickets and tutorials. Each method calls the
 * inherited Send with an HTTP method, a path, an optional JSON body and an optional token, then
 * maps the reply into records through the JsonFile helpers. Missing fields mostly get defaults
 * instead of errors. Login supplies the token that the client calls take, and Config needs a
 * server id that Servers returned.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

public sealed record ApiServer(string Id, string Name, string Location,
    string CountryCode, string Host, bool Online);

public sealed record LatestInfo(string Version, string Url);

public sealed class ClientApi : JsonApi
{
    /// <summary>
    /// Sent as the device platform at login, and used as the key that picks this client's entry in
    /// the Latest reply.
    /// </summary>
    public const string Platform = "windows";

    public ClientApi(string baseUrl, HttpMessageHandler? handler = null)
        : base(baseUrl, handler) { }

    public static string DefaultBase()
    {
        var v = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ApiBase")?.Value;
        return string.IsNullOrWhiteSpace(v)
            ? "https://service.example" : v.TrimEnd('/');
    }

    public static bool AllowHttp => false;

    /// <summary>
    /// A null node gives TrafficInfo.None; otherwise absent byte counts become 0 and an absent
    /// status becomes "none".
    /// </summary>
    public static TrafficInfo ParseTraffic(JsonNode? t) => t == null ? TrafficInfo.None : new(
        (long)(JsonFile.Num(t, "totalBytes") ?? 0),
        (long)(JsonFile.Num(t, "usedBytes") ?? 0),
        (long)(JsonFile.Num(t, "remainingBytes") ?? 0),
        JsonFile.Str(t, "expiresAt"),
        JsonFile.Str(t, "status") ?? "none");

    /// <summary>
    /// Tolerates a null or partial node: missing names and identifier become "", and the device
    /// name is null only when there is no "device" object.
    /// </summary>
    public static AccountInfo ParseAccount(JsonNode? a)
    {
        var u = a?["user"]; var l = a?["links"];
        return new(JsonFile.Str(u, "firstName") ?? "",
                   JsonFile.Str(u, "lastName")  ?? "",
                   JsonFile.Str(u, "identifier") ?? "",
                   ParseTraffic(a?["traffic"]),
                   a?["device"] is { } d ? JsonFile.Str(d, "name") : null,
                   JsonFile.Str(l, "dashboard"),
                   JsonFile.Str(l, "register"),
                   JsonFile.Str(l, "forgot")) { Subscription = SubscriptionInfo.Parse(a?["subscription"]) };
    }

    public async Task<(string token, AccountInfo account)> Login(
        string identifier, string password, string installId, string deviceName,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["identifier"] = identifier, ["password"] = password,
            ["device"] = new JsonObject {
                ["installId"] = installId, ["name"] = deviceName,
                ["platform"] = Platform,   ["appVersion"] = Paths.Version },
        };
        var r = await Send(HttpMethod.Post, "/api/v1/client/login", body, null, ct).ConfigureAwait(false);
        var tok = JsonFile.Str(r, "token");
        // A reply without a token is treated as a malformed server reply (502, "bad_response"),
        // even if it contains an account.
        if (string.IsNullOrEmpty(tok))
            throw new ApiException(502, "bad_response", "پاسخ سایت ناقص بود؛ دوباره امتحان کن");
        return (tok, ParseAccount(r?["account"]));
    }

    public async Task Logout(string token, CancellationToken ct = default) =>
        await Send(HttpMethod.Post, "/api/v1/client/logout", new JsonObject(), token, ct).ConfigureAwait(false);

    public async Task<AccountInfo> Account(string token, CancellationToken ct = default) =>
        ParseAccount(await Send(HttpMethod.Get, "/api/v1/client/account", null, token, ct).ConfigureAwait(false));

    /// <summary>
    /// The reply holds a "servers" array; any other shape yields an empty list.
    /// </summary>
    public async Task<List<ApiServer>> Servers(string token, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Get, "/api/v1/client/servers", null, token, ct).ConfigureAwait(false);
        var list = new List<ApiServer>();
        if (r?["servers"] is JsonArray arr)
            foreach (var x in arr)
            {
                var id   = JsonFile.Str(x, "id");
                var host = JsonFile.Str(x, "host");
                // Entries with no id or a host that is not IPv4 are dropped, e.g. host "vpn.host"
                // is skipped. The name falls back to the host, and online defaults to true.
                if (string.IsNullOrEmpty(id) || !AwgConfFormat.IsIPv4(host)) continue;
                list.Add(new ApiServer(id!, JsonFile.Str(x, "name") ?? host!,
                    JsonFile.Str(x, "location") ?? "", JsonFile.Str(x, "countryCode") ?? "",
                    host!, JsonFile.Bool(x, "online") ?? true));
            }
        return list;
    }

    /// <summary>
    /// Only the public key is sent; the private key stays local and is merged into the returned
    /// config by TunnelConfig.FromApi.
    /// </summary>
    public async Task<TunnelConfig> Config(string token, string serverId, string publicKey,
        string privateKey, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Post,
            $"/api/v1/client/servers/{Uri.EscapeDataString(serverId)}/config",
            new JsonObject { ["publicKey"] = publicKey }, token, ct).ConfigureAwait(false);
        // A FormatException while building the config becomes the same 502 "bad_response" error
        // that Login uses.
        try { return TunnelConfig.FromApi(r, privateKey); }
        catch (FormatException)
        { throw new ApiException(502, "bad_response", "کانفیگی که سایت فرستاد ناقص بود؛ کمی بعد دوباره امتحان کن"); }
    }

    /// <summary>
    /// Needs no token. Any ApiException yields null, so a failed update check does not surface as
    /// an error.
    /// </summary>
    public async Task<LatestInfo?> Latest(CancellationToken ct = default)
    {
        try
        {
            var r = await Send(HttpMethod.Get, "/api/v1/app/latest", null, null, ct).ConfigureAwait(false);
            var l = r?[Platform];
            var v = JsonFile.Str(l, "version");
            var u = JsonFile.Str(l, "url");
            // Both version and url must be present, otherwise the result is null.
            return v is null || u is null ? null : new LatestInfo(v, u);
        }
        catch (ApiException) { return null; }   // نبودن آگهی خطا نیست
    }

    public async Task<PlansInfo> Plans(CancellationToken ct = default) =>
        PlansInfo.Parse(await Send(HttpMethod.Get, "/api/v1/plans", null, null, ct).ConfigureAwait(false));

    public async Task<TicketList> Tickets(string token, CancellationToken ct = default)
    {
        var r = await Send(HttpMethod.Get, "/api/v1/client/tickets", null, token, ct).ConfigureAwait(false);
        // Ticket creation is allowed only when "canCreate" is literally true; an absent field
        // means false.
        var can = JsonFile.Bool(r, "canCreate") == true;
        return new TicketList(can,
            r?["tickets"] is JsonArray arr
                ? arr.Select(TicketInfo.Parse).ToList()
                : new List<TicketInfo>());
    }

    public async Task<TicketThread> CreateTicket(string token, string subject, string message,
        CancellationToken ct = default) => TicketThread.Parse(await Send(HttpMethod.Post,
            "/api/v1/client/tickets",
            new JsonObject { ["subject"] = subject, ["message"] = message },
            token, ct).ConfigureAwait(false));

    public async Task<TicketThread> Ticket(string token, string id,
        CancellationToken ct = default) => TicketThread.Parse(await Send(HttpMethod.Get,
            $"/api/v1/client/tickets/{Uri.EscapeDataString(id)}",
            null, token, ct).ConfigureAwait(false));

    /// <summary>
    /// Returns the "ticket" object inside the reply, not the whole reply; CloseTicket does the
    /// same.
    /// </summary>
    public async Task<TicketInfo> Reply(string token, string id, string message,
        CancellationToken ct = default) => TicketInfo.Parse((await Send(HttpMethod.Post,
            $"/api/v1/client/tickets/{Uri.EscapeDataString(id)}/messages",
            new JsonObject { ["message"] = message }, token, ct).ConfigureAwait(false))?["ticket"]);

    public async Task<TicketInfo> CloseTicket(string token, string id,
        CancellationToken ct = default) => TicketInfo.Parse((await Send(HttpMethod.Post,
            $"/api/v1/client/tickets/{Uri.EscapeDataString(id)}/close",
            new JsonObject(), token, ct).ConfigureAwait(false))?["ticket"]);

    public async Task<List<TutorialInfo>> Tutorials(CancellationToken ct = default) =>
        TutorialInfo.ParseList(await Send(HttpMethod.Get,
            "/api/v1/tutorials?platform=windows",
            null, null, ct).ConfigureAwait(false));

    /// <summary>
    /// Compares numerically, so "1.10" is newer than "1.9". If either string fails
    /// Version.TryParse, for example "v1.2" or a lone "2", the result is false.
    /// </summary>
    public static bool Newer(string candidate, string current) =>
        Version.TryParse(candidate, out var c)
        && Version.TryParse(current, out var cur)
        && c > cur;
}
