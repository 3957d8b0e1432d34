/*
 * Connects the user interface to the tunnel engine, the recorder, the system tweaks and the site
 * API, and keeps the signed-in account in memory. Start loads the saved account and any imported
 * config, then starts a site thread that refreshes servers and account info; with admin rights it
 * also starts a watchdog thread. The account is guarded by _acctLock and cleared by logout or by
 * any 401 reply through TokenRejected; refreshed data is saved through AccountStore. UI actions
 * pass network work to background threads via Bg, and Engine.Busy marks an operation in progress.
 * State() gathers status, queued toasts and server choices, and Shutdown sets _closing so both
 * loops stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TelroVia.Core;

public sealed class AppService
{
    /// <summary>
    /// Length of each speed-test direction; PingAndSpeed passes it to both the download and the
    /// upload test.
    /// </summary>
    static readonly TimeSpan SpeedDuration = TimeSpan.FromSeconds(6);
    /// <summary>
    /// Refresh intervals that SiteLoop compares with _accountAt and _serversAt; the loop wakes
    /// every 2 s, so a refresh starts at most about 2 s after it falls due.
    /// </summary>
    static readonly TimeSpan AccountEvery = TimeSpan.FromSeconds(60);
    static readonly TimeSpan ServersEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Toasts can be queued from any thread; State() drains them, so each toast reaches the UI
    /// once.
    /// </summary>
    readonly ConcurrentQueue<Toast> _toasts = new();
    readonly object _acctLock = new();
    /// <summary>
    /// Last average ping per server id, including the "imported" pseudo-server; Logout clears it.
    /// </summary>
    readonly ConcurrentDictionary<string, double?> _pings = new();
    /// <summary>
    /// Volatile so both loop threads see the flag change made by Shutdown.
    /// </summary>
    volatile bool _closing;
    /// <summary>
    /// Null means signed out; read and replace it only under _acctLock, because background threads
    /// and UI calls both touch it.
    /// </summary>
    AccountData? _acct;
    AwgConf? _imported;
    volatile LatestInfo? _update;
    /// <summary>
    /// MinValue makes the first check due at once; Connect and Disconnect reset _accountAt to
    /// MinValue to force an early account refresh.
    /// </summary>
    DateTime _accountAt = DateTime.MinValue;
    DateTime _serversAt = DateTime.MinValue;

    public AppService()
    {
        Usage = new Usage();
        Log = new Log();
        Admin = WinNet.IsAdmin();
        // Engine must exist before Recorder, which takes it, and Engine.Recorder is then set back
        // to close the two-way link.
        Engine = new Engine(Log.Write);
        Recorder = new Recorder(Engine, Log.Write);
        Engine.Recorder = Recorder;
        Tweaks = new Tweaks(Engine, Log.Write, Toast);
        var baseUrl = ClientApi.DefaultBase();
        // If the default base URL fails AcceptableUrl (plain http passes only when AllowHttp is
        // set), a fixed https base is used and the rejected value is logged.
        if (!JsonApi.AcceptableUrl(baseUrl, ClientApi.AllowHttp))
        {
            Log.Write($"آدرس سایت نامعتبر است ({baseUrl}); از https://site.example استفاده می‌شود");
            baseUrl = "https://site.example";
        }
        Api = new ClientApi(baseUrl);
    }

    public Tweaks Tweaks { get; }
    public Usage Usage { get; }
    public Log Log { get; }
    public bool Admin { get; }
    public Engine Engine { get; }
    public Recorder Recorder { get; }
    public ClientApi Api { get; }
    public Prefs Prefs => Engine.Prefs;

    /// <summary>نشانی کامل یک مسیر سایت (برای باز کردن در مرورگر).</summary>
    public string SiteUrl(string path) => Api.BaseUrl + path;

    /// <summary>
    /// Needs to run once after construction; without admin rights only the site thread runs.
    /// </summary>
    public void Start()
    {
        Paths.EnsureDirs(Paths.Matches);
        Log.Write($"TelroVia {Paths.Version} برای ویندوز" + (Admin ? "" : " — بدون دسترسی Administrator!"));
        // The account is loaded before the site thread starts, so SignedIn is already correct on
        // its first pass.
        lock (_acctLock) _acct = AccountStore.Load();
        LoadImported();
        if (_acct != null) Log.Write($"حساب: {_acct.Identifier}");
        new Thread(SiteLoop) { IsBackground = true, Name = "site" }.Start();
        // Without admin rights there is no engine cleanup, tweak restore, recorder, watchdog or
        // autoconnect.
        if (!Admin) return;
        Engine.StartupCleanup();
        Tweaks.StartupRestore(Log.Write); // مبانی به حالت قبل بازگردانده می‌شود
        Recorder.Start();
        new Thread(WatchLoop) { IsBackground = true, Name = "watchdog" }.Start();
        // Autoconnect runs only in direct mode or when at least one server or imported choice
        // exists.
        if (Prefs.Autoconnect && (Direct || ActiveChoice() != null))
            Bg(Connect); // همیشه در پس‌زمینه: رابط کاربری هرگز قفل نمی‌شود
    }

    /// <summary>
    /// Sleeps first, so the first check happens 5 s after Start. Each call has its own try, so a
    /// watchdog failure does not skip Tweaks.Tick.
    /// </summary>
    void WatchLoop()
    {
        while (!_closing)
        {
            Thread.Sleep(5000);
            try { Engine.Watchdog(); }
            catch (Exception e) { Log.Write("نگهبان: " + e.Message); }
            try { Tweaks.Tick(); }
            catch (Exception e) { Log.Write("بهینه‌سازی‌ها: " + e.Message); }
        }
    }

    void SiteLoop()
    {
        // چک آپدیت: یک‌بار در شروع؛ دانلود خودکار هرگز (نصب بدون تعامل نیست)
        try
        {
            // Runs once, blocking this background thread. Any exception is swallowed and leaves
            // _update null, so the update check never stops the polling loop.
            var latest = Api.Latest().GetAwaiter().GetResult();
            _update = latest != null && ClientApi.Newer(latest.Version, Paths.Version) ? latest : null;
            if (_update != null) Log.Write("نسخه‌ی جدید TelroVia آماده است: " + _update.Version);
        }
        catch (Exception) { }
        while (!_closing)
        {
            try
            {
                if (SignedIn)
                {
                    // Servers are refreshed before the account on each due pass. Exceptions are
                    // logged, and the loop keeps going until _closing is set.
                    if (DateTime.UtcNow - _serversAt >= ServersEvery) RefreshServers();
                    if (DateTime.UtcNow - _accountAt >= AccountEvery) RefreshAccount();
                }
            }
            catch (Exception e) { Log.Write("سایت: " + e.Message); }
            Thread.Sleep(2000);
        }
    }

    public void Shutdown()
    {
        // _closing makes repeat calls return early. Each later step has its own try, so a failing
        // engine shutdown still lets the Wi-Fi restore run.
        if (_closing) return;
        _closing = true;
        Usage.Save();
        try { if (Admin) Engine.Shutdown(); } catch (Exception) { }
        try { Tweaks.RestoreWifi(); } catch (Exception) { }
    }

    // ---------- عمومی ----------

    void Toast(string msg, string kind = "info") => _toasts.Enqueue(new Toast(msg, kind));

    public bool Direct => Prefs.Mode == "direct";

    /// <summary>
    /// Starts a new background thread on every call and does not wait for it; the thread does not
    /// keep the process alive on exit.
    /// </summary>
    static void Bg(Action fn) => new Thread(() => fn()) { IsBackground = true }.Start();

    public bool SignedIn { get { lock (_acctLock) return _acct != null; } }
    public AccountInfo? Account { get { lock (_acctLock) return _acct?.Info; } }

    /// <summary>دستگاه این نصب در حساب ثبت و توکن ذخیره می‌شود. null = موفق؛ متن دلیل در غیر این صورت.</summary>
    public async Task<string?> Login(string identifier, string password)
    {
        // Only the identifier is trimmed; an empty identifier or password returns a message
        // without calling the API.
        identifier = identifier.Trim();
        if (identifier.Length == 0) return "ایمیل یا شماره موبایلت را بنویس";
        if (password.Length == 0) return "رمز عبور را بنویس";
        try
        {
            // Only ApiException is caught below; any other exception faults the returned task.
            var (token, info) = await Api.Login(identifier, password, Prefs.InstallId, DeviceName()).ConfigureAwait(false);
            Prefs.Save();
            // A fresh key pair is made on every login and stored with the account; ResolveConfig
            // later sends the public key to get server configs.
            var (priv, pub) = Keys.NewKeyPair();
            var acct = new AccountData { Token = token, Identifier = identifier, PrivateKey = priv, PublicKey = pub, Info = info };
            lock (_acctLock) _acct = acct;
            AccountStore.Save(acct);
            // Marking the account as just fetched makes the site loop wait a full minute;
            // RefreshServers runs right away on this thread.
            _accountAt = DateTime.UtcNow;
            Log.Write($"وارد حساب شدی: {info.FullName} ({identifier})");
            RefreshServers(); // فهرست بلافاصله نمایش داده شود
            return null;
        }
        catch (ApiException e)
        {
            Log.Write("ورود ناموفق: " + e.Code);
            return e.Message;
        }
    }

    public async Task Logout()
    {
        AccountData? acct;
        // The account is swapped out under the lock, so a second Logout call sees null and returns
        // at once.
        lock (_acctLock) { acct = _acct; _acct = null; }
        if (acct == null) return;
        // اتصال به یک سرور رمزدار بی‌حساب قابل ادامه نیست؛ قطع می‌شود
        if (Engine.State.Up && Engine.State.Mode == "awg" && Engine.State.ServerId != "imported")
            await Task.Run(Disconnect).ConfigureAwait(false);
        AccountStore.Delete();
        _pings.Clear();
        // An imported active server survives logout, since it does not depend on the account.
        if (Prefs.ActiveServer is not null and not "imported")
        {
            Prefs.ActiveServer = null;
            Prefs.Save();
        }
        // The site logout runs last; if it fails, local sign-out has already happened and the
        // failure is only logged.
        try { await Api.Logout(acct.Token).ConfigureAwait(false); }
        catch (ApiException e)
        {
            Log.Write($"خروج روی سایت ثبت نشد ({e.Code}); این دستگاه را می‌توانی از داشبورد سایت هم حذف کنی");
        }
        Log.Write("از حساب خارج شدی");
    }

    static string DeviceName()
    {
        var name = Environment.MachineName;
        // Names longer than 60 characters are cut, so a 75-character machine name keeps its first
        // 60; a blank name becomes a generic label.
        return string.IsNullOrWhiteSpace(name) ? "Windows PC" : (name.Length <= 60 ? name : name[..60]);
    }

    /// <summary>
    /// Called on any 401 reply. It clears the account in memory and on disk but leaves
    /// Prefs.ActiveServer and the ping table as they are.
    /// </summary>
    void TokenRejected()
    {
        lock (_acctLock) _acct = null;
        AccountStore.Delete();
        Toast("این دستگاه از حسابت خارج شده؛ دوباره وارد شو", "warn");
        Log.Write("توکن این دستگاه دیگر معتبر نیست (خروج از جای دیگر یا تغییر رمز)");
    }

    public void RefreshAccount()
    {
        string token;
        // The token is copied under the lock and the network call runs outside it, so a slow
        // request does not block other account readers.
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        // Set before the call, so a failed request also waits the full interval before the next
        // try.
        _accountAt = DateTime.UtcNow;
        try
        {
            var info = Api.Account(token).GetAwaiter().GetResult();
            // The account is checked again after the call, because Logout or TokenRejected may
            // have cleared it in the meantime.
            lock (_acctLock) { if (_acct == null) return; _acct.Info = info; AccountStore.Save(_acct); }
            var s = Engine.State;
            // Forces a disconnect only when traffic is inactive, an account-server AmneziaWG
            // tunnel is up and no other engine operation is running.
            if (!info.Traffic.Active && s.Up && s.Mode == "awg" && s.ServerId != "imported" && Engine.Busy == null)
            {
                Toast(TrafficMessage(info.Traffic.Status), "warn");
                Log.Write("اتصال قطع شد: " + TrafficMessage(info.Traffic.Status));
                Bg(Disconnect);
            }
        }
        catch (ApiException e) when (e.Status == 401) { TokenRejected(); }
        catch (ApiException) { /* همان داده‌ی قبلی تا تماس بعدی می‌ماند */ }
    }

    /// <summary>
    /// Any status not listed maps to an empty string.
    /// </summary>
    public static string TrafficMessage(string status) => status switch
    {
        "exhausted" => "حجم بسته‌ات تمام شده؛ برای ادامه از سایت بسته‌ی جدید بگیر",
        "expired" => "مهلت بسته‌ات تمام شده؛ برای ادامه از سایت بسته‌ی جدید بگیر",
        "none" => "بسته‌ی فعالی نداری؛ از سایت بسته بگیر",
        _ => "",
    };

    public void RefreshServers()
    {
        string token;
        // Same pattern as RefreshAccount: token under the lock, request outside it, account
        // checked again before saving.
        lock (_acctLock) { if (_acct == null) return; token = _acct.Token; }
        _serversAt = DateTime.UtcNow;
        try
        {
            var servers = Api.Servers(token).GetAwaiter().GetResult();
            lock (_acctLock) { if (_acct == null) return; _acct.Servers = servers; AccountStore.Save(_acct); }
            // سرور وارد شده دست‌نخورده می‌ماند؛ در غیر این صورت اولین سرور فعال می‌شود
            var id = Prefs.ActiveServer;
            // Picks the first server when no server is active, when "imported" is active but no
            // imported config is loaded, or when the active id is gone. For example, active "b"
            // with list [a, c] becomes "a"; an empty list changes nothing.
            if (id == null || (id == "imported" ? _imported == null : !servers.Any(s => s.Id == id)))
            {
                if (servers.Count > 0)
                {
                    Prefs.ActiveServer = servers[0].Id;
                    Prefs.Save();
                }
            }
        }
        catch (ApiException e) when (e.Status == 401) { TokenRejected(); return; }
        catch (ApiException e)
        {
            Log.Write("فهرست سرورها گرفته نشد: " + e.Message);
        }
        // Reached after success or a non-401 failure; after a 401, no ping is started.
        Bg(PingServers);
    }

    /// <summary>پینگ زنده‌ی تمام سرورها؛ همیشه مسیر خروجی فعال را می‌گیرد (تونل یا پیش‌فرض‌های خاموش)</summary>
    public void PingServers()
    {
        List<ApiServer> list;
        // Copies the server list under the lock, so the parallel pings work on a fixed list.
        lock (_acctLock) list = _acct?.Servers.ToList() ?? new List<ApiServer>();
        var imported = _imported;
        // The imported config is pinged as a pseudo-server with id "imported" at its endpoint
        // host.
        if (imported != null) list.Add(new ApiServer("imported", "", "", imported.EndpointHost, "", true));
        var src = (Engine.Uplink ?? WinNet.FallbackUplink())?.Src;
        // Each server gets 3 probes from the chosen source address, in parallel; results go into
        // the concurrent ping table.
        Parallel.ForEach(list, s => _pings[s.Id] = WinNet.PingStats(s.Host, 3, src, 0.2).Avg);
    }

    // ---------- کانفیگ وارد شده ----------

    void LoadImported()
    {
        var text = AccountStore.LoadImported();
        // No saved config means nothing to load; a parse failure is logged and leaves _imported
        // null.
        if (text is null) return;
        try { _imported = AwgConfFormat.Parse(text); }
        catch (ConfFormatException e) { Log.Write("کانفیگ واردشده خراب است: " + e.Message); }
    }

    public string? ImportedName => _imported is { } c ? (c.Meta?.Name ?? c.EndpointHost) : null;

    /// <summary>null = موفق؛ متن خطا در غیر این صورت</summary>
    public string? ImportConfig(string text)
    {
        AwgConf conf;
        // The text is parsed before anything is saved, so invalid input changes no state and
        // returns the parser message.
        try { conf = AwgConfFormat.Parse(text); }
        catch (ConfFormatException e) { return e.Message; }
        // Saved with CRLF turned into LF. Routing comes from the config meta, or defaults to
        // "all", and the import becomes the active choice.
        AccountStore.SaveImported(text.Replace("\r\n", "\n"));
        _imported = conf;
        Prefs.ImportedRouting = conf.Meta?.Routing ?? "all";
        Prefs.ActiveServer = "imported";
        Prefs.Save();
        Log.Write($"کانفیگ وارد شد: {conf.Meta?.Name ?? conf.EndpointHost} ({(conf.Meta?.HasFec == true ? "با FEC" : "بدون FEC")})");
        Bg(PingServers);
        return null;
    }

    public void RemoveImported()
    {
        // Disconnects on the calling thread when the live tunnel uses the imported config.
        if (Engine.State.Up && Engine.State.ServerId == "imported") Disconnect();
        AccountStore.DeleteImported();
        _imported = null;
        if (Prefs.ActiveServer == "imported")
        {
            Prefs.ActiveServer = null;
            Prefs.Save();
        }
        Log.Write("کانفیگ واردشده حذف شد");
    }

    public void SetImportedRouting(string routing)
    {
        // Any value other than "game" is stored as "all"; a live connection keeps its routing
        // until the next connect.
        Prefs.ImportedRouting = routing == "game" ? "game" : "all";
        Prefs.Save();
        Log.Write("مسیر ترافیک کانفیگ: " + (Prefs.ImportedRouting == "game" ? "فقط بازی و Steam" : "همه‌ی ترافیک سیستم") +
            (Engine.State.Up ? " (از اتصال بعدی)" : ""));
    }

    // ---------- وضعیت ----------

    public List<ServerChoice> Choices()
    {
        List<ServerChoice> list = new();
        // Account servers come first and the imported config comes last; a server never pinged
        // gets a null ping.
        lock (_acctLock)
            if (_acct != null)
                list.AddRange(_acct.Servers.Select(s => new ServerChoice(
                    s.Id, s.Name, s.Location, s.Host, s.Online,
                    _pings.GetValueOrDefault(s.Id), false)));
        if (_imported is { } c)
            list.Add(new ServerChoice("imported", "کانفیگ: " + (c.Meta?.Name ?? c.EndpointHost), "", c.EndpointHost, true, _pings.GetValueOrDefault("imported"), true));
        return list;
    }

    public ServerChoice? ActiveChoice()
    {
        var choices = Choices();
        // Falls back to the first choice when the stored id is missing; returns null only when
        // there are no choices.
        return choices.FirstOrDefault(c => c.Id == Prefs.ActiveServer) ?? choices.FirstOrDefault();
    }

    public AppState State()
    {
        // Without admin rights the engine is not queried and a blank Status is reported.
        var status = Admin ? Engine.Status() : new Status();
        Usage.Tick();
        var toasts = new List<Toast>();
        while (_toasts.TryDequeue(out var t)) toasts.Add(t);
        AccountInfo? account;
        string? ident;
        lock (_acctLock) { account = _acct?.Info; ident = _acct?.Identifier; }
        var choice = ActiveChoice();
        // For an imported choice this reflects whether its meta declares FEC; any account server
        // counts as FEC-capable; no choice gives false.
        var choiceFec = choice != null && choice.Imported ? _imported?.Meta?.HasFec == true : choice != null;
        return new AppState(
            status, Engine.Busy, Recorder.Live, toasts, Matches.Count(),
            WinNet.GamepadBattery(), Log.Seq, Admin,
            Usage.Info, account, ident != null, ident, ImportedName,
            Choices(), choice?.Id, _update, choiceFec);
    }

    // ---------- اقدام‌ها (از UI؛ همهٔ کارهای شبکه در پس‌زمینه) ----------

    /// <summary>قطع اتصال بلافاصله به رابط کاربری جواب می‌دهد؛ وضعیت واقعی در تنظیمات نشان داده می‌شود</summary>
    public bool Power()
    {
        // Returns false when not admin or when an operation is running; otherwise it toggles in
        // the background and returns at once.
        if (!Admin || Engine.Busy != null) return false;
        if (Engine.State.Up) Bg(Disconnect); else Bg(Connect);
        return true;
    }

    (TunnelConfig? cfg, string? err) ResolveConfig(ServerChoice choice)
    {
        // Imported configs are built locally with the current routing preference; no site call is
        // made.
        if (choice.Imported) return _imported is { } c
            ? (TunnelConfig.FromConf(c, Prefs.ImportedRouting), null)
            : (null, "کانفیگ واردشده پیدا نشد");
        AccountData? acct;
        lock (_acctLock) acct = _acct;
        if (acct == null) return (null, "اول وارد حسابت شو");
        try
        {
            var cfg = Api.Config(acct.Token, choice.Id, acct.PublicKey, acct.PrivateKey).GetAwaiter().GetResult();
            // Each fresh config is cached under its server id, so it can be reused when the site
            // is down.
            lock (_acctLock) { if (_acct != null) { _acct.Configs[choice.Id] = cfg.ToCacheJson(); AccountStore.Save(_acct); } }
            return (cfg, null);
        }
        catch (ApiException e) when (e.Status == 401) { TokenRejected(); return (null, "این دستگاه از حسابت خارج شده؛ دوباره وارد شو"); }
        catch (ApiException e) when (e.IsNetwork || (e.Status >= 500 && e.Code != "server_offline"))
        {
            // سرویس در دسترس نیست؛ آخرین کانفیگ این سرور تا بازگشت سرویس به‌کار می‌رود (کلید هم همان کلیدی است که سرور دارد)
            JsonObject? cached;
            lock (_acctLock) cached = acct.Configs.GetValueOrDefault(choice.Id);
            if (cached == null) return (null, e.Message);
            Log.Write("سایت در دسترس نیست؛ از آخرین کانفیگ این سرور استفاده می‌شود");
            // The cache is rebuilt with the stored private key; a cache that fails to parse
            // returns the original error.
            try { return (TunnelConfig.FromApi(cached, acct.PrivateKey), null); }
            catch (FormatException) { return (null, e.Message); }
        }
        catch (ApiException e)
        {
            // Traffic errors trigger an account refresh, so the shown traffic status catches up.
            if (e.Code is "traffic_exhausted" or "traffic_expired" or "no_traffic") RefreshAccount();
            return (null, e.Message);
        }
    }

    void Connect()
    {
        if (Direct) { ConnectDirect(); return; }
        var choice = ActiveChoice();
        if (choice == null)
        {
            Toast(SignedIn ? "سروری برای اتصال نیست؛ کمی بعد دوباره امتحان کن" : "اول وارد حسابت شو (یا کانفیگ وارد کن)", "warn");
            return;
        }
        // Busy is set before the config is resolved, so Power and SelectServer refuse to run
        // during it; finally clears it even on an early return.
        Engine.Busy = "در حال اتصال…";
        Log.Write($"اتصال به {choice.Name}…");
        ConnectResult res;
        try
        {
            var (cfg, err) = ResolveConfig(choice);
            if (cfg == null) { Log.Write("خطا: " + err); Toast(err ?? "اتصال برقرار نشد", "error"); return; }
            res = Engine.Connect(cfg);
        }
        catch (Exception e) { res = new ConnectResult(false, null, false, false, null, e.Message); }
        finally { Engine.Busy = null; }
        if (res.Ok)
        {
            var how = res.Fec ? "AmneziaWG + FEC" : "AmneziaWG";
            var fb = res.Fallback ? $" (پورت اصلی بسته بود، پورت جایگزین {Engine.State.Port})" : "";
            Log.Write($"متصل شد از مسیر {how}{fb}");
            if (res.Errors is { Count: > 0 }) Log.Write("جزئیات: " + Engine.FormatErrors(res.Errors));
            Toast($"متصل: {how}{fb}", "ok");
            // The geo lookup runs on this background thread after Busy is cleared.
            var geo = Engine.FetchGeo();
            Log.Write("آیپی خروجی: " + (geo != null ? $"{geo.Country} ({geo.Cc}) · {geo.Ip}" : "نامشخص"));
            _accountAt = DateTime.MinValue; // مصرف بلافاصله دوباره نمایش داده شود
        }
        else
        {
            Log.Write("خطا: " + (res.Errors is { Count: > 0 } ? Engine.FormatErrors(res.Errors) : res.Error!));
            Toast("اتصال برقرار نشد؛ گزارش را ببین", "error");
        }
    }

    void ConnectDirect()
    {
        Engine.Busy = "در حال فعال‌سازی…";
        Log.Write("حالت اینترنت مستقیم (بدون سرور)…");
        ConnectResult res;
        // Same Busy and exception handling as Connect, but with no server config.
        try { res = Engine.ConnectDirect(); } catch (Exception e) { res = new ConnectResult(false, null, false, false, null, e.Message); }
        finally { Engine.Busy = null; }
        if (res.Ok)
        {
            Log.Write("فعال شد: بازی از اینترنت خودت می‌رود؛ ضدلگ‌های این سیستم و ثبت پینگ مسابقه روشن است");
            Toast("ضدلگ فعال شد (اینترنت مستقیم)", "ok");
            var geo = Engine.FetchGeo();
            Log.Write("آیپی اینترنت: " + (geo != null ? $"{geo.Country} ({geo.Cc}) · {geo.Ip}" : "نامشخص"));
        }
        else { Log.Write("خطا: " + res.Error); Toast("فعال نشد؛ گزارش را ببین", "error"); }
    }

    void Disconnect()
    {
        Engine.Busy = "در حال قطع…";
        Log.Write("قطع اتصال…");
        // If Engine.Disconnect throws, Busy is still cleared, the exception goes to the caller,
        // and "done" is not logged.
        try { Engine.Disconnect(); }
        finally { Engine.Busy = null; }
        Log.Write("قطع شد");
        _accountAt = DateTime.MinValue;
    }

    /// <summary>آن سرور به جای حالت فعال می‌نشیند؛ اگر در حال اتصال بودیم با همان مسیر باز می‌گردیم</summary>
    public bool SelectServer(string id)
    {
        var choice = Choices().FirstOrDefault(c => c.Id == id);
        // Unknown ids and calls during a running operation are rejected without changing the
        // preference.
        if (choice == null || Engine.Busy != null) return false;
        Prefs.ActiveServer = id;
        Prefs.Save();
        // Reconnects only when a non-direct tunnel is up to a different server; otherwise the
        // choice is saved for the next connect.
        if (Engine.State.Up && Engine.State.Mode != "direct" && Engine.State.ServerId != id)
        {
            Log.Write("سرور: " + choice.Name + " (اتصال دوباره)");
            Bg(Connect);
        }
        else Toast("سرور " + choice.Name + " انتخاب شد", "ok");
        return true;
    }

    public void SetMode(string mode)
    {
        Engine.SetMode(mode);
        // Prefs is the engine's own instance, so reading Mode after SetMode reports the stored
        // mode.
        var persian = Prefs.Mode == "direct" ? "اینترنت مستقیم (بدون سرور)" : "با سرور (تونل AmneziaWG)";
        Log.Write("مسیر ترجیحی: " + persian + (Engine.State.Up ? " (از اتصال بعدی)" : ""));
    }

    public void SetAutoconnect(bool on) { Prefs.Autoconnect = on; Prefs.Save(); }

    public void SetWifiGuard(bool on)
    {
        Prefs.WifiGuard = on;
        Prefs.Save();
        Log.Write("جلوگیری از لگ وای‌فای در مسابقه: " + (on ? "روشن" : "خاموش"));
    }

    public void SetGamePriority(bool on)
    {
        Prefs.GamePriority = on;
        Prefs.Save();
        Log.Write("اولویت بالای بازی: " + (on ? "روشن (از اجرای بعدی بازی)" : "خاموش"));
    }

    public void SetFec(bool on)
    {
        Log.Write("FEC " + (on ? "روشن" : "خاموش") + "…");
        Bg(() =>
        {
            // No toast when nothing changed. Success needs the change applied with the resulting
            // state equal to the request; asking for FEC on a server without it gets its own
            // warning.
            var (applied, ok, changed) = Engine.SetFec(on);
            if (!changed) return;
            var matches = applied && ok == on;
            Toast(matches
                ? (on ? "FEC فعال شد" : "FEC خاموش شد")
                : (on && !ok && applied
                    ? "این سرور/کانفیگ FEC ندارد؛ اتصال بدون FEC ادامه دارد"
                    : "تغییر FEC ناموفق بود؛ اتصال بدون FEC ادامه دارد"),
                matches ? "ok" : "warn");
        });
    }

    /// <summary>پینگ و سرعت؛ مسیر (تونل/مستقیم) از خود اتصال گرفته می‌شود و داخل قفل حالت به‌دست نمی‌آید</summary>
    public (PingResult? result, string? err) PingAndSpeed(Action<SpeedUpdate> progress)
    {
        // پینگ بدون وجود سرور/کانفیگ وارد شده هم کار می‌کند (مسیر مستقیم و مسیر تونل)
        var direct = Engine.State.Up ? Engine.State.Mode == "direct" : Direct;
        // A live connection sets the route and server IP; otherwise the preference and active
        // choice do. Direct mode needs no server.
        var serverIp = Engine.State.Up ? Engine.State.ServerIp : ActiveChoice()?.Host;
        if (!direct && string.IsNullOrEmpty(serverIp)) return (null, SignedIn
            ? "اول یک سرور انتخاب کن"
            : "اول وارد حسابت شو یا مسیر «بدون سرور» را انتخاب کن");
        PingResult r;
        // A ping failure returns as an error; speed-test failures instead leave Down or Up null.
        try { r = direct ? Engine.PingTestDirect() : Engine.PingTest(serverIp!); }
        catch (Exception e) { return (null, e.Message); }
        progress(new SpeedUpdate("ping", r));
        Log.Write($"پینگ {(r.Tunnel ? "داخل تونل" : "بدون تونل")}{(r.Target != null ? $" تا {r.Target}" : "")}: {(r.Ms != null ? $"{r.Ms} ms" : "بدون پاسخ")}");
        // مسیر سرعت همیشه از خود حالت اتصال گرفته می‌شود نه از پرچم انتخابیِ قبل از اتصال
        int? socksPort = Engine.State.ServerId == "imported" ? Engine.SpeedProxyPort : null;
        r = r with { SpeedTunnel = socksPort != null };
        using var http = SpeedTest.Client(socksPort);
        var down = SpeedTest.Download(http, SpeedDuration, v => progress(new SpeedUpdate("down", r with { Down = v })));
        // Rounded to one decimal, so 47.263 Mbps is stored as 47.3.
        r = r with { Down = down is null ? null : Math.Round(down.Value, 1) };
        progress(new SpeedUpdate("down-done", r));
        var up = SpeedTest.Upload(http, SpeedDuration, v => progress(new SpeedUpdate("up", r with { Up = v })));
        r = r with { Up = up is null ? null : Math.Round(up.Value, 1) };
        Log.Write($"سرعت {(socksPort != null ? "داخل تونل" : "بدون تونل")}: دانلود {(r.Down != null ? $"{r.Down} Mbps" : "ناموفق")}، آپلود {(r.Up != null ? $"{r.Up} Mbps" : "ناموفق")}");
        Prefs.LastPing = r;
        Prefs.Save();
        // The progress stages come in this order: ping, down (repeated), down-done, up (repeated),
        // done. The whole test runs on the caller's thread for about two SpeedDuration periods
        // plus the ping.
        progress(new SpeedUpdate("done", r));
        return (r, null);
    }

    // ---------- کش‌های محلی (قطعی سایت داده‌ی آخر را رد نمی‌کند) ----------

    static string PlansCache => Path.Combine(Paths.Data, "plans.json");
    static string TutorialsCache => Path.Combine(Paths.Data, "tutorials.json");
    static string MediaCache => Path.Combine(Paths.Local, "cache", "media");

    public async Task<(PlansInfo? plans, bool stale, string? error)> LoadPlans()
    {
        try
        {
            // On success the cache is refreshed; on an ApiException the cached copy is returned
            // with stale set to true, or null if there is no cache.
            var plans = await Task.Run(() => Api.Plans()).ConfigureAwait(false);
            SaveCache(PlansCache, PlansToJson(plans));
            return (plans, false, null);
        }
        catch (ApiException e)
        {
            var cached = ReadCache(PlansCache);
            return cached is null ? (null, false, e.Message) : (PlansInfo.Parse(cached), true, e.Message);
        }
    }

    static JsonObject PlansToJson(PlansInfo p) => new()
    {
        ["purchaseEnabled"] = p.PurchaseEnabled, ["termsUrl"] = p.TermsUrl,
        ["plans"] = new JsonArray(p.Plans.Select(x => (JsonNode)new JsonObject
        {
            ["id"] = x.Id, ["slug"] = x.Slug, ["name"] = x.Name, ["tier"] = x.Tier,
            ["priceToman"] = x.PriceToman, ["trafficBytes"] = x.TrafficBytes, ["days"] = x.Days,
            ["description"] = x.Description, ["imageUrl"] = x.ImageUrl,
        }).ToArray()),
    };

    public async Task<(List<TutorialInfo>? tutorials, bool stale, string? error)> LoadTutorials()
    {
        try
        {
            var items = await Task.Run(() => Api.Tutorials()).ConfigureAwait(false);
            // Cache write failures are ignored inside SaveCache, so a read-only data folder does
            // not fail the load.
            SaveCache(TutorialsCache, new JsonObject
            {
                ["tutorials"] = new JsonArray(items.Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Id, ["title"] = t.Title, ["kind"] = t.Kind, ["body"] = t.Body,
                    ["mediaUrl"] = t.MediaUrl, ["platform"] = t.Platform, ["updatedAt"] = t.UpdatedAt,
                }).ToArray()),
            });
            return (items, false, null);
        }
        catch (ApiException e)
        {
            var cached = ReadCache(TutorialsCache);
            return cached is null ? (null, false, e.Message) : (TutorialInfo.ParseList(cached), true, e.Message);
        }
    }

    /// <summary>تصویر با کش محلی: دانلود تنها یک‌بار، حداکثر ۵ مگابایت</summary>
    public async Task<byte[]?> Image(string url)
    {
        // A URL rejected by Api.SiteUrl returns null without any download.
        var abs = Api.SiteUrl(url);
        if (abs is null) return null;
        // The cache file name is the first 32 hex characters of the SHA-256 of the absolute URL,
        // so the same image always maps to the same file.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(abs)))[..32];
        var file = Path.Combine(MediaCache, key);
        // A read error falls through to a fresh download.
        try { if (File.Exists(file)) return await File.ReadAllBytesAsync(file).ConfigureAwait(false); } catch (IOException) { }
        // The download limit is 5 × 1024 × 1024 = 5,242,880 bytes. A null result is not cached, so
        // it is tried again next time.
        var data = await Api.Download(abs, 5 * 1024 * 1024L).ConfigureAwait(false);
        if (data is null) return null;
        // Write errors are ignored, and the downloaded bytes are still returned.
        try { Directory.CreateDirectory(MediaCache); await File.WriteAllBytesAsync(file, data).ConfigureAwait(false); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return data;
    }

    /// <summary>نشانی کامل پیوست‌ها (تصاویر و فیلم)</summary>
    public string? MediaUrl(string? url) => Api.SiteUrl(url);

    static void SaveCache(string path, JsonNode data)
    {
        try { JsonFile.Write(path, data, false); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    static JsonNode? ReadCache(string path) => JsonFile.Read(path);

    // ---------- تیکت‌ها ----------

    async Task<(T? value, ApiException? error)> WithToken<T>(Func<string, Task<T>> call)
    {
        string? token;
        lock (_acctLock) token = _acct?.Token;
        // With no token, a local 401 error is returned without calling the API or TokenRejected.
        if (token == null) return (default, new ApiException(401, "unauthorized", "اول وارد حسابت شو", null));
        try { return (await call(token).ConfigureAwait(false), null); }
        catch (ApiException e)
        {
            // A 401 from the API clears the account; other ApiExceptions are returned unchanged,
            // and non-API exceptions go to the caller.
            if (e.Status == 401) TokenRejected();
            return (default, e);
        }
    }

    public Task<(TicketList? value, ApiException? error)> Tickets() => WithToken(t => Api.Tickets(t));
    public Task<(TicketThread? value, ApiException? error)> Ticket(string id) => WithToken(t => Api.Ticket(t, id));
    /// <summary>
    /// Subject and message are trimmed before sending; replies are trimmed too.
    /// </summary>
    public Task<(TicketThread? value, ApiException? error)> CreateTicket(string subject, string message) =>
        WithToken(t => Api.CreateTicket(t, subject.Trim(), message.Trim()));
    public Task<(TicketInfo? value, ApiException? error)> ReplyTicket(string id, string message) =>
        WithToken(t => Api.Reply(t, id, message.Trim()));
    public Task<(TicketInfo? value, ApiException? error)> CloseTicket(string id) => WithToken(t => Api.CloseTicket(t, id));

    public bool IsLive(string name)
    {
        var l = Recorder.Live;
        // True only while the recorder is actively writing a file with exactly this name.
        return l != null && l.Active && l.File == name;
    }

    /// <summary>بازکردن نشانی در مرورگر با برنامهٔ پیش‌فرض؛ فقط نشانی‌های HTTP/HTTPS و دقیقاً خود نشانی</summary>
    public static void OpenUrl(string url)
    {
        // Only http and https prefixes, matched case-insensitively, are opened; anything else is
        // silently ignored.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return;
        // UseShellExecute hands the URL to the system's default handler.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}
