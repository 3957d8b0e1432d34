/*
 * Wraps HttpClient for JSON calls to one site whose address is fixed in the constructor. Send uses
 * a client with a 20 second default timeout. SendLong, SendRaw and OpenMedia share a second
 * client, created lazily with no timeout, and SendLong and SendRaw enforce their own limit through
 * a linked cancellation token. Exchange turns transport failures and non-success statuses into
 * ApiException. Watch then raises Blocked or Accepted for requests that carried a bearer token.
 * Download and OpenMedia only accept addresses that SiteUrl maps onto the site's own host and
 * scheme, and they report failure as null instead of throwing.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelroVia.Ui;

namespace TelroVia.Core;

/// <summary>پاسخ خطای HTTP از سایت TelroVia (همون شکل {error, message, …} که سایت برمی‌گردونه)</summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    /// <summary>کد خطای سایت؛ برای خطای شبکه «network»</summary>
    public string Code { get; }
    public JsonObject? Body { get; }
    public int? RetryAfter { get; init; }

    /// <summary>
    /// Status 0 marks failures where no HTTP response arrived, such as timeouts and connection
    /// errors raised in Exchange, SendLong or SendRaw.
    /// </summary>
    public bool IsNetwork => Status == 0;

    /// <summary>نام فیلدی که سایت خطادار اعلام کرده؛ نبودش → null</summary>
    public string? Field => JsonFile.Str(Body, "field") is { Length: > 0 } f ? f : null;

    public ApiException(int status, string code, string message, JsonObject? body = null) : base(message)
    {
        Status = status;
        Code = code;
        Body = body;
    }
}

/// <summary>کلاینت JSON پایهٔ سایت TelroVia — مشترک بین درخواست خرید و گفت‌وگوی پشتیبانی</summary>
public class JsonApi
{
    public string BaseUrl { get; }
    /// <summary>
    /// handler مشترک بین دو کلاینت؛ هیچ‌کدوم از کلاینت‌ها اون رو Dispose نمی‌کنن
    /// </summary>
    private readonly HttpMessageHandler _handler;
    private readonly HttpClient _http;
    /// <summary>
    /// Created on first use by SendLong, SendRaw or OpenMedia with an infinite timeout. Limits come
    /// from each call's token, not from the client.
    /// </summary>
    private HttpClient? _long;

    public JsonApi(string baseUrl, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _handler = handler ?? new SocketsHttpHandler
        {
            UseProxy = false,
            // اتصال کهنه رو بعد از ۵ دقیقه کنار می‌ذاره تا اتصال‌هایی که سرور یا دیواره آتش بی‌صدا بسته دوباره استفاده نشن
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        _http = NewClient(timeout ?? TimeSpan.FromSeconds(20));
    }

    private HttpClient NewClient(TimeSpan timeout)
    {
        // Both clients wrap the same handler, so they share its connection pool. Disposing either
        // client leaves the handler open.
        var h = new HttpClient(_handler, disposeHandler: false) { Timeout = timeout };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("eBooster/" + Paths.Version + " (Windows)");
        h.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return h;
    }

    /// <summary>Blocked: سایت به درخواستِ توکن‌دار با 403 و کد account_disabled جواب داد. Accepted: درخواستِ توکن‌دار موفق بود</summary>
    public event Action<ApiException>? Blocked;
    public event Action? Accepted;

    public static bool AcceptableUrl(string? url, bool allowHttp)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        return u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && (allowHttp || u.IsLoopback));
    }

    /// <summary>آدرس نسبی (/uploads/…) یا کامل یک فایل روی سایت؛ فقط اگه روی همون هاست و scheme سایت باشه برمی‌گرده، وگرنه null</summary>
    public string? SiteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // A leading "//" is a scheme-relative address, not a site path, so it falls through to the
        // absolute check below.
        if (url.StartsWith('/') && !url.StartsWith("//")) return BaseUrl + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out var b)) return null;
        return (u.Scheme is "https" or "http")
               && string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase) && u.Scheme == b.Scheme
            ? u.AbsoluteUri : null;
    }

    /// <summary>
    /// The request is already running when Watch gets the task; Watch only observes the outcome.
    /// Other exceptions, and 403 account_disabled on requests without a token, pass through without
    /// raising any event.
    /// </summary>
    private async Task<JsonNode?> Watch(string? bearer, Task<JsonNode?> call)
    {
        JsonNode? j;
        try
        {
            j = await call.ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex is { Status: 403, Code: "account_disabled" } && bearer is not null)
        {
            Blocked?.Invoke(ex);
            throw;
        }
        if (bearer is not null) Accepted?.Invoke();
        return j;
    }

    protected async Task<JsonNode?> Send(HttpMethod method, string path, JsonNode? body = null,
        string? bearer = null, CancellationToken ct = default)
    {
        // The path is appended as is, so callers must escape dynamic segments themselves, e.g.
        // with Enc.
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return await Watch(bearer, Exchange(_http, req, ct)).ConfigureAwait(false);
    }

    /// <summary>درخواست JSON با مهلت جدا از مهلت ۲۰ ثانیه‌ای کلاینت عادی</summary>
    protected async Task<JsonNode?> SendLong(HttpMethod method, string path, JsonNode body, string? bearer,
        TimeSpan timeout, CancellationToken ct = default)
    {
        _long ??= NewClient(Timeout.InfiniteTimeSpan);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // On timeout, cts.Token is cancelled but ct is not. Exchange's timeout filter checks the
        // token it was given, so it lets the cancellation through, and the catch below turns it
        // into a network ApiException. Cancellation by the caller's own ct propagates unchanged.
        cts.CancelAfter(timeout);
        using var req = new HttpRequestMessage(method, BaseUrl + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try { return await Watch(bearer, Exchange(_long, req, cts.Token)).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ApiException(0, "network", L.T("ارسال در زمان مجاز تمام نشد؛ اینترنت را چک کن و دوباره امتحان کن")); }
    }

    /// <summary>آپلود بدنهٔ خام (نه مولتی‌پارت) با مهلت جدا. گزارش پیشرفت: ۰ تا ۱ نسبت به بایت‌های فرستاده‌شده</summary>
    protected async Task<JsonNode?> SendRaw(HttpMethod method, string path, Stream body, long length,
        string contentType, string? bearer, TimeSpan timeout, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        _long ??= NewClient(Timeout.InfiniteTimeSpan);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        // ProgressContent reads the stream from its current position and does not dispose it, so
        // the caller still owns the stream after the request is disposed.
        using var req = new HttpRequestMessage(method, BaseUrl + path)
        {
            Content = new ProgressContent(body, length, progress)
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // Setting the length explicitly sends a Content-Length header instead of chunked transfer.
        // It must equal the bytes the stream yields for the server to accept the body.
        req.Content.Headers.ContentLength = length;
        if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        try { return await Watch(bearer, Exchange(_long, req, cts.Token)).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ApiException(0, "network", L.T("آپلود در زمان مجاز تمام نشد؛ اینترنت را چک کن و دوباره امتحان کن")); }
    }

    /// <summary>یک فایل (مثلا عکس پیوست پشتیبانی) رو با محدودیت حجم می‌گیره؛ خطا: null</summary>
    public async Task<byte[]?> Download(string url, long maxBytes, CancellationToken ct = default,
        string? bearer = null)
    {
        if (SiteUrl(url) is not { } safe) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, safe);
            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A declared length above the limit is rejected before reading. A missing header
            // compares as false, so the loop below enforces the limit anyway.
            if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > maxBytes) return null;
            await using Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buf = new MemoryStream();
            var chunk = new byte[81920];
            int n;
            while ((n = await s.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                buf.Write(chunk, 0, n);
                // The check runs after each chunk. With maxBytes 100000 and 81920-byte chunks, the
                // second read brings the total to 163840 and returns null, so at most one chunk
                // past the limit is buffered.
                if (buf.Length > maxBytes) return null;
            }
            return buf.ToArray();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { return null; }
    }

    /// <summary>درخواست GET با Range اختیاری برای پخش رسانه؛ پاسخ بعد از رسیدن سرآیندها برمی‌گرده؛ خطا: null</summary>
    public async Task<HttpResponseMessage?> OpenMedia(string url, string? range, CancellationToken ct)
    {
        if (SiteUrl(url) is not { } safe) return null;
        _long ??= NewClient(Timeout.InfiniteTimeSpan);
        using var req = new HttpRequestMessage(HttpMethod.Get, safe);
        if (range is not null) req.Headers.TryAddWithoutValidation("Range", range);
        // No bearer token is sent and the status is not checked, so error responses are returned
        // too. The caller owns the response and must dispose it.
        try { return await _long.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException) { return null; }
    }

    private static async Task<JsonNode?> Exchange(HttpClient http, HttpRequestMessage req, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) // مهلت HttpClient تموم شد
        {
            throw new ApiException(0, "network", NetCheck.FailureText(L.T("سایت جواب نداد (زمان انتظار تمام شد)؛ اینترنت را چک کن و دوباره امتحان کن"), NetCheck.HasNetworkNow()));
        }
        catch (HttpRequestException ex)
        {
            // The inner exception's type name is appended in parentheses to help tell, for
            // example, socket failures from TLS failures.
            throw new ApiException(0, "network", NetCheck.FailureText(L.T("اتصال به سایت برقرار نشد؛ اینترنت را چک کن و دوباره امتحان کن") + (ex.InnerException is { } inner ? " (" + inner.GetType().Name + ")" : ""), NetCheck.HasNetworkNow()));
        }
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonNode? body = null;
            // An empty body gives null, and a body that is not JSON is ignored. The status alone
            // then decides what happens.
            if (text.Length > 0)
                try { body = JsonNode.Parse(text); } catch (JsonException) { /* پاسخ JSON نیست */ }
            // A successful response can return null when it has no JSON body.
            if (resp.IsSuccessStatusCode) return body;

            int status = (int)resp.StatusCode;
            // The site's own "error" code wins. Without one, 404 gives "not_found" and an unmapped
            // status such as 418 gives "http_418".
            string code = JsonFile.Str(body, "error") ?? status switch
            {
                401 => "unauthorized", 404 => "not_found", 413 => "too_large", 429 => "rate_limited", _ => "http_" + status
            };
            string msg = JsonFile.Str(body, "message");
            if (string.IsNullOrWhiteSpace(msg))
                msg = status switch
                {
                    401 => L.T("دسترسی رد شد؛ دوباره وارد شو"),
                    413 => L.T("فایل برای سایت خیلی بزرگ است"),
                    429 => L.T("تعداد درخواست‌ها زیاد بود؛ کمی صبر کن و دوباره امتحان کن"),
                    >= 500 => L.F("خطای سایت (کد {0})؛ کمی بعد دوباره امتحان کن", status),
                    _ => L.F("درخواست ناموفق بود (کد {0})", status)
                };
            int? retry = RetryAfterSeconds(resp.Headers.RetryAfter, DateTimeOffset.UtcNow);
            // Retry-After is parsed for every error status but appended to the message only for
            // 429. Body is null when the JSON is an array or a scalar rather than an object.
            if (status == 429 && retry is { } wait) msg += L.F(" (حدود {0} ثانیه)", wait);
            throw new ApiException(status, code, msg, body as JsonObject) { RetryAfter = retry };
        }
    }

    /// <summary>Retry-After بر حسب ثانیه (به صورت عدد یا تاریخ)، محدود به بازهٔ ۱ تا ۸۶۴۰۰؛ نبودش → null</summary>
    public static int? RetryAfterSeconds(RetryConditionHeaderValue? h, DateTimeOffset now) =>
        (h?.Delta ?? h?.Date - now) is { } d ? Math.Max(1, (int)Math.Ceiling(Math.Min(d.TotalSeconds, 86400))) : null;

    /// <summary>ارسال بدنه با گزارش پیشرفت بایت به‌بایت</summary>
    private sealed class ProgressContent(Stream body, long length, IProgress<double>? progress) : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context,
            CancellationToken ct)
        {
            byte[] buf = new byte[64 * 1024];
            long sent = 0;
            int n;
            while ((n = await body.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                sent += n;
                // With length 1000000, the first 64 KiB chunk reports 0.0655. A stream longer than
                // length is capped at 1, and a zero length always reports 0.
                progress?.Report(length > 0 ? Math.Min(1.0, (double)sent / length) : 0);
            }
        }

        protected override bool TryComputeLength(out long len) { len = length; return true; }
    }

    /// <summary>
    /// Uri.EscapeDataString writes spaces as "%20" and percent-encodes reserved characters such as
    /// "/" and "?".
    /// </summary>
    protected static string Enc(string s) => Uri.EscapeDataString(s);
}
