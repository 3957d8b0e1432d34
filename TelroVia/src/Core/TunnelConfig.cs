using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>سرویس تونل در قالب مستقل از منبع (فایل AWG یا API)؛
/// اپ همین یک نوع را مصرف می\u200Cکند تا همهٔ منابع یکدست بررسی شوند.</summary>
public sealed record TunnelConfig
{
    /// <summary>شناسهٔ فایل ایمپورت\u200Cشده.</summary>
    public const string ImportedId = "imported";

    /// <summary>
    /// شناسهٔ سرویس؛ برابر <see cref="ImportedId"/> یعنی فایل ایمپورت\u200Cشده.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Host { get; init; }
    public required string ServerPublicKey { get; init; }
    public string? PresharedKey { get; init; }
    public required string PrivateKey { get; init; }
    public required string Address { get; init; }
    /// <summary>آدرس DNS تونل (IPv4)؛ پیش\u200Cفرض 10.66.0.1.</summary>
    public string Dns { get; init; } = Plan.TunServerIp;
    public int Mtu { get; init; } = Plan.Mtu;
    public int AwgPort { get; init; } = Plan.AwgPort;
    public int[] AltPorts { get; init; } = Plan.AwgAltPorts;
    public int? FecPort { get; init; }
    public string? FecKey { get; init; }
    public List<KeyValuePair<string, string>> Awg { get; init; } = [];
    /// <summary>game (فقط مسیر بازی، پیش\u200Cفرض) · all (همهٔ ترافیک).</summary>
    public string Routing { get; init; } = "game";

    /// <summary>از فایل AWG؛ شناسه همیشه <see cref="ImportedId"/> است.
    /// <paramref name="routing"/> اگر game یا all باشد بر مقدار خود فایل مقدم است.</summary>
    public static TunnelConfig FromConf(AwgConf c, string? routing = null)
    {
        var m = c.Meta;
        return new TunnelConfig
        {
            Id = ImportedId,
            Host = c.EndpointHost,
            ServerPublicKey = c.PublicKey,
            PresharedKey = c.PresharedKey,
            PrivateKey = c.PrivateKey,
            Address = c.Address,
            Mtu = c.Mtu ?? Plan.Mtu,
            AwgPort = c.EndpointPort,
            AltPorts = m?.Alt ?? Plan.AwgAltPorts,
            FecPort = m?.HasFec == true ? m.FecPort : null,
            FecKey = m?.HasFec == true ? m.FecKey : null,
            Awg = c.Awg,
            Name = m?.Name ?? c.EndpointHost,
            Routing = routing is "all" or "game" ? routing
                     : m?.Routing ?? "all",
            // IP سرور DNS؛ بدون آن به 10.66.0.1 برمی\u200Cگردد.
            Dns = c.Dns ?? Plan.TunServerIp,
        };
    }

    /// <summary>از API — host/address/publicKey/preshared/serverId/awg در پاسخ؛
    /// کلید خصوصی جدا داده می\u200Cشود.</summary>
    public static TunnelConfig FromApi(JsonNode j, string privateKey)
    {
        string Need(string fn)
        {
            // API می\u200Cتواند فیلد را با مقدار تهی برگرداند — به\u200Cجای NRE، FormatException می\u200Cدهد.
            var v = JsonFile.Str(j, fn);
            return string.IsNullOrEmpty(v) ? throw new FormatException($"config: {fn} missing") : v;
        }
        var host = Need("host");
        var addr = Need("address");
        var pk = Need("publicKey");
        if (!AwgConfFormat.IsIPv4(host) || !AwgConfFormat.IsIPv4(addr) || !AwgConfFormat.IsKey(pk))
            throw new FormatException("config: bad host / address / key");
        var psk = JsonFile.Str(j, "presharedKey");
        if (psk != null && !AwgConfFormat.IsKey(psk)) throw new FormatException("config: bad presharedKey");
        var awg = new List<KeyValuePair<string, string>>();
        if (j?["awg"] is JsonObject aj)
            foreach (var k in Plan.AwgParamOrder)
            {
                var v = JsonFile.Str(aj, k);
                if (v != null) awg.Add(new(k, v));
            }
        int? fp = null; string? fk = null;
        if (j?["fec"] is JsonObject fj && JsonFile.Num(fj, "port") is { } rp)
        {
            var key = JsonFile.Str(fj, "key");
            if (!string.IsNullOrEmpty(key)) { fp = (int)rp; fk = key; }
        }
        int[] alt = j?["altPorts"] is JsonArray au
            ? au.Select(JsonFile.Num).Where(p => p is > 0 and < 65536).Select(p => (int)p!).ToArray()
            : Plan.AwgAltPorts;
        var routing = JsonFile.Str(j, "routing");
        return new TunnelConfig
        {
            Id = Need("serverId"),
            Name = JsonFile.Str(j, "name") ?? host,
            Host = host,
            ServerPublicKey = pk,
            PresharedKey = psk,
            PrivateKey = privateKey,
            Address = addr,
            // اگر API مقدارش را نفرستاد یا خارج بازه باشد، به 1160 برمی\u200Cگردد.
            Mtu = JsonFile.Num(j, "mtu") is { } m && m is >= 576 and <= 1500 ? (int)m : Plan.Mtu,
            Dns = JsonFile.Str(j, "dns") is { } d && AwgConfFormat.IsIPv4(d) ? d : Plan.TunServerIp,
            AwgPort = JsonFile.Num(j, "awgPort") is { } p && p is > 0 and < 65536 ? (int)p : Plan.AwgPort,
            AltPorts = alt,
            FecPort = fp, FecKey = fk, Awg = awg,
            Routing = routing == "all" ? "all" : "game",
        };
    }

    /// <summary>همان شکل JSON پروفایل (ویرایش\u200Cپذیر) که کش را می\u200Cسازد.</summary>
    public JsonObject ToCacheJson() => new()
    {
        ["serverId"] = Id,
        ["name"] = Name,
        ["host"] = Host,
        ["publicKey"] = ServerPublicKey,
        ["presharedKey"] = PresharedKey,
        ["address"] = Address,
        ["dns"] = Dns,
        ["mtu"] = Mtu,
        ["awgPort"] = AwgPort,
        ["altPorts"] = new JsonArray([.. AltPorts.Select(p => (JsonNode)p)]),
        ["fec"] = HasFec ? new JsonObject { ["port"] = FecPort!.Value, ["key"] = FecKey! } : null,
        ["awg"] = new JsonObject(Awg.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
        ["routing"] = Routing,
    };

    public bool HasFec => FecPort is > 0 and < 65536 && !string.IsNullOrEmpty(FecKey);
    public bool Imported => Id == ImportedId;
}
