/*
 * Reads an AmneziaWG .conf: the [Interface] and [Peer] sections plus the app's metadata comments.
 * A first comment "# TelroVia: name" gives the name; "## key = value" comments give the FEC port
 * (fec), its key (fec-key), the alternative ports (alt, comma separated) and the routing (game/all).
 */
namespace TelroVia.Core;

/// <summary>A parsed AWG config, in the values TunnelConfig.FromConf and AppService read.</summary>
public sealed record AwgConf(
    string PrivateKey, string Address, string? Dns, int? Mtu, List<KeyValuePair<string, string>> Awg,
    string PublicKey, string? PresharedKey, string EndpointHost, int EndpointPort, AwgMeta? Meta);

/// <summary>A config that can't be used; Message is the Persian text shown to the user.</summary>
public sealed class ConfFormatException(string message) : Exception(message);

public static class AwgConfFormat
{
    public static bool IsIPv4(string? s)
    {
        var parts = s?.Split('.');
        return parts is { Length: 4 } && parts.All(p => p.Length is > 0 and <= 3 && p.All(char.IsAsciiDigit) && int.Parse(p) <= 255);
    }

    /// <summary>A WireGuard key: base64 of 32 bytes.</summary>
    public static bool IsKey(string? s)
    {
        // Base64 of 32 bytes is always 44 characters with one '=' of padding; decoding into a
        // 32-byte buffer fails if the text holds more, and n == 32 rejects text that decodes to
        // fewer bytes.
        if (s is not { Length: 44 }) return false;
        var buf = new byte[32];
        return Convert.TryFromBase64String(s, buf, out int n) && n == 32;
    }

    public static AwgConf Parse(string text)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? name = null;
        Dictionary<string, string>? cur = null;
        // Splitting on '\n' alone leaves a '\r' on CRLF lines, which the Trim below removes.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // "##" must be tested before "#", since every metadata line also starts with '#'; a
            // repeated metadata key keeps its last value.
            if (line.StartsWith("##"))
            {
                var kv = line[2..].Split('=', 2);
                if (kv.Length == 2) meta[kv[0].Trim()] = kv[1].Trim();
            }
            else if (line.StartsWith('#'))
            {
                var c = line[1..].Trim();
                // c[9..] skips the nine characters of "TelroVia:"; a later matching comment
                // replaces an earlier name, and an empty name is ignored.
                if (c.StartsWith("TelroVia:", StringComparison.OrdinalIgnoreCase) && c[9..].Trim() is { Length: > 0 } n) name = n;
            }
            else if (line.StartsWith('[') && line.EndsWith(']'))
                sections[line[1..^1].Trim()] = cur = new(StringComparer.OrdinalIgnoreCase);
            else if (cur != null && line.Split('=', 2) is [var k, var v])
                cur[k.Trim()] = v.Trim();
        }

        var iface = sections.GetValueOrDefault("Interface") ?? throw new ConfFormatException("بخش [Interface] در کانفیگ نیست");
        var peer = sections.GetValueOrDefault("Peer") ?? throw new ConfFormatException("بخش [Peer] در کانفیگ نیست");
        // A key that is missing or set to an empty value throws with its name in the message.
        string Need(Dictionary<string, string> s, string key) =>
            s.GetValueOrDefault(key) is { Length: > 0 } v ? v : throw new ConfFormatException($"مقدار {key} در کانفیگ نیست");

        var priv = Need(iface, "PrivateKey");
        var pub = Need(peer, "PublicKey");
        if (!IsKey(priv)) throw new ConfFormatException("کلید خصوصی (PrivateKey) کانفیگ معتبر نیست");
        if (!IsKey(pub)) throw new ConfFormatException("کلید عمومی سرور (PublicKey) معتبر نیست");
        var psk = peer.GetValueOrDefault("PresharedKey");
        // PresharedKey is optional, but a line like "PresharedKey =" stores an empty string rather
        // than null, and that empty value fails IsKey and throws.
        if (psk != null && !IsKey(psk)) throw new ConfFormatException("کلید PresharedKey معتبر نیست");
        var addr = Need(iface, "Address").Split(',')[0].Split('/')[0].Trim();
        if (!IsIPv4(addr)) throw new ConfFormatException("آدرس (Address) کانفیگ IPv4 معتبر نیست");
        var ep = Need(peer, "Endpoint");
        int colon = ep.LastIndexOf(':');
        if (colon < 0 || !IsIPv4(ep[..colon]) || !int.TryParse(ep[(colon + 1)..], out int port) || port is <= 0 or > 65535)
            throw new ConfFormatException("Endpoint باید به شکل IP:پورت باشد");
        // The first IPv4 entry in the DNS list is kept; none, or no DNS key at all, gives null.
        var dns = iface.GetValueOrDefault("DNS")?.Split(',').Select(d => d.Trim()).FirstOrDefault(IsIPv4);
        // An MTU that is not a number, or is outside 576–1500, becomes null rather than an error.
        int? mtu = int.TryParse(iface.GetValueOrDefault("MTU"), out int m) && m is >= 576 and <= 1500 ? m : null;
        // AWG keys are kept in Plan.AwgParamOrder order, and only those present; other Interface
        // keys are dropped.
        var awg = Plan.AwgParamOrder.Where(iface.ContainsKey).Select(k => new KeyValuePair<string, string>(k, iface[k])).ToList();

        AwgMeta? am = null;
        // Metadata exists only when a name comment or at least one "##" key was found.
        if (name != null || meta.Count > 0)
        {
            int? fec = int.TryParse(meta.GetValueOrDefault("fec"), out int f) ? f : null;
            // Alt entries that fail to parse become 0 and are filtered out with other out-of-range
            // ports, so "alt = x" gives an empty array; the Plan.AwgAltPorts default applies only
            // when the key is absent.
            int[] alt = meta.TryGetValue("alt", out var a)
                ? a.Split(',').Select(p => int.TryParse(p.Trim(), out int x) ? x : 0).Where(p => p is > 0 and < 65536).ToArray()
                : Plan.AwgAltPorts;
            // Any routing value other than game or all becomes null.
            var routing = meta.GetValueOrDefault("routing") is "game" or "all" ? meta["routing"] : null;
            am = new AwgMeta(name, fec, meta.GetValueOrDefault("fec-key"), alt, routing);
        }
        return new AwgConf(priv, addr, dns, mtu, awg, pub, psk, ep[..colon], port, am);
    }
}
