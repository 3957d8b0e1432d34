/*
 * Turns an account's token, key pair, server list, per-id config objects and optional profile into
 * one JSON tree and back, and stores that text and a separate imported config string through Keys'
 * protected read and write calls. Each file has its own purpose string, used for both its write
 * and its read. FromJson rejects data without a token or a valid private key and drops bad server
 * entries. Load gives null for a missing file and for unusable JSON alike, so callers treat both
 * as "no account". Deletes ignore IO and access errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>In-memory result of a login + traffic + config refresh cycle.</summary>
public sealed class AccountData
{
    public required string Token { get; set; }
    public required string Identifier { get; set; }
    public required string PrivateKey { get; set; }
    public required string PublicKey { get; set; }
    public List<ApiServer> Servers { get; set; } = new();
    public Dictionary<string, JsonObject> Configs { get; set; } = new();
    public AccountInfo? Info { get; set; }

    /// <summary>
    /// Builds a fresh tree on each call. Configs are deep-cloned because a JsonNode can have only
    /// one parent, so the result shares no nodes with the live Configs dictionary.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["token"] = Token,
            ["identifier"] = Identifier,
            ["privateKey"] = PrivateKey,
            ["publicKey"] = PublicKey,
            ["servers"] = new JsonArray(Servers.Select(s => (JsonNode)new JsonObject
            {
                ["id"] = s.Id, ["name"] = s.Name, ["location"] = s.Location,
                ["countryCode"] = s.CountryCode, ["host"] = s.Host, ["online"] = s.Online
            }).ToArray()),
            ["configs"] = new JsonObject(Configs.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value.DeepClone()))),
        };
        // The "account" key is written only when Info is set; FromJson reads its absence back as
        // null Info. Inside it, "plan" becomes JSON null when PlanId is null.
        if (Info is { } a)
        {
            o["account"] = new JsonObject
            {
                ["user"] = new JsonObject { ["firstName"] = a.FirstName, ["lastName"] = a.LastName, ["identifier"] = a.Identifier },
                ["traffic"] = new JsonObject
                {
                    ["totalBytes"] = a.Traffic.TotalBytes, ["usedBytes"] = a.Traffic.UsedBytes,
                    ["remainingBytes"] = a.Traffic.RemainingBytes, ["expiresAt"] = a.Traffic.ExpiresAt,
                    ["status"] = a.Traffic.Status
                },
                ["device"] = new JsonObject { ["name"] = a.DeviceName },
                ["links"] = new JsonObject
                {
                    ["dashboard"] = a.DashboardUrl, ["register"] = a.RegisterUrl, ["forgot"] = a.ForgotUrl
                },
                ["subscription"] = new JsonObject
                {
                    ["subscriber"] = a.Subscription.Subscriber, ["active"] = a.Subscription.Active,
                    ["plan"] = a.Subscription.PlanId is null ? null : new JsonObject
                    {
                        ["id"] = a.Subscription.PlanId, ["name"] = a.Subscription.PlanName, ["tier"] = a.Subscription.PlanTier
                    },
                    ["expiresAt"] = a.Subscription.ExpiresAt
                },
            };
        }
        return o;
    }

    /// <summary>
    /// Returns null when the token is null or empty, or when the private key fails
    /// AwgConfFormat.IsKey, so a half-written record never becomes an AccountData.
    /// </summary>
    public static AccountData? FromJson(JsonNode? j)
    {
        var token = JsonFile.Str(j, "token");
        var key = JsonFile.Str(j, "privateKey");
        if (string.IsNullOrEmpty(token) || !AwgConfFormat.IsKey(key!)) return null;
        // The public key is always recomputed from the private key, so a stored "publicKey" value
        // is never read back. A missing identifier becomes "".
        var d = new AccountData { Token = token, Identifier = JsonFile.Str(j, "identifier") ?? "", PrivateKey = key!, PublicKey = Keys.PublicOf(key!) };
        d.Info = (j?["account"] as JsonObject) is { } a ? ClientApi.ParseAccount(a) : null;
        if (j?["servers"] is JsonArray arr)
            foreach (var n in arr)
            {
                var sid = JsonFile.Str(n, "id");
                if (sid is null) continue;
                var host = JsonFile.Str(n, "host");
                if (host is null || !AwgConfFormat.IsIPv4(host)) continue;
                d.Servers.Add(new ApiServer(sid, JsonFile.Str(n, "name") ?? host,
                    JsonFile.Str(n, "location") ?? "", JsonFile.Str(n, "countryCode") ?? "",
                    host, JsonFile.Bool(n, "online") ?? true));
            }
        // Config values that are not JSON objects are dropped. Kept ones are cloned so they are
        // detached from the parsed document.
        if (j?["configs"] is JsonObject cfgs)
            foreach (var (id, node) in cfgs)
                if (node is JsonObject o) d.Configs[id] = (JsonObject)o.DeepClone();
        return d;
    }
}

/// <summary>Protected persistence for the account and the imported config.</summary>
public static class AccountStore
{
    /// <summary>
    /// Passed to WriteProtected and ReadProtected; each file's save and load use the same constant.
    /// </summary>
    private const string AccountPurpose = "account";
    private const string ImportedPurpose = "imported";

    public static string AccountFile => Path.Combine(Paths.Data, "account.dat");
    public static string ImportedFile => Path.Combine(Paths.Data, "imported.dat");

    /// <summary>
    /// A null result covers several cases: ReadProtected returned null, the text would not parse,
    /// or FromJson rejected it. Only JSON, format and argument exceptions are caught; any other
    /// exception reaches the caller.
    /// </summary>
    public static AccountData? Load()
    {
        var plain = Keys.ReadProtected(AccountFile, AccountPurpose);
        if (plain is null) return null;
        try { return AccountData.FromJson(JsonNode.Parse(plain)); }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Serializes the whole account and replaces the file's contents.
    /// </summary>
    public static void Save(AccountData d) =>
        Keys.WriteProtected(AccountFile, d.ToJson().ToJsonString(), AccountPurpose);

    public static void Delete() => TryDelete(AccountFile);

    public static string? LoadImported() => Keys.ReadProtected(ImportedFile, ImportedPurpose);
    public static void SaveImported(string conf) => Keys.WriteProtected(ImportedFile, conf, ImportedPurpose);
    public static void DeleteImported() => TryDelete(ImportedFile);

    /// <summary>
    /// File.Delete does not throw for a missing file. IO and access errors are swallowed, so the
    /// file can survive a call without the caller knowing.
    /// </summary>
    private static void TryDelete(string f)
    {
        try { File.Delete(f); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>A UI notification.</summary>
public sealed record Toast(string Text, string Kind);
