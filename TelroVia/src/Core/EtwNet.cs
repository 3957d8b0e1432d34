/*
 * Starts a real-time kernel event-tracing session with the Kernel-Network provider enabled, opens
 * it for reading, and runs the blocking ProcessTrace on a background thread, which calls OnEvent
 * for each record. OnEvent keeps only the TCP and UDP send and receive events whose PID is in the
 * array set through GamePids. It adds each event's byte count to FlowMap under the remote address,
 * protocol and port. FlowMap is always touched under its own lock, because Flows reads it from
 * other threads; Start and Stop share Lock. Flows returns nothing until Start has run.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace TelroVia.Core
{
    /// <summary>
    /// اندازه‌گیری مصرف شبکهٔ فرآیندهای بازی با ETW (Kernel-Network).
    /// حجم بایت‌های هر جریان (IP، پروتکل، پورت) برای PID‌های بازی جمع زده می‌شود.
    /// </summary>
    public static class EtwNet
    {
        private static readonly Guid KernelNetwork =
            new("7dd42a49-5329-4832-8dfd-43d979153a88");
        /// <summary>
        /// Sessions are stopped by this name, not by handle, so a leftover session with the same
        /// name is also ended when Start calls Stop.
        /// </summary>
        private const string SessionName = "TelroVia-Net";
        private const int PropsSize = 120;    // EVENT_TRACE_PROPERTIES
        private const int LogfileSize = 448;  // EVENT_TRACE_LOGFILE (x64)

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint StartTraceW(out ulong handle, string name, nint properties);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint ControlTraceW(ulong handle, string name, nint properties, uint code);

        [DllImport("advapi32.dll")]
        private static extern uint EnableTraceEx2(ulong handle, in Guid provider, uint control,
            byte level, ulong matchAny, ulong matchAll, uint timeout, nint parameters);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void EventRecordCallback(nint record);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern ulong OpenTraceW(nint logfile);

        [DllImport("advapi32.dll")]
        private static extern uint ProcessTrace(ulong[] handles, uint count, nint start, nint end);

        [DllImport("advapi32.dll")]
        private static extern uint CloseTrace(ulong handle);

        /// <summary>
        /// GamePids replaces this array as a whole, and OnEvent reads it without a lock, so each
        /// event sees one complete snapshot.
        /// </summary>
        private static volatile int[] _pids = Array.Empty<int>();
        private static ulong _session, _trace;
        private static nint _loggerName;
        private static Thread? _thread;
        private static readonly object Lock = new();
        /// <summary>
        /// Held in a static field so the delegate whose function pointer is handed to native code
        /// is never collected while ETW can still call it.
        /// </summary>
        private static readonly EventRecordCallback Callback = new(OnEvent);

        // کلید جریان → حجم کل بایت‌ها و زمان آخرین رخداد.
        private static readonly Dictionary<(string ip, string proto, int port), (long bytes, double last)> FlowMap = new();

        public static bool Running { get; private set; }

        public static IEnumerable<int> GamePids { set => _pids = value.ToArray(); }

        /// بازهٔ پورت‌های رسمی بازی.
        private static bool InMatchRange(int port) => port >= Engine.MatchPortMin && port <= Engine.MatchPortMax;

        /// <summary>
        /// Returns true if a session is already running or was just started. It returns false on a
        /// 32-bit process or on any failed ETW call, after logging the code and tearing down
        /// whatever was opened.
        /// </summary>
        public static bool Start(Action<string> log)
        {
            lock (Lock)
            {
                if (Running) return true;
                if (nint.Size != 8) return false; // آفست‌های ساختارها فقط برای x64 است
                // Clears any leftover session, trace handle and thread before the new start; the
                // same thread can enter Lock again inside Stop.
                Stop();
                var props = Props();
                try
                {
                    uint s = StartTraceW(out _session, SessionName, props);
                    if (s != 0) { log($"ETW: StartTrace خطای {s}"); return false; }
                    // Control 1 enables the provider, level 5 asks for verbose events, and zero
                    // keywords apply no keyword filter. If this fails, the session that was just
                    // started is stopped by name.
                    s = EnableTraceEx2(_session, KernelNetwork, 1, 5, 0, 0, 0, nint.Zero);
                    if (s != 0) { log($"ETW: EnableTrace خطای {s}"); StopSession(); return false; }
                }
                finally { Marshal.FreeHGlobal(props); }

                var logfile = Marshal.AllocHGlobal(LogfileSize);
                try
                {
                    Zero(logfile, LogfileSize);
                    // The logger name stays allocated after OpenTraceW returns and is freed only
                    // in Stop.
                    _loggerName = Marshal.StringToHGlobalUni(SessionName);
                    Marshal.WriteIntPtr(logfile, 8, _loggerName);              // LoggerName
                    // PROCESS_TRACE_MODE_REAL_TIME | _EVENT_RECORD
                    Marshal.WriteInt32(logfile, 28, 0x10000000 | 0x00000100);
                    Marshal.WriteIntPtr(logfile, 424, Marshal.GetFunctionPointerForDelegate(Callback));
                    _trace = OpenTraceW(logfile);
                }
                finally { Marshal.FreeHGlobal(logfile); }
                // ulong.MaxValue is the invalid handle OpenTraceW returns on failure, so the
                // session is stopped and the SetLastError code is logged.
                if (_trace == ulong.MaxValue)
                {
                    log($"ETW: OpenTrace خطای {Marshal.GetLastWin32Error()}");
                    StopSession();
                    return false;
                }

                // The lambda captures a local copy, so Stop resetting _trace to 0 does not change
                // the handle ProcessTrace works on.
                var handle = _trace;
                _thread = new Thread(() => ProcessTrace(new[] { handle }, 1, 0, 0)) // تا وقتی نشست متوقف شود برنمی‌گردد
                { IsBackground = true, Name = "etw-net" };
                _thread.Start();
                // Counts from a previous session are dropped before Running becomes true.
                lock (FlowMap) FlowMap.Clear();
                Running = true;
                return true;
            }
        }

        public static void Stop()
        {
            // قفل lock: شروع‌کنندهٔ تازه باید کامل بودن بازگشت این متود را ببیند.
            lock (Lock)
            {
                // The session is stopped first, then the trace handle is closed. The join waits at
                // most three seconds, so Stop cannot hang on a stuck thread.
                StopSession();
                if (_trace != 0 && _trace != ulong.MaxValue) CloseTrace(_trace); // ProcessTrace را بازمی‌گرداند
                _trace = 0;
                _thread?.Join(3000);
                _thread = null;
                if (_loggerName != nint.Zero) { Marshal.FreeHGlobal(_loggerName); _loggerName = nint.Zero; }
                Running = false;
            }
        }

        private static void StopSession()
        {
            var props = Props();
            try { ControlTraceW(0, SessionName, props, 1); } finally { Marshal.FreeHGlobal(props); }
            _session = 0;
        }

        /// جریان‌های فعال: IP، پروتکل، پورت، حجم کل و زمان آخرین رخداد (ثانیه).
        public static List<(string ip, string proto, int port, long bytes, double last)> Flows(double maxAge)
        {
            // Entries idle for over 120 seconds are removed whatever maxAge is, and of the rest
            // only those seen within maxAge seconds are returned. Example: with maxAge 10, a flow
            // last seen 30 s ago stays in the map but is not returned, and one seen 130 s ago is
            // deleted.
            double now = Now();
            lock (FlowMap)
            {
                foreach (var k in FlowMap.Where(kv => now - kv.Value.last > 120).Select(kv => kv.Key).ToList())
                    FlowMap.Remove(k);
                return FlowMap.Where(kv => now - kv.Value.last <= maxAge)
                    .Select(kv => (kv.Key.ip, kv.Key.proto, kv.Key.port, kv.Value.bytes, kv.Value.last)).ToList();
            }
        }

        /// <summary>
        /// Unix time in seconds with millisecond resolution, the unit stored as the last time of
        /// every flow.
        /// </summary>
        private static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        private static nint Props()
        {
            // The 2048 bytes after the 120-byte properties block are where LoggerNameOffset
            // points, giving ETW room to write the session name.
            var p = Marshal.AllocHGlobal(PropsSize + 2048);
            Zero(p, PropsSize + 2048);
            Marshal.WriteInt32(p, 0, PropsSize + 2048);                  // Wnode.BufferSize
            Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, p + 24, 16);   // Wnode.Guid
            Marshal.WriteInt32(p, 40, 1);                                // Wnode.ClientContext = QPC
            Marshal.WriteInt32(p, 44, 0x00020000);                       // Wnode.Flags: TRACED_GUID
            Marshal.WriteInt32(p, 48, 64);                               // BufferSize (KB)
            Marshal.WriteInt32(p, 64, 256);                              // LogFileMode: REAL_TIME
            Marshal.WriteInt32(p, 68, 1);                                // FlushTimer
            Marshal.WriteInt32(p, 116, PropsSize);                       // LoggerNameOffset
            return p;
        }

        private static void Zero(nint p, int size)
        {
            // Writes four bytes at a time, so size must be a multiple of four; both sizes used
            // here, 2168 and 448, are.
            for (int i = 0; i < size; i += 4) Marshal.WriteInt32(p, i, 0);
        }

        /// <summary>
        /// Runs on the ProcessTrace thread for every record; any exception is swallowed so none
        /// escapes into native code.
        /// </summary>
        private static void OnEvent(nint rec)
        {
            try
            {
                int id = Marshal.ReadInt16(rec, 40) & 0xFFFF; // EVENT_RECORD.EventHeader.EventDescriptor.Id

                bool v6, udp;
                switch (id)
                {
                    case 10 or 11: v6 = false; udp = false; break; // TCPv4 send / receive
                    case 26 or 27: v6 = true; udp = false; break;  // TCPv6 send / receive
                    case 42 or 43: v6 = false; udp = true; break;  // UDPv4 send / receive
                    case 58 or 59: v6 = true; udp = true; break;   // UDPv6 send / receive
                    default: return;
                }

                nint data = Marshal.ReadIntPtr(rec, 96); // UserData
                int length = Marshal.ReadInt16(rec, 86) & 0xFFFF; // UserDataLength
                int addr = v6 ? 16 : 4;
                // The payload must hold the PID, the size, two addresses and two ports. That is at
                // least 20 bytes for IPv4 (8 + 2×4 + 4) and 44 for IPv6 (8 + 2×16 + 4).
                if (data == nint.Zero || length < 8 + 2 * addr + 4) return;

                int pid = Marshal.ReadInt32(data, 0);
                // Events from processes outside the current snapshot are dropped before any
                // further parsing.
                if (Array.IndexOf(_pids, pid) < 0) return;
                int size = Marshal.ReadInt32(data, 4);
                // Ports are read big-endian, so bytes 0x16 0x62 give 5730. For IPv4 they sit at
                // offsets 16 and 18.
                int p1 = Port(data, 8 + 2 * addr);
                int p2 = Port(data, 8 + 2 * addr + 2);

                // بازهٔ ۵۷۳۰–۵۷۳۹ سمت بازی را مشخص می‌کند؛ در غیر این صورت در ارسال، نشانی اول.
                bool remoteSide = InMatchRange(p1) || (!InMatchRange(p2) && (id is 10 or 26 or 42 or 58));
                // remoteSide selects the first address and p1 when p1 is in the match range, or
                // when neither port is and the event is a send; otherwise it selects the second
                // address and p2. Example: a receive event (id 11) with p1 50000 and p2 5731
                // yields the second address and port 5731.
                var ipBytes = new byte[addr];
                Marshal.Copy(data + 8 + (remoteSide ? 0 : addr), ipBytes, 0, addr);
                var key = (new IPAddress(ipBytes).ToString(), udp ? "udp" : "tcp", remoteSide ? p1 : p2);
                double now = Now();
                // Adds to the running total and refreshes the time. An entry at 1000 bytes that
                // gets a 200-byte event becomes 1200; a new key starts at the event's size.
                lock (FlowMap)
                    FlowMap[key] = (FlowMap.TryGetValue(key, out var old) ? old.bytes + size : size, now);
            }
            catch { }
        }

        /// <summary>
        /// Combines two bytes in network byte order into a value from 0 to 65535.
        /// </summary>
        private static int Port(nint data, int off)
            => (Marshal.ReadByte(data, off) << 8) | Marshal.ReadByte(data, off + 1);
    }
}
