/*
 * Turns the support feed into desktop notifications. Fetch downloads the feed, and Parse keeps
 * only valid, unique items. Decide compares those items with a NotifyState and the prefs-based
 * seen check from ReadPrefs, then picks what to raise. ToastXml renders each picked item. Decide
 * changes the state in memory, so Save must follow for its marks to survive a restart.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>One line of the support messages feed.</summary>
public sealed record InboxItem(string Id, string Type, string Title, string Body, string? At = null);

/// <summary>What this device has already been told about (persisted across checks/restarts).</summary>
public sealed class NotifyState
{
    /// <summary>
    /// Mark drops ids from the front, so with 500 stored, adding a 501st removes index 0.
    /// </summary>
    public const int Max = 500;
    public bool Seeded { get; set; }
    public List<string> Ids { get; set; } = new();

    public bool Has(string id) => Ids.Contains(id);

    public void Mark(string id)
    {
        if (Has(id)) return;
        Ids.Add(id);
        if (Ids.Count > Max) Ids.RemoveRange(0, Ids.Count - Max); // trim oldest, stable order
    }

    /// <summary>
    /// If the file does not yield a JSON object, the state starts unseeded and empty. The next
    /// Decide then absorbs the whole inbox. Non-string entries in "ids" are skipped.
    /// </summary>
    public static NotifyState Load(string path)
    {
        var o = JsonFile.Read(path) as JsonObject;
        var s = new NotifyState { Seeded = JsonFile.Bool(o, "seeded") ?? false };
        if (o?["ids"] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonValue v && v.TryGetValue<string>(out var id)) s.Ids.Add(id);
        return s;
    }

    public void Save(string path) => JsonFile.Write(path, new JsonObject
    {
        ["seeded"] = Seeded,
        ["ids"] = new JsonArray(Ids.Select(i => (JsonNode?)i).ToArray()),
    });
}

/// <summary>Periodic support-message check that raises a native Windows notification.</summary>
public static class Notify
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(3);
    public const int MaxPerCheck = 3;
    public const int MaxBody = 220;

    public static string StateFile => Path.Combine(Paths.Data, "notify.json");

    /// Parse the board response into items, keeping every one with a valid id and a title.
    public static List<InboxItem> Parse(JsonNode? r)
    {
        var list = new List<InboxItem>();
        // A response without an "items" array yields an empty list, which Decide treats as nothing
        // new.
        if (r?["items"] is not JsonArray arr) return list;
        foreach (var n in arr)
        {
            if (n is not JsonObject o) continue;
            var id = (JsonFile.Str(o, "id") ?? "").Trim();
            // Ids must be 1 to 120 characters after trimming.
            if (id is not ({ Length: > 0 and <= 120 })) continue;
            var title = (JsonFile.Str(o, "title") ?? "").Trim();
            // Untitled items are dropped, and so is any later item that repeats an id already
            // kept.
            if (title.Length == 0 || list.Any(x => x.Id == id)) continue;
            list.Add(new InboxItem(id, JsonFile.Str(o, "type") ?? "", title,
                (JsonFile.Str(o, "body") ?? "").Replace("\r", "").Trim(), JsonFile.Str(o, "at")));
        }
        return list;
    }

    /// <summary>
    /// What should be announced right now. An unseeded state is bound to the existing inbox instead of
    /// flooded with old messages; already-seen items are recorded but never raised; in front, everything new
    /// is recorded and the panel shown instead; otherwise at most <see cref="MaxPerCheck"/> per check, oldest first.
    /// </summary>
    public static (List<InboxItem> ToShow, bool ShowPanel) Decide(
        IReadOnlyList<InboxItem> items, NotifyState state, bool inFront, bool busy, Func<InboxItem, bool>? seen = null)
    {
        // Marking every current id and returning nothing leaves only items that arrive after this
        // call eligible later.
        if (!state.Seeded)
        {
            foreach (var i in items) state.Mark(i.Id);
            state.Seeded = true;
            return (new(), false);
        }
        var fresh = new List<InboxItem>();
        // ToList snapshots the unseen items before Mark changes the state. Fresh items are not
        // marked here.
        foreach (var i in items.Where(i => !state.Has(i.Id)).ToList())
            if (seen != null && seen(i)) state.Mark(i.Id);
            else fresh.Add(i);
        // While busy, fresh items stay unmarked and are reconsidered on the next check.
        if (fresh.Count == 0 || busy) return (new(), false);
        if (inFront)
        {
            foreach (var i in fresh) state.Mark(i.Id);
            return (new(), true);
        }
        // Example: fresh [a,b,c,d,e] gives show [c,b,a]. Shown items are not marked here, and d
        // and e wait for later checks.
        var show = fresh.Take(MaxPerCheck).ToList();
        show.Reverse();
        return (show, false);
    }

    /// Notify switch and seen-check from prefs.json — null/unreadable falls back to defaults (notify ON, nothing seen).
    public static (bool Enabled, Func<InboxItem, bool> IsSeen) ReadPrefs(JsonNode? prefs)
    {
        var ann = Strings(prefs?["seen_announcements"]);
        var notices = Strings(prefs?["seen_notices"]);
        // Example: id "ann-42" counts as seen when "42" is in seen_announcements. Any id counts as
        // seen when it is listed verbatim in seen_notices.
        return (JsonFile.Bool(prefs, "notify") ?? true,
            i => notices.Contains(i.Id) || (i.Id.StartsWith("ann-", StringComparison.Ordinal) && ann.Contains(i.Id[4..])));
    }

    /// <summary>
    /// Keeps only string elements; anything that is not an array gives an empty set.
    /// </summary>
    internal static HashSet<string> Strings(JsonNode? a) =>
        a is JsonArray arr ? arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .OfType<string>().ToHashSet() : new();

    /// The saved sign-in token from the encrypted at-rest file (null when signed out / unreadable).
    public static string? Token()
    {
        var raw = Keys.ReadProtected(Path.Combine(Paths.Data, "account.dat"), "account");
        if (raw == null) return null;
        try
        {
            // A parse error or a missing or empty token yields null, so Fetch sends no
            // Authorization header.
            var t = JsonFile.Str(JsonNode.Parse(raw), "token");
            return t is { Length: > 0 } ? t : null;
        }
        catch (JsonException) { return null; }
    }

    /// Recent messages for this device; null on any failure — the check then simply waits.
    public static async Task<List<InboxItem>?> Fetch(string baseUrl, string? token, string version, HttpMessageHandler? handler = null)
    {
        // The handler is disposed with the client only when it is created here. A caller-supplied
        // handler stays the caller's to dispose.
        using var http = new HttpClient(handler ?? new System.Net.Http.SocketsHttpHandler { UseProxy = false }, disposeHandler: handler == null)
            { Timeout = TimeSpan.FromSeconds(20) };
        // Trailing slashes on baseUrl are trimmed so the path joins with exactly one slash. The
        // version is URL-escaped.
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl.TrimEnd('/')}/api/v1/client/inbox?platform=windows&version={Uri.EscapeDataString(version)}");
        req.Headers.UserAgent.ParseAdd($"eBooster/{version} (Windows)");
        if (token != null) req.Headers.Authorization = new("Bearer", token);
        try
        {
            // The 20-second timeout surfaces as a TaskCanceledException and is caught below.
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            return Parse(JsonNode.Parse(body));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or FormatException)
        {
            return null; // any failure — the next check simply tries again
        }
    }

    /// Notification content: title on top, description under it. <toast> root with no actions/buttons, so a
    /// click opens the ebooster:open protocol link.
    public static string ToastXml(InboxItem item)
    {
        string Clean(string s, int max)
        {
            // Drops every control character except \n, so \r and \t disappear while line breaks
            // survive.
            var t = new string(s.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
            // Cuts one character earlier when the last kept one is a high surrogate. Example: a
            // 230-character body becomes its first 220 characters, trimmed, plus "…".
            if (t.Length > max) t = t[..(char.IsHighSurrogate(t[max - 1]) ? max - 1 : max)].TrimEnd() + "…";
            // XML text excludes U+FFFE/U+FFFF and unpaired surrogates. A UTF-8 round-trip turns any unpaired
            // surrogate (e.g. an emoji cut at the cap) into a replacement character, and the two non-characters
            // are dropped; text that holds a right-to-left letter is then prefixed with a right-to-left mark.
            t = Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(t)).Replace("\uFFFE", "").Replace("\uFFFF", "");
            // Escaping runs last, so &, <, >, quotes and apostrophes cannot break the XML. Empty
            // text returns "", so the body element is omitted.
            return t.Length == 0 ? "" : System.Security.SecurityElement.Escape((t.Any(c => c is >= '\u0590' and <= '\u08FF') ? "\u200F" : "") + t);
        }
        var body = Clean(item.Body, MaxBody);
        return "<toast activationType=\"protocol\" launch=\"ebooster:open\">" +
               $"<visual><binding template=\"ToastGeneric\"><text>{Clean(item.Title, 100)}</text>" +
               $"{(body.Length > 0 ? $"<text>{body}</text>" : "")}</binding></visual></toast>";
    }
}
