/*
 * Runs a game tunnel as child processes: an AmneziaWG userspace interface, optionally fronted by a
 * local UDPspeeder FEC relay, and sing-box, whose TUN adapter steers game processes (or all
 * traffic) out through that interface. A direct mode instead starts only ETW traffic watching.
 * Connect pins a host route to the server via the physical uplink, then BringUp starts AmneziaWG,
 * checks for ICMP replies, starts sing-box, adds NRPT DNS rules and starts port rotation; Down
 * undoes these. Connect, Disconnect, SetFec and Watchdog serialize on _lock, the rotation thread
 * only try-locks it, and _rotateGen retires old rotation threads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelroVia.Core;

/// <summary>
/// The public volatile fields are read by other threads without _lock; Session, Geo and Uplink must
/// be reference types to be volatile, so in-place edits of State's Fec flags are seen through the
/// field.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// The PowerShell script in ConfigureAwgIf hardcodes this same interface name, so both must
    /// change together.
    /// </summary>
    public const string AwgIf = "efb0";
    public const string TunIf = "TelroViaTUN";
    /// <summary>
    /// When the AWG peer endpoint contains this address, FEC is counted as active.
    /// </summary>
    public const string SpeederLocal = "127.0.0.1:4096";
    /// <summary>
    /// sing-box rules send this range straight out, and GameStatus never counts connections into it
    /// as bypass.
    /// </summary>
    public const string FakeIpNet = "198.18.0.0/15";
    public const string GameExe = Plan.GameExe;
    public const string DirectMode = "direct";
    public const string DirectName = "اینترنت مستقیم";
    /// <summary>
    /// Ping target for PingTestDirect when no recorded match server answers.
    /// </summary>
    public const string DirectPingFallback = "1.1.1.1";
    public const int MatchPortMin = 5730;
    public const int MatchPortMax = 5739;
    /// <summary>
    /// Comment tag on NRPT rules this engine adds, so removal touches only those rules.
    /// </summary>
    private const string NrptTag = "TelroVia";
    /// <summary>
    /// Shared client that ignores any system proxy; used for loopback clash API calls.
    /// </summary>
    private static readonly HttpClient Direct = new(new SocketsHttpHandler { UseProxy = false });

    /// <summary>
    /// Serializes lifecycle changes: Connect, ConnectDirect, Disconnect, Shutdown, SetFec, the
    /// Watchdog body and each rotation step.
    /// </summary>
    private readonly object _lock = new();
    private readonly WinNet.KillOnCloseJob _job = new();
    /// <summary>
    /// Running children by logical name (amneziawg, speeder, singbox) with their log writers;
    /// guarded by its own lock, not _lock.
    /// </summary>
    private readonly Dictionary<string, (Process P, StreamWriter Log)> _procs = new();
    private readonly Action<string> _log;

    /// <summary>
    /// Null in direct mode and before the first Connect.
    /// </summary>
    private TunnelConfig? _cfg;
    /// <summary>
    /// Port and bearer secret of sing-box's clash API, chosen anew by each SingboxUp and cleared by
    /// Teardown; ClashGet throws while null.
    /// </summary>
    private (int Port, string Pass)? _clash;
    /// <summary>
    /// Loopback port of sing-box's mixed inbound, whose traffic is always routed to the tunnel;
    /// zero until the first SingboxUp.
    /// </summary>
    private int _probePort;
    private volatile bool _closed;
    /// <summary>
    /// Consecutive unhealthy Watchdog ticks; only the first tries a soft Heal before reconnecting.
    /// </summary>
    private int _fails;
    /// <summary>
    /// Generation counter: a rotation thread stops once this differs from the value it started
    /// with; Teardown and StartRotation both bump it.
    /// </summary>
    private int _rotateGen;
    private (DateTime At, Status St) _statusCache = (DateTime.MinValue, new Status());
    /// <summary>
    /// Time of the last age-triggered Heal; limits those heals to one per 20 s and delays FEC
    /// resume for 60 s afterwards.
    /// </summary>
    private DateTime _healed = DateTime.MinValue;

    public volatile Session State = Session.Down;
    /// <summary>
    /// Non-null pauses Watchdog and port rotation.
    /// </summary>
    public volatile string? Busy;
    public volatile Geo? Geo;
    /// <summary>
    /// Physical uplink found at connect time; its gateway and interface carry the server host
    /// route.
    /// </summary>
    public volatile Uplink? Uplink;
    public Prefs Prefs { get; }
    public Recorder? Recorder { get; set; }

    public string ClientIp => _cfg?.Address ?? Plan.LegacyClientIp;
    /// <summary>
    /// The config's DNS address doubles as the in-tunnel gateway that ICMP probes and NRPT rules
    /// target.
    /// </summary>
    public string TunGw => _cfg?.Dns ?? Plan.TunServerIp;

    public Engine(Action<string> log)
    {
        _log = log;
        Prefs = new Prefs();
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    private static int FreePort()
    {
        // Binding to port 0 makes the OS pick an unused loopback port, which is read back and
        // released.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Wraps a value as a PowerShell single-quoted literal by doubling embedded quotes, e.g. it's
    /// becomes 'it''s'.
    /// </summary>
    private static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";

    public static Uplink? FindUplink() => WinNet.FindUplink();

    // ---------- process management ----------

    private Process Spawn(string name, string exe, IEnumerable<string> args)
    {
        // Each child logs to its own file in Paths.Run, truncated on every spawn; ReadWrite
        // sharing lets Tail read it while it is being written.
        string log = Path.Combine(Paths.Run, name + ".log");
        var lf = new StreamWriter(new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                                  new UTF8Encoding(false)) { AutoFlush = true };
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Paths.Run,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
        };
        // ArgumentList passes each argument separately, so values with spaces need no manual
        // quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        Process p;
        // If the start fails, the log writer is released before the exception propagates.
        try { p = Process.Start(psi)!; }
        catch { lf.Dispose(); throw; }
        _job.Add(p);

        // Output lines arrive on thread-pool threads; the lock keeps stdout and stderr lines from
        // interleaving, and writes after Stop disposed the writer are swallowed.
        void Sink(object? _, DataReceivedEventArgs e)
        {
            if (e.Data == null) return;
            lock (lf) { try { lf.WriteLine(e.Data); } catch (ObjectDisposedException) { } catch (IOException) { } }
        }
        p.OutputDataReceived += Sink; p.ErrorDataReceived += Sink;
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        // Stdin is redirected and closed at once, so the child sees end of input.
        p.StandardInput.Close();
        lock (_procs) _procs[name] = (p, lf);
        return p;
    }

    private void Stop(string name)
    {
        (Process P, StreamWriter Log) pr;
        // Unregistering first makes a second Stop for the same name return immediately.
        lock (_procs) if (!_procs.Remove(name, out pr)) return;
        try
        {
            // Kills only a live process and waits up to 5 s; an exit racing the kill surfaces as
            // one of the caught exceptions.
            if (!pr.P.HasExited) { pr.P.Kill(); pr.P.WaitForExit(5000); }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        // Taking the writer's lock waits out any Sink write in progress before disposal.
        lock (pr.Log) pr.Log.Dispose();
        pr.P.Dispose();
    }

    private bool Alive(string name)
    {
        // False for unknown names and for exited processes.
        try { lock (_procs) return _procs.TryGetValue(name, out var pr) && !pr.P.HasExited; }
        catch (InvalidOperationException) { return false; }
    }

    private static string Tail(string path, int n = 300)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string t = sr.ReadToEnd().Trim();
            // Keeps the last n characters of the trimmed text, e.g. a 1000-character log yields
            // characters 700 to 999; unreadable or missing files give an empty string.
            return t.Length > n ? t[^n..] : t;
        }
        catch (IOException) { return ""; }
    }

    private static string ProcLog(string name) => Tail(Path.Combine(Paths.Run, name + ".log"));

    // ---------- cleanup ----------

    public void StartupCleanup()
    {
        Paths.EnsureDirs();
        // Kills leftover copies of every bundled .exe from both the current and legacy binary
        // folders.
        var names = Paths.Binaries.Where(n => n.EndsWith(".exe")).ToList();
        WinNet.KillByExePath(names.Select(Paths.Binary).Concat(names.Select(n => Path.Combine(Paths.LegacyBin, n))));
        Nrpt(false);
        EtwNet.Stop();
        // _cfg is empty at startup, so the route from a previous run is found through the host
        // saved in Prefs.
        if (Prefs.LastHost is { } h) WinNet.HostRouteDel(h);
    }

    private void ConfigureAwgIf()
    {
        string cip = ClientIp;
        int mtu = _cfg?.Mtu ?? Plan.Mtu;
        // Waits up to 5 s (50 × 100 ms) for the adapter, wipes its IPv4 addresses and routes, sets
        // MTU and metric 9000 without DHCP, adds the client address and a metric-9000 default
        // route, disables IPv6, then waits up to 5 s for the address to become Preferred before
        // printing OK; all changes go to ActiveStore only.
        var r = WinNet.PowerShell(
            "$a='efb0'; $n=0; while(-not (Get-NetAdapter -Name $a -EA SilentlyContinue) -and $n -lt 50){Start-Sleep -Milliseconds 100; $n++};" +
            "Get-NetIPAddress -InterfaceAlias $a -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetIPAddress -Confirm:$false -EA SilentlyContinue;" +
            "Get-NetRoute -InterfaceAlias $a -AddressFamily IPv4 -EA SilentlyContinue | Remove-NetRoute -Confirm:$false -EA SilentlyContinue;" +
            $"Set-NetIPInterface -InterfaceAlias $a -AddressFamily IPv4 -Dhcp Disabled -NlMtuBytes {mtu} -InterfaceMetric 9000" +
                " -PolicyStore ActiveStore -EA Stop;" +
            $"New-NetIPAddress -InterfaceAlias $a -IPAddress {PsQuote(cip)} -PrefixLength {Plan.TunPrefix} -PolicyStore ActiveStore -EA Stop | Out-Null;" +
            "New-NetRoute -InterfaceAlias $a -DestinationPrefix 0.0.0.0/0 -NextHop 0.0.0.0 -RouteMetric 9000 -PolicyStore ActiveStore -EA Stop | Out-Null;" +
            "Set-DnsClient -InterfaceAlias $a -RegisterThisConnectionsAddress $false -EA SilentlyContinue;" +
            "Disable-NetAdapterBinding -Name $a -ComponentID ms_tcpip6 -EA SilentlyContinue;" +
            $"$n=0; while((Get-NetIPAddress -InterfaceAlias $a -IPAddress {PsQuote(cip)} -EA SilentlyContinue).AddressState -ne 'Preferred' -and $n -lt 50)" +
                "{Start-Sleep -Milliseconds 100; $n++}; 'OK'", 60);
        // Success is judged solely by OK on stdout; the error uses the last 200 characters of
        // stderr, or of stdout when stderr is empty.
        if (!r.Out.Contains("OK"))
        {
            string text = string.IsNullOrEmpty(r.Err) ? r.Out : r.Err;
            throw new InvalidOperationException("تنظیم کارت شبکه‌ی efb0 ناموفق بود: " + (text.Length > 200 ? text[^200..] : text));
        }
    }

    private void Nrpt(bool on)
    {
        // Tagged rules are always removed first, so turning on or off twice gives the same result.
        string script = $"Get-DnsClientNrptRule | Where-Object Comment -eq '{NrptTag}' | ForEach-Object {{ Remove-DnsClientNrptRule -Name $_.Name -Force }};";
        if (on)
        {
            string gw = TunGw;
            // Routing 'all' sends every name ('.') to the tunnel DNS; otherwise only
            // Plan.GameNamespaces, e.g. namespaces a and b become 'a','b'.
            string ns = _cfg?.Routing == "all" ? "'.'" : string.Join(",", Plan.GameNamespaces.Select(n => $"'{n}'"));
            script += $"Add-DnsClientNrptRule -Namespace @({ns}) -NameServers {PsQuote(gw)} -Comment '{NrptTag}' | Out-Null;";
        }
        // Clearing the cache drops answers resolved before the rule change.
        script += "Clear-DnsClientCache";
        WinNet.PowerShell(script, 30);
    }

    public bool TunnelAlive(double timeout = 8)
    {
        var sw = Stopwatch.StartNew();
        string gw = TunGw; string cip = ClientIp;
        // Pings the gateway from the client address every 200 ms until a reply; since the deadline
        // is checked before each 1 s ping, the total can pass timeout by about a second.
        while (sw.Elapsed.TotalSeconds < timeout)
        {
            if (WinNet.IcmpPing(gw, cip, 1.0) is not null) return true;
            Thread.Sleep(200);
        }
        return false;
    }

    // ---------- direct AmneziaWG + optional UDPspeeder transport ----------

    private string DirectEp => $"{_cfg!.Host}:{_awgPort}";
    /// <summary>
    /// Port the peer targets when not via FEC; DirectEp reads it and BringUp resets it to the
    /// config's main port.
    /// </summary>
    private int _awgPort = Plan.AwgPort;

    private bool DirectAlive()
    {
        int main = _cfg!.AwgPort;
        var candidates = new List<int> { main };
        // Main port first, then each alternate that differs from it, e.g. AwgPort 1000 with
        // AltPorts [1000, 2000] tries 1000 (12 s) then 2000 (8 s).
        candidates.AddRange(_cfg.AltPorts.Where(x => x != main));
        foreach (int port in candidates)
        {
            // The peer endpoint is rewritten only when the port actually changes.
            if (port != _awgPort)
            {
                _awgPort = port;
                Awg.SetEndpoint(AwgIf, _cfg, DirectEp);
            }
            if (TunnelAlive(port == main ? 12 : 8))
            {
                if (port != main) _log($"UDP {main} جواب نداد؛ وصل شد از پورت جایگزین UDP {port}");
                return true;
            }
        }
        // With no port answering, the main port is restored for the next attempt.
        _awgPort = main;
        return false;
    }

    private bool AwgUp(bool fec)
    {
        // Started with the interface name and MTU; up to 15 s is allowed for it to become ready,
        // and the process log tail goes into the error.
        Spawn("amneziawg", Paths.Binary("amneziawg-go.exe"), new[] { AwgIf, _cfg!.Mtu.ToString() });
        try { Awg.WaitReady(AwgIf, 15); }
        catch (Exception) { throw new InvalidOperationException("amneziawg-go اجرا نشد: " + ProcLog("amneziawg")); }
        bool withFec = false;
        // A relay failure is only logged; the peer then gets the direct endpoint and the method
        // returns false.
        if (fec && _cfg!.HasFec)
        {
            try
            {
                SpeederUp();
                withFec = true;
            }
            catch (Exception e)
            {
                _log(e.Message);
            }
        }
        // The peer is configured before the adapter's IP setup, pointed at the local relay when
        // FEC started.
        Awg.Configure(AwgIf, _cfg!, withFec ? SpeederLocal : DirectEp);
        ConfigureAwgIf();
        return withFec;
    }

    private void SpeederUp()
    {
        // A running relay is reused, so FecOn never spawns a second copy.
        if (Alive("speeder")) return;
        if (!_cfg!.HasFec) throw new InvalidOperationException("این کانفیگ FEC ندارد");
        const string name = "speeder";
        string exe = Paths.Binary("speederv2.exe");
        // Client mode: listens on SpeederLocal and forwards to the server's FEC port with
        // Plan.SpeederFec options and the config's key.
        var args = new List<string> { "-c", "-l" + SpeederLocal, $"-r{_cfg.Host}:{_cfg.FecPort}" };
        args.AddRange(Plan.SpeederFec);
        args.Add("-k");
        args.Add(_cfg.FecKey!);
        Spawn(name, exe, args);
        // 300 ms lets a process that rejects its arguments exit before the liveness check.
        Thread.Sleep(300);
        if (!Alive(name)) throw new InvalidOperationException("UDPspeeder اجرا نشد: " + ProcLog(name));
    }

    private void FecOn()
    {
        SpeederUp();
        // The relay must be running before the peer is pointed at it.
        Awg.SetEndpoint(AwgIf, _cfg!, SpeederLocal);
    }

    private void FecOff()
    {
        if (Alive("amneziawg"))
        {
            // Errors are ignored so the relay is stopped regardless.
            try { Awg.SetEndpoint(AwgIf, _cfg!, DirectEp); }
            catch (Exception) { }
        }
        Stop("speeder");
    }

    private bool FecActive()
    {
        if (!Alive("speeder") || !Alive("amneziawg")) return false;
        // Active only when both processes run and the peer endpoint names the local relay; any
        // query error means inactive.
        try { return Awg.Show(AwgIf).Endpoint.Contains(SpeederLocal); }
        catch (Exception) { return false; }
    }

    // ---------- sing-box ----------

    private JsonObject SingboxConfig()
    {
        // Requires _clash and _probePort to be set; the outbound tagged tunnel is a direct
        // outbound bound to the AWG interface and client address.
        var c = _cfg!;
        var inbound = new JsonObject
        {
            ["type"] = "direct", ["tag"] = "tunnel", ["bind_interface"] = AwgIf,
            ["inet4_bind_address"] = c.Address,
        };
        var v4Prefixes = new JsonArray { "172.19.0.1/30" };
        if (Uplink?.Ipv6 == true) v4Prefixes.Add("fdfe:dcba:9876::1/126");
        // Rules match first-to-last: probe proxy traffic and the tunnel subnet always go to the
        // tunnel.
        var rules = new JsonArray
        {
            new JsonObject { ["inbound"] = new JsonArray { "probe-in" }, ["outbound"] = "tunnel" },
            new JsonObject { ["ip_cidr"] = new JsonArray { Plan.TunNet }, ["outbound"] = "tunnel" },
        };
        // A fresh array per use, since a JsonNode can only belong to one parent.
        JsonArray Procs() => new(Plan.GameProcesses.Select(t => (JsonNode)t).ToArray());

        if (c.Routing == "all")
        {
            // All-traffic routing rejects all IPv6, keeps fake-IP and private destinations direct,
            // and final sends the rest to the tunnel.
            rules.Add(new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray { FakeIpNet }, ["outbound"] = DirectMode });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectMode });
        }
        else
        {
            // Game-only routing rejects game IPv6, keeps fake-IP and private destinations direct,
            // tunnels remaining game traffic, and final sends everything else direct.
            rules.Add(new JsonObject { ["process_name"] = Procs(), ["ip_version"] = 6, ["action"] = "reject" });
            rules.Add(new JsonObject { ["ip_cidr"] = new JsonArray { FakeIpNet }, ["outbound"] = DirectMode });
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = DirectMode });
            rules.Add(new JsonObject { ["process_name"] = Procs(), ["outbound"] = "tunnel" });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = "warn", ["timestamp"] = true,
                ["output"] = Path.Combine(Paths.Run, "sing-box.log"),
            },
            ["dns"] = new JsonObject { ["servers"] = new JsonArray { new JsonObject { ["type"] = "local", ["tag"] = "local" } } },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = TunIf,
                    ["address"] = v4Prefixes, ["mtu"] = 9000, ["auto_route"] = true,
                    ["strict_route"] = false, ["stack"] = "gvisor",
                    ["dns_mode"] = "disabled",
                    ["route_exclude_address"] = new JsonArray { c.Host + "/32" },
                },
                new JsonObject
                {
                    ["type"] = "mixed", ["tag"] = "probe-in", ["listen"] = "127.0.0.1",
                    ["listen_port"] = _probePort,
                }
            },
            ["outbounds"] = new JsonArray
            {
                inbound,
                new JsonObject { ["type"] = DirectMode, ["tag"] = DirectMode },
            },
            ["route"] = new JsonObject
            {
                ["find_process"] = true, ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = "local", ["rules"] = rules,
                ["final"] = c.Routing == "all" ? "tunnel" : DirectMode,
            },
            ["experimental"] = new JsonObject
            {
                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = $"127.0.0.1:{_clash!.Value.Port}",
                    ["secret"] = _clash.Value.Pass,
                },
            },
        };
    }

    private void SingboxUp()
    {
        // Fresh ports and a 128-bit hex secret on each start, set before SingboxConfig reads them.
        _clash = (FreePort(), Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)));
        _probePort = FreePort();
        string cfgPath = Path.Combine(Paths.Run, "sing-box.json");
        JsonFile.Write(cfgPath, SingboxConfig(), true);
        Spawn("singbox", Paths.Binary("sing-box.exe"), new[] { "run", "-c", cfgPath, "-D", Paths.Run, "--disable-color" });
        var sw = Stopwatch.StartNew();
        // Polls /version for up to 15 s; on success it waits another 500 ms, and a dead process
        // ends the wait early.
        while (sw.Elapsed.TotalSeconds < 15)
        {
            if (!Alive("singbox")) break;
            try { ClashGet("/version"); Thread.Sleep(500); return; }
            catch (Exception) { Thread.Sleep(200); }
        }
        // Prefers sing-box's own log file, falling back to its stdout/stderr tail.
        string tail = Tail(Path.Combine(Paths.Run, "sing-box.log"));
        throw new InvalidOperationException("sing-box اجرا نشد: " + (string.IsNullOrEmpty(tail) ? ProcLog("singbox") : tail));
    }

    public JsonNode? ClashGet(string path, double timeout = 2)
    {
        // GET with the bearer secret and a per-call timeout; non-2xx throws and an empty body
        // parses as {}.
        if (_clash is not { } c) throw new InvalidOperationException("sing-box is not running");
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{c.Port}{path}");
        req.Headers.Add("Authorization", "Bearer " + c.Pass);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
        using var r = Direct.Send(req, cts.Token);
        r.EnsureSuccessStatusCode();
        using var sr = new StreamReader(r.Content.ReadAsStream(cts.Token));
        string body = sr.ReadToEnd();
        return JsonNode.Parse(string.IsNullOrEmpty(body) ? "{}" : body);
    }

    public JsonArray Connections()
    {
        // Any failure, including sing-box not running, yields an empty array.
        try { return (ClashGet("/connections") as JsonObject)?["connections"] as JsonArray ?? new JsonArray(); }
        catch (Exception) { return new JsonArray(); }
    }

    private void Teardown()
    {
        // Bumping the generation first tells the rotation thread to quit; NRPT rules and the host
        // route are left to callers.
        Interlocked.Increment(ref _rotateGen);
        Stop("singbox");
        Stop("speeder");
        Stop("amneziawg");
        _clash = null;
    }

    // ---------- connect lifecycle ----------

    private ConnectResult BringUp()
    {
        // Errors keyed by path ('awg+fec', 'awg') go back to the caller.
        var errors = new Dictionary<string, string>();
        bool transport = false;
        _awgPort = _cfg!.AwgPort;
        try
        {
            bool fec = Prefs.Fec && _cfg.HasFec;
            // With the relay up, the tunnel must answer through it within 8 s or FEC is dropped
            // and direct ports are tried.
            if (AwgUp(fec))
            {
                if (TunnelAlive())
                    transport = true;
                else
                {
                    errors["awg+fec"] = "no reply through UDPspeeder within 8s";
                    FecOff();
                }
            }
            else if (fec)
            {
                errors["awg+fec"] = "UDPspeeder did not start";
            }
            // Direct ports are probed only when the relay path did not work.
            if (!transport && !DirectAlive())
            {
                throw new InvalidOperationException(
                    $"no reply on UDP {_cfg.AwgPort} / {string.Join(" / ", _cfg.AltPorts)} (AmneziaWG blocked, the server is " +
                    "down, or this device's access is not on the server yet?)");
            }
            // sing-box and DNS rules come only after the tunnel answers.
            SingboxUp();
            Nrpt(true);
            // Fec records whether the relay path succeeded; Port is whichever AWG port answered.
            State = new Session
            {
                Up = true, Mode = "awg", Fec = transport, Since = Now(), ServerId = _cfg.Id,
                ServerIp = _cfg.Host, ServerName = _cfg.Name, Port = _awgPort,
                FecPort = _cfg.FecPort ?? 0, Routing = _cfg.Routing, ClientIp = _cfg.Address,
            };
            StartRotation();
            // The fourth value is true when an alternate port was used.
            return new ConnectResult(true, "awg", transport, _awgPort != _cfg.AwgPort, errors);
        }
        catch (Exception e)
        {
            errors["awg"] = e.Message;
            // Any failure stops all children; Connect removes the host route.
            Teardown();
        }
        return new ConnectResult(false, null, false, false, errors, "could not connect");
    }

    public ConnectResult Connect(TunnelConfig cfg)
    {
        lock (_lock)
        {
            // Down removes the previous host route while _cfg still holds the old config.
            if (State.Up) Down();
            _cfg = cfg;
            Uplink = FindUplink();
            // Without a physical uplink nothing is changed and the call fails.
            if (Uplink is null) return new ConnectResult(false, null, false, false, null, "اتصال اینترنت (کارت شبکه‌ی فیزیکی با gateway) پیدا نشد");
            WinNet.HostRouteAdd(cfg.Host, Uplink.Gateway, Uplink.IfIndex);
            // Saved before bringing up so StartupCleanup can remove the route after a crash.
            Prefs.LastHost = cfg.Host;
            Prefs.Save();
            _fails = 0;
            _healed = DateTime.MinValue;
            var result = BringUp();
            // On failure the route is removed and State forced down.
            if (!result.Ok) { WinNet.HostRouteDel(cfg.Host); State = Session.Down; }
            return result;
        }
    }

    public ConnectResult ConnectDirect()
    {
        lock (_lock)
        {
            if (State.Up) Down();
            _cfg = null;
            Uplink = FindUplink();
            if (Uplink is null) return new ConnectResult(false, null, false, false, null, "اتصال اینترنت (کارت شبکه‌ی فیزیکی با gateway) پیدا نشد");
            // A failed ETW start is only logged; direct mode still succeeds.
            if (!EtwNet.Start(_log))
                _log("دیدن ترافیک UDP بازی ممکن نشد؛ فقط مسابقه‌های TCP ثبت می‌شوند");
            State = new Session { Up = true, Mode = DirectMode, Since = Now(), ServerName = DirectName };
            return new ConnectResult(true, DirectMode, false, false);
        }
    }

    private void Down()
    {
        // Match recording stops before the network changes.
        Recorder?.StopMatch();
        // Mode is read before Teardown decides nothing else; Stop ignores names that are not
        // running, so direct mode tears down cleanly.
        bool wasDirect = State.Mode == DirectMode;
        string? host = _cfg?.Host;
        Teardown();
        if (wasDirect) EtwNet.Stop();
        else { Nrpt(false); }
        // _cfg is null in direct mode, so no route is deleted there.
        if (host is not null) WinNet.HostRouteDel(host);
        State = Session.Down;
        Geo = null;
    }

    public void Disconnect() { lock (_lock) Down(); }
    /// <summary>
    /// _closed is set before locking so loops see it even while Down waits.
    /// </summary>
    public void Shutdown() { _closed = true; lock (_lock) Down(); }

    public (bool Reconnected, bool Fec, bool Supported) SetFec(bool on)
    {
        lock (_lock)
        {
            // The preference is saved even when disconnected; outside an awg session the result is
            // (true, false, false), and (true, false, true) when enabling on a config without FEC.
            Prefs.Fec = on;
            Prefs.Save();
            var st = State;
            if (!st.Up || st.Mode != "awg") return (true, false, false);
            if (on && _cfg?.HasFec != true) return (true, false, true);
            try { if (on) FecOn(); else FecOff(); }
            catch (Exception e) { _log("FEC: " + e.Message); }
            bool ok = TunnelAlive();
            // If the tunnel is dead with FEC on, FEC is turned off and reachability checked again.
            if (!ok && on)
            {
                FecOff();
                ok = TunnelAlive();
            }
            // Fec reflects the actual endpoint, not the request, and any suspension is cleared.
            st.Fec = on && FecActive();
            st.FecSuspended = false;
            return (ok, st.Fec, true);
        }
    }

    public void SetMode(string mode)
    {
        Prefs.Mode = mode;
        Prefs.Save();
    }

    // ---------- health / watchdog ----------

    public static AwgInfo AwgInfo()
    {
        // An empty info when the interface cannot be queried, e.g. when not connected.
        try { return Awg.Show(AwgIf); }
        catch (Exception) { return TelroVia.Core.AwgInfo.Empty; }
    }

    private bool Healthy()
    {
        var s = State;
        if (!s.Up) return false;
        // Direct mode is always healthy; awg mode also needs amneziawg running and a handshake
        // younger than 180 s.
        if (s.Mode == DirectMode) return true;
        if (!Alive("singbox")) return false;
        if (s.Mode == "awg")
        {
            var age = AwgInfo().HandshakeAge;
            return Alive("amneziawg") && age is not null && age < 180;
        }
        return true;
    }

    private bool HandshakeFresh(double timeout)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < timeout)
        {
            var age = AwgInfo().HandshakeAge;
            // Succeeds when a handshake under 10 s old coincides with a ping reply; each failed
            // round sends one more 1 s ping, which paces the loop.
            if (age is < 10 && TunnelAlive(1)) return true;
            WinNet.IcmpPing(TunGw, ClientIp, 1.0);
        }
        return false;
    }

    private (bool Ok, List<string> Actions) Heal()
    {
        var s = State;
        var actions = new List<string>();
        // Only for a running awg session; the returned action list is for logging.
        if (!s.Up || s.Mode != "awg" || !Alive("amneziawg")) return (false, actions);
        // First a live relay is restarted and given 6 s.
        if (s.Fec && Alive("speeder"))
        {
            Stop("speeder");
            SpeederUp();
            actions.Add("speeder restarted");
            if (HandshakeFresh(6)) return (true, actions);
        }
        // Still failing with FEC: drop to the direct endpoint and mark FEC suspended so Watchdog
        // can resume it later.
        if (s.Fec)
        {
            FecOff();
            s.Fec = false;
            s.FecSuspended = true;
            actions.Add("FEC suspended (direct AmneziaWG)");
        }
        else
        {
            Awg.SetEndpoint(AwgIf, _cfg!, DirectEp);
            actions.Add("endpoint re-set");
        }
        // The final verdict gets 8 s.
        return (HandshakeFresh(8), actions);
    }

    private void ResumeFec()
    {
        var s = State;
        // One reachability check; on failure FEC goes back off, and since the suspension is
        // cleared either way it is not retried automatically.
        if (!s.Up || s.Mode != "awg" || !s.FecSuspended) return;
        FecOn();
        bool ok = TunnelAlive();
        if (!ok) FecOff();
        s.Fec = ok;
        s.FecSuspended = false;
        _log("مسابقه‌ای در جریان نیست؛ FEC دوباره " + (ok ? "روشن شد" : "روشن نشد"));
    }

    private ConnectResult Reconnect()
    {
        // The Connect host route stays in place across the restart.
        Teardown();
        var result = BringUp();
        if (!result.Ok) State = Session.Down;
        return result;
    }

    public void Watchdog()
    {
        // The cheap check runs outside the lock and also resets the failure count.
        if (_closed || !State.Up || State.Mode == DirectMode || Busy is not null)
        {
            _fails = 0;
            return;
        }
        lock (_lock)
        {
            var c = State;
            // Rechecked under the lock since another thread may have disconnected.
            if (!c.Up) return;
            bool awg = c.Mode == "awg";
            long? hs = awg ? AwgInfo().HandshakeAge : null;
            // The first 40 s after connecting are grace: no age-based heal, and an unhealthy
            // reading is not counted as a failure.
            bool graceAge = Now() - c.Since < 40;
            bool ok = Healthy();

            // a handshake aging towards the limit is renewed in place first,
            // at most once every 20 s
            if (awg && !graceAge && hs is { } age && age >= 150 && age < 180)
            {
                // E.g. handshake age 160 s and last heal 25 s ago: heal now and skip the rest of
                // this tick.
                if ((DateTime.UtcNow - _healed).TotalSeconds > 20)
                {
                    _healed = DateTime.UtcNow;
                    var (healthy, acts) = Heal();
                    _log($"تعویض کلید عقب افتاد (handshake {hs}s) ← ترمیم نرم: {(healthy ? "موفق" : "ناموفق")} [{string.Join(", ", acts)}]");
                    return;
                }
            }

            if (ok || graceAge)
            {
                if (ok)
                {
                    _fails = 0;
                    // a suspended FEC is only resumed while no match is being recorded
                    if (c.FecSuspended && (Recorder?.Live ?? LiveInfo.Idle) is { Active: false }
                        && (DateTime.UtcNow - _healed).TotalSeconds > 60)
                    {
                        // Resume also waits 60 s after the last age-triggered heal.
                        ResumeFec();
                    }
                }
                return;
            }
            _fails++;
            // Only the first failure tries a soft Heal, and only with both processes running;
            // later failures go straight to Reconnect.
            if (awg && _fails == 1 && Alive("amneziawg") && Alive("singbox"))
            {
                bool healed = Heal().Ok;
                _log($"تونل سالم نیست (handshake {(hs?.ToString() ?? "None")}) ← ترمیم نرم: " + (healed ? "موفق" : "ناموفق"));
                if (healed) { _fails = 0; return; }
            }
            _log($"تونل سالم نیست (مسیر {c.Mode}، تلاش {_fails}) ← اتصال دوباره");
            // A failed Reconnect leaves State down, so later ticks return early until a new
            // connect.
            if (Reconnect().Ok)
            {
                _fails = 0;
                _log("دوباره وصل شد");
            }
        }
    }

    // ---------- port rotation ----------

    private void StartRotation()
    {
        int gen = Interlocked.Increment(ref _rotateGen);
        // Background thread, so it never keeps the process alive.
        new Thread(() => RotationLoop(gen)) { IsBackground = true, Name = "port-rotation" }.Start();
    }

    private void RotationLoop(int gen)
    {
        var rng = new Random();
        // Last applied listen port, passed to NextPort; 0 means the OS-chosen port.
        int baseline = 0;
        bool reported = false;
        while (!_closed && gen == Volatile.Read(ref _rotateGen))
        {
            Thread.Sleep(PortRotation.NextDelayMs(rng));
            // Generation and shutdown are rechecked after each sleep, before acting.
            if (_closed || gen != Volatile.Read(ref _rotateGen)) return;

            var s = State;
            if (!PortRotation.ShouldRotate(s.Up, s.Mode, s.Fec, Busy is not null)) continue;
            // Never waits for _lock: a lifecycle call in progress just skips this round.
            if (!Monitor.TryEnter(_lock)) continue;
            try
            {
                s = State;
                if (gen != Volatile.Read(ref _rotateGen) || !PortRotation.ShouldRotate(s.Up, s.Mode, s.Fec, Busy is not null)
                    || !Alive("amneziawg"))
                    continue;
                bool applied = false;
                // Up to three candidate ports; a failing SetListenPort just tries another.
                for (int attempt = 0; attempt < 3 && !applied; attempt++)
                {
                    int port = PortRotation.NextPort(rng, baseline);
                    try
                    {
                        Awg.SetListenPort(AwgIf, port);
                        baseline = port;
                        applied = true;
                        // Logged once per thread, on the first successful change.
                        if (!reported)
                        {
                            _log("چرخش پورت مبدأ فعال است (هر ۱۲ تا ۱۷ ثانیه یک پورت تازه، ضد افت بسته‌ی بعد از ۲۰ ثانیه)");
                            reported = true;
                        }
                    }
                    catch (Exception) { }
                }
                // All three failed: port 0 hands the choice back to the OS.
                if (!applied)
                {
                    try { Awg.SetListenPort(AwgIf, 0); baseline = 0; }
                    catch (Exception e) { _log("چرخش پورت مبدأ ناموفق بود: " + e.Message); }
                }
            }
            finally { Monitor.Exit(_lock); }
        }
    }

    // ---------- diagnostics ----------

    public static string FormatErrors(Dictionary<string, string>? errors) =>
        errors is null ? "" : "{" + string.Join(", ", errors.Select(kv => $"\"{kv.Key}\": \"{kv.Value}\"")) + "}";

    public Geo? FetchGeo()
    {
        bool direct = State.Mode == DirectMode;
        // Tunnel mode needs the probe port set by SingboxUp.
        if (!State.Up || (!direct && _probePort == 0)) return null;
        var handler = direct ? new SocketsHttpHandler { UseProxy = false } : new SocketsHttpHandler();
        // In tunnel mode requests go through the probe proxy, so the reply describes the tunnel's
        // exit address.
        if (!direct) { handler.Proxy = new WebProxy($"http://127.0.0.1:{_probePort}"); handler.UseProxy = true; }
        using var c = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        foreach (string url in new[] { "http://ip-api.com/json/?fields=status,country,countryCode,city,query,isp", "https://ipinfo.io/json" })
        {
            try
            {
                var j = JsonNode.Parse(c.GetStringAsync(url).GetAwaiter().GetResult());
                // The first service names fields countryCode and query, the second country and ip;
                // the first reply with a country code wins.
                string? code = JsonFile.Str(j, "countryCode") ?? JsonFile.Str(j, "country");
                if (string.IsNullOrEmpty(code)) continue;
                Geo = new Geo(code,
                              JsonFile.Str(j, "country") ?? code,
                              JsonFile.Str(j, "city") ?? "",
                              JsonFile.Str(j, "query") ?? JsonFile.Str(j, "ip") ?? "");
                return Geo;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary>
    /// Direct mode leaves _clash null, so this is null there.
    /// </summary>
    public int? SpeedProxyPort => State.Up && _probePort != 0 && _clash is not null ? _probePort : null;

    private static List<(string Ip, int Port)> RecentMatchServers(int max = 4)
    {
        var servers = new List<(string Ip, int Port)>();
        // Collects distinct ip:port pairs from peers of the first 20 listed matches, stopping once
        // max is reached.
        foreach (var item in Matches.List().Take(20))
        {
            var md = Matches.Load(item.Name)?.Item1;
            foreach (string p in md?.Peers ?? new List<string>())
            {
                string ip = p.Split('/')[0];
                int i = ip.LastIndexOf(':');
                if (i > 0 && int.TryParse(ip[(i + 1)..], out int port))
                {
                    var t = (ip[..i], port);
                    if (!servers.Contains(t)) servers.Add(t);
                }
            }
            if (servers.Count >= max) break;
        }
        return servers.Take(max).ToList();
    }

    /// <summary>Ping to a recently recorded match server, (avg ms, host); null when
    /// none of them answers.</summary>
    private static (double AvgMs, string Host)? GamePing(string? src)
    {
        foreach (var (ip, port) in RecentMatchServers())
        {
            // Five TCP probes 0.2 s apart, with an ICMP fallback for IPv4; the first server with
            // an average wins.
            var st = WinNet.ProbeStats(() => WinNet.TcpPing(ip, port, src, 1.0), 5, 0.2);
            if (st.Avg is null && !ip.Contains(':')) st = WinNet.PingStats(ip, 5, src, 0.2);
            if (st.Avg is { } avg) return (avg, ip);
        }
        return null;
    }

    public PingResult PingTestDirect()
    {
        // Prefers a recorded match server, else DirectPingFallback, from the uplink's source
        // address when known.
        var up = Uplink ?? FindUplink();
        if (GamePing(up?.Src) is { } game)
            return new PingResult(game.AvgMs, false, Now(), null, null, game.Host);
        return new PingResult(WinNet.PingStats(DirectPingFallback, 5, up?.Src, 0.2).Avg, false, Now(), null, null, DirectPingFallback);
    }

    public PingResult PingTest(string serverIp)
    {
        var st = State;
        if (st.Up && st.Mode == "awg")
        {
            // Pings from the tunnel address so they travel through the tunnel; without a match
            // server the tunnel gateway is measured.
            if (GamePing(ClientIp) is { } g)
                return new PingResult(g.AvgMs, true, Now(), null, null, g.Host);
            return new PingResult(WinNet.PingStats(TunGw, 5, ClientIp, 0.2).Avg, true, Now());
        }
        // Not in a tunnel: serverIp is pinged over the uplink, or a fallback one.
        var up = Uplink ?? WinNet.FallbackUplink();
        return new PingResult(WinNet.PingStats(serverIp, 5, up?.Src, 0.2).Avg, false, Now());
    }

    /// <summary>Game processes running, and their TCP connections that bypass the tunnel.</summary>
    private (int Running, int Connected) GameStatus()
    {
        var pids = WinNet.PidsByName(new[] { GameExe }).Select(p => p.Item1).ToHashSet();
        int connected = 0;
        // Counted only in tunnel mode; in direct mode Connected stays 0.
        if (pids.Count > 0 && State.Up && State.Mode != DirectMode)
        {
            foreach (var (pid, laddr, raddr, _) in WinNet.TcpConnections())
            {
                // A connection counts as bypass unless it is bound to the TUN subnet or tunnel
                // address, or goes to a private, loopback or fake-IP address.
                if (!pids.Contains(pid) || laddr.StartsWith("172.19.0.") || laddr == State.ClientIp
                    || WinNet.IsPrivateOrLoopback(raddr) || WinNet.InNet(raddr, FakeIpNet)) continue;
                connected++;
            }
        }
        return (pids.Count, connected);
    }

    public Status Status()
    {
        var (at, cached) = _statusCache;
        // Results are reused for 0.9 s so frequent polling does not re-query AWG and the TCP
        // table.
        if ((DateTime.UtcNow - at).TotalSeconds < 0.9) return cached;
        var c = State;
        // Session fields are blanked when down, except FecPort and FecSuspended, which are copied
        // as they are.
        var st = new Status
        {
            Up = c.Up, Busy = Busy, Mode = c.Up ? c.Mode : null, Since = c.Up ? c.Since : null,
            ServerId = c.Up ? c.ServerId : null, ServerIp = c.Up ? c.ServerIp : null,
            ServerName = c.Up ? c.ServerName : null, Port = c.Up ? c.Port : 0, FecPort = c.FecPort,
            Routing = c.Up ? c.Routing : null, FecSuspended = c.FecSuspended, Geo = Geo,
        };
        if (c.Up)
        {
            if (c.Mode == DirectMode)
            {
                st = st with { Healthy = true };
            }
            else if (c.Mode == "awg")
            {
                // FEC is reported only when the flag, the endpoint and the relay process agree;
                // health uses the same 180 s limit as Healthy.
                var info = AwgInfo();
                st = st with
                {
                    HandshakeAge = info.HandshakeAge, Rx = info.Rx, Tx = info.Tx,
                    Fec = c.Fec && info.Endpoint.Contains(SpeederLocal) && Alive("speeder"),
                    Healthy = Alive("amneziawg") && Alive("singbox") && info.HandshakeAge is < 180,
                };
            }
        }
        // Game process counts are filled in even when down.
        var (game, bypass) = GameStatus();
        st = st with { Game = game, Bypass = bypass };
        _statusCache = (DateTime.UtcNow, st);
        return st;
    }
}
