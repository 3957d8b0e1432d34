/*
 * Talks to an AmneziaWG tunnel device over its per-interface named pipe using the text UAPI, where
 * a request is key=value lines ended by a blank line. Talk performs one connect-write-read
 * exchange and retries failures until a deadline. SetConfig builds set=1 requests for Configure,
 * SetEndpoint and SetListenPort and checks the reply's errno line. WaitReady and Show send get=1,
 * and Show parses the reply's counters into an AwgInfo.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TelroVia.Core;

/// <summary>One parsed snapshot of an AmneziaWG tunnel (UAPI get=1).</summary>
public sealed record AwgInfo(long? HandshakeAge, long Rx, long Tx, string Endpoint, int ListenPort = 0)
{
    public static readonly AwgInfo Empty = new(null, 0, 0, "", 0);
}

/// <summary>
/// AmneziaWG UAPI client over the device's named pipe.
/// </summary>
public static class Awg
{
    private const string PipePrefix = @"ProtectedPrefix\Administrators\AmneziaWG\";

    /// <summary>
    /// UAPI takes keys as lowercase hex while configs hold base64, so a 32-byte key becomes 64 hex
    /// characters.
    /// </summary>
    private static string HexKey(string b64) =>
        Convert.ToHexStringLower(Convert.FromBase64String(b64));

    /// <summary>
    /// One UAPI round-trip. Reads until the pipe closes or the reply ends
    /// with a blank line; connection failures are retried until the
    /// timeout has passed.
    /// </summary>
    private static string Talk(string iface, string request, double timeout = 5)
    {
        // One deadline covers all attempts, but each attempt may wait up to a second to connect,
        // so a call can run past the timeout.
        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipePrefix + iface,
                                                           PipeDirection.InOut);
                pipe.Connect(1000);
                var frame = Encoding.UTF8.GetBytes(request);
                pipe.Write(frame, 0, frame.Length);
                pipe.Flush();
                using var ms = new MemoryStream();
                var chunk = new byte[65536];
                while (true)
                {
                    var got = pipe.Read(chunk, 0, chunk.Length);
                    if (got <= 0) break;                 // EOF — full reply
                    ms.Write(chunk, 0, got);
                    var n = ms.Length;
                    // A complete reply ends with a blank line, so two trailing newlines end the
                    // read even if the device keeps the pipe open.
                    if (n >= 2 && ms.GetBuffer()[n - 1] == '\n'
                        && ms.GetBuffer()[n - 2] == '\n') break; // already complete
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch (Exception ex) when (ex is IOException or TimeoutException
                                              or UnauthorizedAccessException)
            {
                // Before the deadline, a failure waits 100 ms and repeats the whole exchange,
                // sending the request again; after it, the exception is rethrown.
                if (DateTime.UtcNow > deadline) throw;
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Blocks until the device answers a UAPI request.</summary>
    public static void WaitReady(string iface, double timeout = 10) => Talk(iface, "get=1\n\n", timeout);

    /// <summary>
    /// Apply settings (set=1). Throws when the device rejects the config.
    /// </summary>
    private static void SetConfig(string iface,
        IEnumerable<(string, string)> lines)
    {
        var sb = new StringBuilder("set=1\n");
        foreach (var (key, value) in lines) sb.Append(key).Append('=').Append(value).Append('\n');
        // The blank line marks the end of the request.
        sb.Append('\n');
        var reply = Talk(iface, sb.ToString());
        // The device reports errno=N, and any reply without errno=0 throws, quoting at most its
        // last 120 characters.
        if (!reply.Contains("errno=0"))
        {
            var tail = reply.Trim();
            throw new InvalidOperationException(
                $"AmneziaWG rejected the config: {tail[Math.Max(0, tail.Length - 120)..]}");
        }
    }

    public static void Configure(string iface, TunnelConfig cfg, string endpoint)
    {
        // replace_peers comes before public_key, which opens the peer section, so the peer list is
        // rebuilt and the peer settings that follow apply to that new peer.
        var lines = new List<(string, string)>
        {
            ("private_key", HexKey(cfg.PrivateKey)),
            ("replace_peers", "true"),
        };
        // Parameters are sent only when present in cfg.Awg, in Plan.AwgParamOrder's order, with
        // lowercased names; a missing key makes FirstOrDefault return a default pair whose Key is
        // null.
        foreach (var key in Plan.AwgParamOrder)
        {
            var kv = cfg.Awg.FirstOrDefault(x => x.Key == key);
            if (kv.Key != null) lines.Add((key.ToLowerInvariant(), kv.Value));
        }
        lines.Add(("public_key", HexKey(cfg.ServerPublicKey)));
        if (!string.IsNullOrEmpty(cfg.PresharedKey))
            lines.Add(("preshared_key", HexKey(cfg.PresharedKey)));
        lines.Add(("endpoint", endpoint));
        lines.Add(("persistent_keepalive_interval", "25"));
        lines.Add(("replace_allowed_ips", "true"));
        lines.Add(("allowed_ip", "0.0.0.0/0"));
        SetConfig(iface, lines);
    }

    /// <summary>
    /// update_only changes the existing peer named by public_key and does not create a new one.
    /// </summary>
    public static void SetEndpoint(string iface, TunnelConfig cfg, string endpoint) =>
        SetConfig(iface, new[]
        {
            ("public_key", HexKey(cfg.ServerPublicKey)),
            ("update_only", "true"),
            ("endpoint", endpoint),
        });

    public static void SetListenPort(string iface, int port) =>
        SetConfig(iface, new[] { ("listen_port", port.ToString()) });

    /// <summary>Shows current state (get=1).</summary>
    public static AwgInfo Show(string iface)
    {
        var text = Talk(iface, "get=1\n\n", 3);

        var fields = new Dictionary<string, string>();
        foreach (var line in text.Split('\n'))
        {
            var eq = line.IndexOf('=');
            // Lines with no '=' or a leading '=' are skipped, and a repeated key keeps its last
            // value.
            if (eq <= 0) continue;
            var k = line[..eq];
            if (k is "last_handshake_time_sec" or "rx_bytes" or "tx_bytes"
                or "endpoint" or "listen_port") fields[k] = line[(eq + 1)..];
        }

        // A failed or missing parse leaves zero, which the result treats as no handshake.
        long.TryParse(fields.GetValueOrDefault("last_handshake_time_sec"), out var last);
        long.TryParse(fields.GetValueOrDefault("rx_bytes"), out var rx);
        long.TryParse(fields.GetValueOrDefault("tx_bytes"), out var tx);
        int.TryParse(fields.GetValueOrDefault("listen_port"), out var port);

        // For example, last=1000 read when the clock is at 1030 gives a HandshakeAge of 30
        // seconds.
        return new AwgInfo(
            HandshakeAge: last == 0 ? null : DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last,
            Rx: rx,
            Tx: tx,
            Endpoint: fields.GetValueOrDefault("endpoint", ""),
            ListenPort: port);
    }
}
