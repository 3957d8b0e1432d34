/*
 * Checks config import: a full file with metadata comment lines, a plain file that relies on
 * defaults, broken [Peer] sections that must throw ConfFormatException with an exact message, and
 * the key and IPv4 validators. Most cases build their text from one template.
 */
namespace TelroVia.Tests;

/// <summary>An AWG .conf through AwgConfFormat.Parse and TunnelConfig.FromConf, as AppService imports it.</summary>
public sealed class ImportTests
{
    /// <summary>
    /// Priv and Pub come from two separate key pairs, so they do not belong together; each only has
    /// to be a well-formed key.
    /// </summary>
    static readonly string Priv = Keys.NewKeyPair().Private, Pub = Keys.NewKeyPair().Public;

    /// <summary>
    /// Metadata lines go above [Interface], and a non-empty peer replaces the default [Peer]
    /// section entirely.
    /// </summary>
    static string Conf(string peer = "", string meta = "") => $"""
        {meta}
        [Interface]
        PrivateKey = {Priv}
        Address = 10.66.3.4/32
        DNS = 10.66.0.1, 1.1.1.1
        MTU = 1280
        Jc = 4
        H1 = 12345
        {(peer == "" ? $"[Peer]\nPublicKey = {Pub}\nEndpoint = 203.0.113.7:51820\nAllowedIPs = 0.0.0.0/0" : peer)}
        """;

    [Fact]
    public void Conf_with_metadata_gives_the_tunnel()
    {
        // Among the alt ports, 99999 is out of range and expected to be dropped. Only the Jc and
        // H1 entries are expected in Awg, in file order.
        var conf = AwgConfFormat.Parse(Conf(meta: "# TelroVia: Frankfurt\n## fec = 27015\n## fec-key = k1\n## alt = 3478, 99999, 40001\n## routing = game"));
        var t = TunnelConfig.FromConf(conf);
        Assert.Equal(("Frankfurt", "203.0.113.7", 51820, "10.66.3.4", 1280), (t.Name, t.Host, t.AwgPort, t.Address, t.Mtu));
        Assert.Equal((27015, "k1"), (t.FecPort, t.FecKey));
        Assert.Equal([3478, 40001], t.AltPorts);
        Assert.Equal("game", t.Routing);
        Assert.Equal(["Jc", "H1"], t.Awg.Select(kv => kv.Key));
        Assert.Equal("all", TunnelConfig.FromConf(conf, "all").Routing);
    }

    [Fact]
    public void Plain_conf_falls_back_to_the_defaults()
    {
        var t = TunnelConfig.FromConf(AwgConfFormat.Parse(Conf()));
        Assert.Null(AwgConfFormat.Parse(Conf()).Meta);
        // Without the metadata name line, the name falls back to the endpoint host. FEC is off,
        // routing is "all", and DNS keeps only the first entry.
        Assert.Equal(("203.0.113.7", false, "all", "10.66.0.1"), (t.Name, t.HasFec, t.Routing, t.Dns));
        Assert.Equal(Plan.AwgAltPorts, t.AltPorts);
    }

    [Theory]
    [InlineData("[Peer]\nPublicKey = short\nEndpoint = 203.0.113.7:51820", "کلید عمومی سرور (PublicKey) معتبر نیست")]
    [InlineData("", "بخش [Peer] در کانفیگ نیست")]
    [InlineData("[Peer]\nPublicKey = KEY\nEndpoint = vpn.example:51820", "Endpoint باید به شکل IP:پورت باشد")]
    [InlineData("[Peer]\nPublicKey = KEY\nEndpoint = 203.0.113.7:70000", "Endpoint باید به شکل IP:پورت باشد")]
    [InlineData("[Peer]\nEndpoint = 203.0.113.7:1", "مقدار PublicKey در کانفیگ نیست")]
    public void Broken_conf_gives_the_message_ImportView_shows(string peer, string message)
    {
        var text = Conf(peer.Replace("KEY", Pub));
        // An empty peer would bring back the default section, so the text is cut just before
        // "[Peer]".
        if (peer == "") text = text[..text.IndexOf("[Peer]")];
        var e = Assert.Throws<ConfFormatException>(() => AwgConfFormat.Parse(text));
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public void Keys_and_addresses_are_checked()
    {
        Assert.True(AwgConfFormat.IsKey(Pub));
        Assert.False(AwgConfFormat.IsKey(Convert.ToBase64String(new byte[31])));
        Assert.True(AwgConfFormat.IsIPv4("10.66.0.1"));
        Assert.False(AwgConfFormat.IsIPv4("10.66.0.256"));
        Assert.False(AwgConfFormat.IsIPv4("10.66.0"));
    }
}
