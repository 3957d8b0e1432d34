/*
 * Checks WinNet's pure rules: ping statistics where a null sample is a lost reply, address
 * membership in a CIDR range or the private and loopback ranges, and TCP timing.
 */
namespace TelroVia.Tests;

/// <summary>The pure rules of WinNet that the ping test, Recorder and Engine rest on.</summary>
public sealed class NetTests
{
    [Fact]
    public void Ping_stats_of_samples()
    {
        // Of 20, null, 40 and 30, the three replies average 30 with minimum 20 and maximum 40, and
        // the one loss in 4 gives 25.
        var s = WinNet.PingStats([20, null, 40, 30]);
        Assert.Equal(new PingStats(30, 20, 40, 25, 4), s);
        Assert.Equal(new PingStats(null, null, null, 100, 2), WinNet.PingStats([null, null]));
        Assert.Equal(3, WinNet.ProbeStats(() => 5, 3, 0).N);
    }

    [Fact]
    public void Private_and_network_ranges()
    {
        Assert.True(WinNet.InNet("198.19.255.1", "198.18.0.0/15"));
        Assert.False(WinNet.InNet("198.20.0.1", "198.18.0.0/15"));
        Assert.True(WinNet.IsPrivateOrLoopback("172.31.0.5"));
        Assert.True(WinNet.IsPrivateOrLoopback("::1"));
        Assert.False(WinNet.IsPrivateOrLoopback("172.32.0.5"));
        Assert.False(WinNet.IsPrivateOrLoopback("8.8.4.4"));
    }

    /// <summary>
    /// Nothing listens on a FreePort port, so the connection is refused at once, and TcpPing still
    /// returns a time.
    /// </summary>
    [Fact]
    public void Tcp_ping_times_a_refused_connection() =>
        Assert.NotNull(WinNet.TcpPing("127.0.0.1", Site.FreePort(), null, 1.0));
}
