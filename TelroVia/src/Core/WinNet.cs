/*
 * The Windows network and process layer: admin check, the physical uplink, ICMP/TCP pings bound to
 * a source address, per-connection TCP RTT, the TCP table, XInput battery, a kill-on-close job,
 * host routes and hidden child processes. Native calls exist only on Windows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace TelroVia.Core;

public static class WinNet
{
    public sealed record RunResult(int Code, string Out, string Err);

    public static bool IsAdmin() => Environment.IsPrivilegedProcess;

    // ---------- uplink ----------

    [StructLayout(LayoutKind.Sequential)]
    struct IpForwardRow
    {
        public uint Dest, Mask, Policy, NextHop, IfIndex, Type, Proto, Age, NextHopAs, Metric1, Metric2, Metric3, Metric4, Metric5;
    }

    [DllImport("iphlpapi.dll")]
    static extern int GetIpForwardTable(nint table, ref int size, bool order);

    static bool IsTunnel(NetworkInterface n) =>
        n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
        || n.Name.Equals(Engine.AwgIf, StringComparison.OrdinalIgnoreCase) || n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the up, non-tunnel interface whose IPv4 index equals ifIndex and uses its first IPv4
    /// unicast address as the source address; gives null when no interface has that index.
    /// </summary>
    static Uplink? UplinkOf(int ifIndex, string gateway)
    {
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up || IsTunnel(n)) continue;
            var ip = n.GetIPProperties();
            // GetIPv4Properties can be null for interfaces without IPv4; the ?. then yields null,
            // which never equals ifIndex, so such interfaces are skipped.
            if (ip.GetIPv4Properties()?.Index != ifIndex) continue;
            var src = ip.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            // Interface indexes are unique, so a matching interface without an IPv4 address ends
            // the search with null rather than trying the others.
            if (src == null) return null;
            return new Uplink(gateway, ifIndex, src.Address.ToString(), n.Name, false,
                n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);
        }
        return null;
    }

    /// <summary>The lowest-metric IPv4 default route of a physical interface.</summary>
    public static Uplink? FindUplink()
    {
        // The first call passes no buffer and size 0 only to learn the required byte count in
        // size; its return value is ignored.
        int size = 0;
        GetIpForwardTable(0, ref size, true);
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            // If the second call fails (for example because the table grew between the two calls),
            // it falls back to enumerating interfaces instead.
            if (GetIpForwardTable(buf, ref size, true) != 0) return FallbackUplink();
            // The buffer holds a 4-byte row count followed by the rows back to back, so row i
            // starts at buf + 4 + i * rowSize.
            int n = Marshal.ReadInt32(buf), rowSize = Marshal.SizeOf<IpForwardRow>();
            var routes = Enumerable.Range(0, n).Select(i => Marshal.PtrToStructure<IpForwardRow>(buf + 4 + i * rowSize))
                .Where(r => r.Dest == 0 && r.Mask == 0 && r.NextHop != 0).OrderBy(r => r.Metric1);
            // The first default route whose interface qualifies wins. Example: a tunnel default
            // route with metric 5 and a Wi-Fi route with metric 35. IsTunnel rejects the tunnel,
            // so the Wi-Fi uplink is returned.
            foreach (var r in routes)
                if (UplinkOf((int)r.IfIndex, new IPAddress(r.NextHop).ToString()) is { } u) return u;
            // Reached when no default route leads to an up physical interface with IPv4; this path
            // gives null without trying FallbackUplink.
            return null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Without the route table: the first physical interface that is up and has an IPv4 gateway.</summary>
    public static Uplink? FallbackUplink()
    {
        foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.OperationalStatus != OperationalStatus.Up || IsTunnel(n)) continue;
            var ip = n.GetIPProperties();
            var gw = ip.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            // Goes through UplinkOf with the interface's own IPv4 index, so the result gets the
            // same source-address and type checks as the route-table path.
            if (gw != null && ip.GetIPv4Properties() is { } p && UplinkOf(p.Index, gw.Address.ToString()) is { } u) return u;
        }
        return null;
    }

    // ---------- pings ----------

    /// <summary>Statistics of probe results in ms (null = no answer); Loss in percent.</summary>
    public static PingStats PingStats(IEnumerable<double?> samples)
    {
        // Materialised once, because the sequence is counted and filtered more than once below.
        var all = samples.ToList();
        var ok = all.Where(s => s.HasValue).Select(s => s!.Value).ToList();
        // Loss is the share of null samples, rounded to 0.1. Example: [10, null, 20, 30] gives
        // loss 25, average 20, min 10, max 30 and count 4. An empty list counts as 100% loss.
        double loss = all.Count == 0 ? 100 : Math.Round(100.0 * (all.Count - ok.Count) / all.Count, 1);
        // With no answers at all, loss is forced to 100 and average, min and max stay null.
        return ok.Count == 0
            ? new PingStats(null, null, null, 100, all.Count)
            : new PingStats(Math.Round(ok.Average(), 1), ok.Min(), ok.Max(), loss, all.Count);
    }

    /// <summary>count probes, interval seconds apart.</summary>
    public static PingStats ProbeStats(Func<double?> probe, int count, double interval)
    {
        var samples = new List<double?>();
        // Sleeps only between probes, so 5 probes at 1 s take about 4 s plus probe time. The
        // calling thread is blocked throughout. A count of 0 yields 100% loss with count 0.
        for (int i = 0; i < count; i++)
        {
            if (i > 0) Thread.Sleep(TimeSpan.FromSeconds(interval));
            samples.Add(probe());
        }
        return PingStats(samples);
    }

    public static PingStats PingStats(string host, int count, string? src, double interval) =>
        ProbeStats(() => IcmpPing(host, src), count, interval);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern nint IcmpCreateFile();

    [DllImport("iphlpapi.dll")]
    static extern bool IcmpCloseHandle(nint h);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    static extern int IcmpSendEcho2Ex(nint h, nint evt, nint apc, nint ctx, uint src, uint dst,
        byte[] data, ushort size, nint options, nint reply, int replySize, int timeoutMs);

    static uint Addr(string ip) => BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes());

    /// <summary>ICMP echo round trip in ms from the given source address; null when there is no answer.</summary>
    public static double? IcmpPing(string host, string? src, double timeout = 1.0)
    {
        // Seconds are converted to milliseconds with truncation, so 1.0 becomes 1000.
        int ms = (int)(timeout * 1000);
        // The managed Ping is used when there is no source address or the host is not an IPv4
        // literal (a hostname or IPv6). It resolves names but cannot bind a source address.
        if (src == null || !IPAddress.TryParse(host, out var dst) || dst.AddressFamily != AddressFamily.InterNetwork)
        {
            try
            {
                using var p = new Ping();
                var r = p.Send(host, ms);
                return r.Status == IPStatus.Success ? r.RoundtripTime : null;
            }
            catch (PingException) { return null; }
        }
        // IcmpCreateFile reports failure as INVALID_HANDLE_VALUE, i.e. -1.
        var h = IcmpCreateFile();
        if (h == -1) return null;
        // 256 bytes leaves room for the reply structure plus the 32-byte echoed payload.
        var reply = Marshal.AllocHGlobal(256);
        try
        {
            var data = new byte[32];
            // With the event, APC routine and context all zero, the call is synchronous and
            // returns the number of replies. 0 means a timeout or error. A null options pointer
            // keeps the default TTL and flags.
            if (IcmpSendEcho2Ex(h, 0, 0, 0, Addr(src), Addr(host), data, (ushort)data.Length, 0, reply, 256, ms) == 0) return null;
            // ICMP_ECHO_REPLY: Address, Status, RoundTripTime
            return Marshal.ReadInt32(reply, 4) == 0 ? (uint)Marshal.ReadInt32(reply, 8) : null;
        }
        finally { Marshal.FreeHGlobal(reply); IcmpCloseHandle(h); }
    }

    /// <summary>TCP connect time in ms (a refused connection answers too); null on timeout or failure.</summary>
    public static double? TcpPing(string host, int port, string? src, double timeout)
    {
        // Only IP literals are accepted; a hostname gives null without any DNS lookup.
        if (!IPAddress.TryParse(host, out var dst)) return null;
        // The socket family follows the target. Binding an IPv4 source to an IPv6 socket throws a
        // SocketException, which the last catch turns into null.
        using var s = new Socket(dst.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        var sw = Stopwatch.StartNew();
        try
        {
            // Port 0 lets the OS choose an ephemeral port while forcing the connection out through
            // the given source address.
            if (src != null) s.Bind(new IPEndPoint(IPAddress.Parse(src), 0));
            var t = s.ConnectAsync(dst, port);
            // On timeout the pending connect is abandoned; disposing the socket at the end of the
            // using ends it.
            if (!t.Wait(TimeSpan.FromSeconds(timeout))) return null;
            return Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        }
        catch (AggregateException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
        {
            return Math.Round(sw.Elapsed.TotalMilliseconds, 1);
        }
        catch (Exception e) when (e is SocketException or AggregateException) { return null; }
    }

    // ---------- TCP table ----------

    [StructLayout(LayoutKind.Sequential)]
    struct TcpRow { public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort; }

    /// <summary>
    /// Matches the owner-PID row layout: the five connection fields followed by the owning process
    /// id, 24 bytes per row.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TcpRowPid { public TcpRow Row; public uint Pid; }

    [DllImport("iphlpapi.dll")]
    static extern int GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, int reserved);

    [DllImport("iphlpapi.dll")]
    static extern int SetPerTcpConnectionEStats(ref TcpRow row, int type, byte[] rw, int rwVersion, int rwSize, int offset);

    [DllImport("iphlpapi.dll")]
    static extern int GetPerTcpConnectionEStats(ref TcpRow row, int type, nint rw, int rwVersion, int rwSize,
        nint ros, int rosVersion, int rosSize, uint[] rod, int rodVersion, int rodSize);

    /// <summary>
    /// Same size-then-fill pattern as the route table. A failed fill gives an empty list, and rows
    /// are copied out with ToList before the buffer is freed.
    /// </summary>
    static List<TcpRowPid> TcpTable()
    {
        int size = 0;
        GetExtendedTcpTable(0, ref size, false, 2, 5, 0); // AF_INET, TCP_TABLE_OWNER_PID_ALL
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(buf, ref size, false, 2, 5, 0) != 0) return [];
            int n = Marshal.ReadInt32(buf), rowSize = Marshal.SizeOf<TcpRowPid>();
            return Enumerable.Range(0, n).Select(i => Marshal.PtrToStructure<TcpRowPid>(buf + 4 + i * rowSize)).ToList();
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>
    /// The port sits in the low 16 bits in network order. Example: 443 (0x01BB) is stored as
    /// 0xBB01. Swapping the short gives 0x01BB, and the ushort cast keeps ports above 32767
    /// positive.
    /// </summary>
    static int Port(uint p) => (ushort)IPAddress.NetworkToHostOrder((short)p);

    /// <summary>IPv4 TCP connections: owner pid, local address, remote address, remote port.</summary>
    public static List<(int Pid, string Local, string Remote, int Port)> TcpConnections() =>
        TcpTable().Where(r => r.Row.RemoteAddr != 0)
            .Select(r => ((int)r.Pid, new IPAddress(r.Row.LocalAddr).ToString(), new IPAddress(r.Row.RemoteAddr).ToString(), Port(r.Row.RemotePort)))
            .ToList();

    /// <summary>Smoothed RTT in ms of an established connection to target from src (extended TCP statistics); null if none.</summary>
    public static double? TcpRtt(string target, string? src)
    {
        // The table is IPv4 only, so other targets cannot match.
        if (!IPAddress.TryParse(target, out var t) || t.AddressFamily != AddressFamily.InterNetwork) return null;
        // An absent or unparsable src gives 0, which disables the local-address filter below.
        uint dst = Addr(target), from = src != null && IPAddress.TryParse(src, out var s) ? Addr(s.ToString()) : 0;
        foreach (var r in TcpTable())
        {
            if (r.Row.State != 5 || r.Row.RemoteAddr != dst || (from != 0 && r.Row.LocalAddr != from)) continue; // 5 = ESTABLISHED
            // A copy is needed because foreach variables are read-only and cannot be passed by
            // ref.
            var row = r.Row;
            // The single byte 1 turns collection on. The result is ignored: if collection cannot
            // be enabled, the read below fails or returns zero and the connection is skipped.
            SetPerTcpConnectionEStats(ref row, 8, [1], 0, 1, 0); // TcpConnectionEstatsFineRtt, EnableCollection
            var rod = new uint[4];                               // RttVar, MaxRtt, MinRtt, SumRtt (smoothed), in µs
            // Only the 16-byte read-only dynamic block is requested (four uints); the other blocks
            // get null pointers and size 0. A zero in the fourth value means no samples yet, so
            // the first call on a fresh connection can give null.
            if (GetPerTcpConnectionEStats(ref row, 8, 0, 0, 0, 0, 0, 0, rod, 0, 16) == 0 && rod[3] > 0)
                return Math.Round(rod[3] / 1000.0, 1);
        }
        return null;
    }

    // ---------- gamepads ----------

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetState(int index, byte[] state);

    [DllImport("xinput1_4.dll")]
    static extern int XInputGetBatteryInformation(int index, byte devType, byte[] info);

    /// <summary>Connected XInput pads with their battery level (0 empty … 3 full).</summary>
    public static List<Pad> GamepadBattery()
    {
        var pads = new List<Pad>();
        try
        {
            // XInput has four user slots, 0 to 3.
            for (int i = 0; i < 4; i++)
            {
                // The 16-byte buffer fits XINPUT_STATE. A nonzero result means no pad is connected
                // in this slot.
                if (XInputGetState(i, new byte[16]) != 0) continue;
                var info = new byte[2]; // BatteryType, BatteryLevel
                // Device type 0 asks about the gamepad itself. A battery type of 0 means
                // disconnected, so that slot is skipped.
                if (XInputGetBatteryInformation(i, 0, info) != 0 || info[0] == 0) continue;
                // Passes whether the type byte is 1, which XInput uses for wired pads, and the
                // level byte, which runs 0 to 3.
                pads.Add(new Pad(i, info[0] == 1, info[1]));
            }
        }
        catch (DllNotFoundException) { }
        return pads;
    }

    // ---------- processes ----------

    /// <summary>A job object whose processes end when the app's handle closes (also on a crash).</summary>
    public sealed class KillOnCloseJob
    {
        [DllImport("kernel32.dll")] static extern nint CreateJobObject(nint attr, string? name);
        [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(nint job, int cls, nint info, int size);
        [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(nint job, nint process);

        /// <summary>
        /// The job handle is created on the first Add and never closed by this class. The OS closes
        /// it when the app process ends, which then kills every assigned process.
        /// </summary>
        nint _h;

        public void Add(Process p)
        {
            // The lock ensures concurrent first calls create only one job. The assignment below
            // runs outside it, once _h is set.
            lock (this)
            {
                if (_h == 0)
                {
                    _h = CreateJobObject(0, null);
                    // JOBOBJECT_EXTENDED_LIMIT_INFORMATION; LimitFlags sits after two LARGE_INTEGERs
                    int size = IntPtr.Size == 8 ? 144 : 112;
                    var info = Marshal.AllocHGlobal(size);
                    // The buffer is zero-filled so every limit other than the flag written below
                    // stays off.
                    Marshal.Copy(new byte[size], 0, info, size);
                    Marshal.WriteInt32(info, 16, 0x2000); // JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
                    // Information class 9 is the extended limit information. The result is
                    // ignored.
                    SetInformationJobObject(_h, 9, info, size);
                    Marshal.FreeHGlobal(info);
                }
            }
            // No breakaway flag is set, so children that p starts later also end up in the job.
            AssignProcessToJobObject(_h, p.Handle);
        }
    }

    /// <summary>Kills every process whose executable is one of the given paths.</summary>
    public static void KillByExePath(IEnumerable<string> paths)
    {
        // Full paths are compared case-insensitively, as Windows paths are.
        var set = paths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ProcessName is the executable name without extension. Matching it first avoids reading
        // MainModule, which opens the process, for unrelated processes.
        var names = set.Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcesses())
        {
            using (p)
                try
                {
                    // Both the name and the full path must match, so a same-named executable in
                    // another folder survives.
                    if (names.Contains(p.ProcessName) && p.MainModule?.FileName is { } f && set.Contains(f))
                    { p.Kill(true); p.WaitForExit(3000); }
                }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
    }

    public static List<(int Pid, string Name)> PidsByName(IEnumerable<string> exeNames) =>
        exeNames.SelectMany(n => Process.GetProcessesByName(Path.GetFileNameWithoutExtension(n))
            .Select(p => { using (p) return (p.Id, n); })).ToList();

    /// <summary>Runs a program without a window and waits up to timeout seconds (killed after).</summary>
    public static RunResult RunHiddenRaw(string exe, string args, double timeout = 30)
    {
        // Shell execute must be off for redirection; both streams are decoded as UTF-8.
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        using var p = Process.Start(psi)!;
        // Both pipes are drained asynchronously before waiting, so a child that fills one pipe
        // buffer cannot stall while this side waits for it to exit.
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        // On timeout the whole tree is killed and any output read so far is discarded.
        if (!p.WaitForExit(TimeSpan.FromSeconds(timeout)))
        {
            try { p.Kill(true); } catch (InvalidOperationException) { }
            return new RunResult(-1, "", "timeout");
        }
        // Result blocks until each stream reaches end of file, so the full output is returned.
        return new RunResult(p.ExitCode, o.Result, e.Result);
    }

    public static (string Out, string Err) PowerShell(string script, double timeout = 30)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which avoids quoting the script. The
        // prefix makes PowerShell write UTF-8, matching the decoding in RunHiddenRaw. The exit
        // code is dropped.
        var enc = Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + script));
        var r = RunHiddenRaw(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + enc, timeout);
        return (r.Out, r.Err);
    }

    // ---------- routes ----------

    static string Route => Path.Combine(Environment.SystemDirectory, "route.exe");

    /// <summary>A /32 route to host through the uplink, so the tunnel's own traffic bypasses it.</summary>
    public static void HostRouteAdd(string host, string gateway, int ifIndex)
    {
        // The existing /32 route is deleted first, because route add refuses a route that already
        // exists. Both results are ignored.
        HostRouteDel(host);
        RunHiddenRaw(Route, $"add {host} mask 255.255.255.255 {gateway} if {ifIndex}", 10);
    }

    /// <summary>
    /// Deleting a route that does not exist just fails, and the result is ignored.
    /// </summary>
    public static void HostRouteDel(string host) => RunHiddenRaw(Route, $"delete {host} mask 255.255.255.255", 10);

    // ---------- addresses ----------

    /// <summary>RFC 1918, loopback, link-local and CGNAT IPv4; loopback, link-local and unique-local IPv6.</summary>
    public static bool IsPrivateOrLoopback(string ip)
    {
        // Unparsable text counts as public.
        if (!IPAddress.TryParse(ip, out var a)) return false;
        if (IPAddress.IsLoopback(a)) return true;
        if (a.AddressFamily == AddressFamily.InterNetworkV6)
            return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6UniqueLocal;
        return InNet(ip, "10.0.0.0/8") || InNet(ip, "172.16.0.0/12") || InNet(ip, "192.168.0.0/16")
            || InNet(ip, "169.254.0.0/16") || InNet(ip, "100.64.0.0/10");
    }

    /// <summary>Whether an IPv4 address lies in a network given as a.b.c.d/prefix.</summary>
    public static bool InNet(string address, string network)
    {
        var parts = network.Split('/');
        // Without a '/' the prefix defaults to 32, an exact match. A non-IPv4 address or
        // unparsable parts give false.
        if (!IPAddress.TryParse(address, out var a) || a.AddressFamily != AddressFamily.InterNetwork
            || !IPAddress.TryParse(parts[0], out var n) || !int.TryParse(parts.ElementAtOrDefault(1) ?? "32", out int prefix)) return false;
        // Prefix 0 is special-cased because C# masks a uint shift count to 5 bits: << 32 would
        // shift by 0 and keep all ones. Example: /12 gives 0xFFFFFFFF << 20 = 0xFFF00000.
        uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
        uint Be(IPAddress x) => (uint)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(x.GetAddressBytes()));
        return (Be(a) & mask) == (Be(n) & mask);
    }
}
