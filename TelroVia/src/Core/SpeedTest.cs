/*
 * Measures download and upload throughput against Cloudflare's speed endpoints, either directly or
 * through a local HTTP proxy. Download and Upload each give Measure a worker that moves data and
 * reports its byte counts through a callback. Measure runs four parallel loops that repeat the
 * worker until the duration's token cancels, and it reports Mbit/s every 250 ms. The bytes moved
 * in the first second are left out of the final rate.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace TelroVia.Core;

/// <summary>تست سرعت Cloudflare (بدون حساب) با چند جریان موازی و میانگین لحظه‌ای بعد از مرحله‌ی گرمایش.</summary>
public static class SpeedTest
{
    private const string DownUrl = "https://speed.cloudflare.com/__down?bytes=25000000";
    private const string UpUrl = "https://speed.cloudflare.com/__up";
    private const int Streams = 4;
    private static readonly TimeSpan Warmup = TimeSpan.FromSeconds(1);

    /// <summary>
    /// A null port connects directly; otherwise all traffic goes through an HTTP proxy on
    /// 127.0.0.1.
    /// </summary>
    public static HttpClient Client(int? proxyPort)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = proxyPort != null,
            Proxy = proxyPort == null ? null : new System.Net.WebProxy($"http://127.0.0.1:{proxyPort}"),
            MaxConnectionsPerServer = 4,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        };
        // No client timeout is set, so the test length comes only from Measure's cancellation
        // token.
        var c = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("TelroVia/" + Paths.Version);
        return c;
    }

    private static double? Measure(
        Func<Action<int>, CancellationToken, Task> worker, TimeSpan duration, Action<double>? progress)
    {
        long bytes = 0;
        void Count(int n) => Interlocked.Add(ref bytes, n);

        var sw = Stopwatch.StartNew();
        // -1 means the warm-up byte snapshot has not been taken yet.
        long warmBytes = -1;
        using var cts = new CancellationTokenSource(duration);
        var tasks = Enumerable.Range(0, Streams).Select(_ => Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // Errors after cancellation end the loop, and request or IO errors retry after 200
                // ms. Any other exception ends that stream and surfaces from Task.WaitAll.
                try { await worker(Count, cts.Token); }
                catch (Exception) when (cts.IsCancellationRequested) { break; }
                catch (HttpRequestException) { await Task.Delay(200); }
                catch (IOException) { await Task.Delay(200); }
            }
        })).ToArray();

        double? Rate()
        {
            var e = sw.Elapsed;
            long n = Interlocked.Read(ref bytes);
            // Before the snapshot, the rate averages over all elapsed time: 3,000,000 bytes in 0.5
            // s gives 48 Mbit/s. After it, 10 MB at warm-up and 60 MB at 6 s gives 50e6·8/5/1e6 =
            // 80 Mbit/s.
            if (warmBytes < 0 || e <= Warmup)
                return e.TotalSeconds > 0 && n > 0 ? n * 8.0 / e.TotalSeconds / 1e6 : null;
            return (n - warmBytes) * 8.0 / (e - Warmup).TotalSeconds / 1e6;
        }
        // Polls every 250 ms until every stream has stopped, taking the warm-up snapshot on the
        // first poll after one second.
        while (!Task.WaitAll(tasks, 250))
        {
            if (warmBytes < 0 && sw.Elapsed >= Warmup) warmBytes = Interlocked.Read(ref bytes);
            var m = Rate();
            if (m != null) progress?.Invoke(m.Value);
        }
        // Returns null when no bytes moved at all.
        return Interlocked.Read(ref bytes) > 0 ? Rate() : null;
    }

    /// <summary>دانلود (میانگین Mbit/s) — null اگر چیزی خوانده نشد.</summary>
    public static double? Download(HttpClient http, TimeSpan duration, Action<double>? progress = null) =>
        Measure(async (count, ct) =>
        {
            // Reading headers first lets the body be streamed and counted as it arrives, instead
            // of after a full buffer.
            using var resp = await http.GetAsync(DownUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            await using var s = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0) count(n);
        }, duration, progress);

    /// <summary>
    /// A single random 64 KiB block is reused as the content of every upload body.
    /// </summary>
    private static readonly byte[] UpBlock = System.Security.Cryptography.RandomNumberGenerator.GetBytes(64 * 1024);

    /// <summary>محتوای آپلود کنترل‌شده: تکه به تکه با شمارش هم‌زمان.</summary>
    private sealed class CountingContent : HttpContent
    {
        private readonly int _length;
        private readonly Action<int> _count;

        public CountingContent(int length, Action<int> count)
        {
            _length = length;
            _count = count;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(
            Stream stream, System.Net.TransportContext? context, CancellationToken ct)
        {
            // A 4 MiB body is 64 writes of 64 KiB, each counted only after its write completes.
            int left = _length;
            while (left > 0)
            {
                int n = Math.Min(left, UpBlock.Length);
                await stream.WriteAsync(UpBlock.AsMemory(0, n), ct);
                _count(n);
                left -= n;
            }
        }

        /// <summary>
        /// Reporting the length lets the request send a Content-Length header instead of chunked
        /// encoding.
        /// </summary>
        protected override bool TryComputeLength(out long len)
        {
            len = _length;
            return true;
        }
    }

    /// <summary>آپلود (میانگین Mbit/s).</summary>
    public static double? Upload(HttpClient http, TimeSpan duration, Action<double>? progress = null) =>
        Measure(async (count, ct) =>
        {
            using var content = new CountingContent(4 * 1024 * 1024, count);
            using var resp = await http.PostAsync(UpUrl, content, ct);
            resp.EnsureSuccessStatusCode();
        }, duration, progress);
}
