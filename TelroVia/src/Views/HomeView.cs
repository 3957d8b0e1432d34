/*
 * Drives the home screen: connection state, server picker, usage and subscription cards,
 * connection details, preferred route, anti-lag switches, gamepad battery and the ping/speed test.
 * Render reads the shared snapshot `_w.S`, plus `_w.PendingBusy` and `_w.Svc.Prefs`, and rewrites
 * the controls on each call. It runs from OnState, from UsageTrack resizes and from Power_Click.
 * While it writes, `_rendering` is set so that selection and check handlers fired by its own
 * writes don't push changes back to the service. User actions call service methods on background
 * tasks, and power and server changes then await `_w.Poll`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

public sealed partial class HomeView : UserControl, IView
{
    public string Title => "";
    private readonly MainWindow _w;
    /// <summary>
    /// True only during Render, so that handlers raised by its own writes to controls return early.
    /// </summary>
    private bool _rendering;
    /// <summary>
    /// One brush shared by the ring, power icon and title in the constructor, so animating its
    /// Color in SetVisual recolors all three together; it starts at OffColor.
    /// </summary>
    private readonly SolidColorBrush _state = new(OffColor);

    /// <summary>
    /// State colors picked by SetVisual: OnColor for "on", WarnColor for "busy", OffColor for any
    /// other value.
    /// </summary>
    private static readonly Color OnColor = Color.FromRgb(0x22, 0xC5, 0x5E);
    private static readonly Color OffColor = Color.FromRgb(0xEF, 0x44, 0x44);
    private static readonly Color WarnColor = Color.FromRgb(0xF5, 0x9E, 0x0B);

    /// <summary>
    /// Hints keyed by the preferred mode values "awg" and "direct", which are also the mode radio
    /// buttons' Tag values; unknown keys yield an empty hint through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> ModeHints = new()
    {
        ["awg"] =
            "ترافیک eFootball و Steam از تونل AmneziaWG به سرور ترکیه می‌رود و بقیه‌ی برنامه‌ها از اینترنت خودت؛ " +
            "اگر پورت اصلی بسته باشد، پورت‌های جایگزین خودکار امتحان می‌شوند",
        ["direct"] =
            "بدون سرور ترکیه: بازی از اینترنت خودت می‌رود و فقط ضدلگ‌های این سیستم (وای‌فای، اولویت بازی، هشدار ترافیک سنگین) " +
            "و ثبت پینگ مسابقه فعال است. حجمی هم مصرف نمی‌شود",
    };

    // ─── lifecycle ──────────────────────────────────────────────────────────────

    public HomeView(MainWindow w)
    {
        _w = w;
        // Must run before the named elements below are touched, since they are created here.
        InitializeComponent();
        Ring.Stroke = _state;
        PowerIcon.Foreground = _state;
        StateTitle.Foreground = _state;

        // Press feedback: the button shrinks to 0.97 on press and returns to 1 on release or when
        // the pointer leaves mid-press.
        Power.PreviewMouseLeftButtonDown += (_, _) => PressScale(0.97);
        Power.PreviewMouseLeftButtonUp += (_, _) => PressScale(1);
        Power.MouseLeave += (_, _) => PressScale(1);
        // A disabled button shows its face at half opacity.
        Power.IsEnabledChanged += (_, _) => PowerFace.Opacity = Power.IsEnabled ? 1 : 0.5;
        // Hover widens the glow blur to 80, and leaving eases it back to 60.
        Power.MouseEnter += (_, _) => PowerGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Anim(80, 0.15));
        Power.MouseLeave += (_, _) => PowerGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, Anim(60, 0.15));
        // The usage fill width is computed from UsageTrack.ActualWidth, so a resize needs a fresh
        // Render to keep the fill proportional.
        UsageTrack.SizeChanged += (_, _) => Render();
    }

    /// <summary>
    /// Builds a new ease-out animation with only a target and no start value, so an interrupted
    /// animation continues from the current value instead of jumping.
    /// </summary>
    private static DoubleAnimation Anim(double to, double sec) =>
        new(to, TimeSpan.FromSeconds(sec)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

    private void PressScale(double s)
    {
        // Both axes get the same target so the button scales uniformly.
        PowerScale.BeginAnimation(ScaleTransform.ScaleXProperty, Anim(s, 0.15));
        PowerScale.BeginAnimation(ScaleTransform.ScaleYProperty, Anim(s, 0.15));
    }

    /// <summary>
    /// Shows the version line and the last stored ping result, labelled as an earlier test because
    /// fresh is false.
    /// </summary>
    public void Init(string version, PingResult? last)
    {
        Version.Text = $"TelroVia {version} · Windows";
        ShowPing(last, false);
    }

    // ─── visual state (رنگ ترافیک‌لایت + چرخش/تنفس) ───────────────────────────

    private string _visual = "";

    private void SetVisual(string v)
    {
        // Render calls this on every pass; returning when the state is unchanged keeps the 240 ms
        // color fade and the looping animations from restarting each time.
        if (v == _visual) return;
        _visual = v;
        // Any value other than "on" or "busy" maps to OffColor.
        var target = v switch { "on" => OnColor, "busy" => WarnColor, _ => OffColor };
        var anim = new ColorAnimation(target, TimeSpan.FromMilliseconds(240));
        _state.BeginAnimation(SolidColorBrush.ColorProperty, anim);
        foreach (var g in new[] { PowerGlow, RingGlow, IconGlow })
            g.BeginAnimation(DropShadowEffect.ColorProperty, new ColorAnimation(target, TimeSpan.FromMilliseconds(240)));

        // Passing null removes the looping animations of the previous state, so no spin or
        // breathing is left running; the branches below restart only what the new state needs.
        RingGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty, null);
        RingGlow.BeginAnimation(DropShadowEffect.OpacityProperty, null);
        BusyRotate.BeginAnimation(RotateTransform.AngleProperty, null);
        // Busy swaps the static ring for the rotating BusyRing; Hidden rather than Collapsed keeps
        // both taking the same layout space.
        Ring.Visibility = v == "busy" ? Visibility.Hidden : Visibility.Visible;
        BusyRing.Visibility = v == "busy" ? Visibility.Visible : Visibility.Hidden;

        if (v == "busy")
        {
            // One full turn every 0.9 s, repeated until the next state change clears it.
            BusyRotate.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else if (v == "on")
        {
            // Breathing glow while connected: blur 22 to 34 and opacity 0.4 to 0.75, each taking
            // 1.6 s and reversing, so one full cycle lasts 3.2 s.
            RingGlow.BeginAnimation(DropShadowEffect.BlurRadiusProperty,
                new DoubleAnimation(22, 34, TimeSpan.FromSeconds(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
            RingGlow.BeginAnimation(DropShadowEffect.OpacityProperty,
                new DoubleAnimation(0.4, 0.75, TimeSpan.FromSeconds(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        }
    }

    // ─── server picker ──────────────────────────────────────────────────────────

    private string _serverSig = "";

    /// <summary>
    /// Joins the name with either the offline label or, for an online server with a known ping, the
    /// formatted milliseconds; an online server without a ping shows just its name.
    /// </summary>
    private static string ChoiceText(ServerChoice c)
    {
        var parts = new List<string> { c.Name };
        if (!c.Online) parts.Add("خاموش");
        else if (c.PingMs is { } ms) parts.Add(Fmt.Ms(ms));
        return string.Join(" · ", parts);
    }

    private void SetServers(List<ServerChoice> list, string active)
    {
        // Signature of every server's id and visible text plus the active id, shaped like "a,Name
        // · 40 ms|b,Other#a"; any change in name, online state, ping text or active server forces
        // a rebuild.
        var sig = string.Join("|", list.Select(s => $"{s.Id},{ChoiceText(s)}")) + "#" + active;
        if (sig == _serverSig) return; // مقدار را پاک یا نو نساز که کرسر عقب نپرد
        _serverSig = sig;
        // Clearing and refilling raises SelectionChanged; ServerSelect_Changed ignores it because
        // Render has set `_rendering` before calling here.
        ServerSelect.Items.Clear();
        // A placeholder with an empty Tag, which the change handler skips.
        if (list.Count == 0) ServerSelect.Items.Add(new ComboBoxItem { Content = "سروری نیست", Tag = "" });
        foreach (var c in list)
        {
            // An offline server stays selectable only if it is an imported config.
            var it = new ComboBoxItem { Content = ChoiceText(c), Tag = c.Id, IsEnabled = c.Online || c.Imported };
            ServerSelect.Items.Add(it);
            if (c.Id == active) ServerSelect.SelectedItem = it;
        }
        // When the active id matches no entry, the first item is selected for display only; no
        // service call follows, since `_rendering` is set.
        if (ServerSelect.SelectedIndex < 0) ServerSelect.SelectedIndex = 0;
    }

    private async void ServerSelect_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Skips selections made by Render itself; only user picks reach the service.
        if (_rendering) return;
        if (ServerSelect.SelectedItem is ComboBoxItem { Tag: string id } && id != "")
        {
            // The service call runs off the UI thread, then Poll is awaited to fetch the updated
            // state.
            await Task.Run(() => _w.Svc.SelectServer(id));
            await _w.Poll();
        }
    }

    // ─── render ─────────────────────────────────────────────────────────────────

    public void OnState() => Render();

    public void Render()
    {
        var s = _w.S;
        // Nothing is drawn until a first state snapshot exists.
        if (s == null) return;
        var c = s.Status;
        // A busy label from the service takes precedence over the local one Power_Click sets
        // before the service reports.
        var busyKind = s.Busy ?? _w.PendingBusy;
        var direct = _w.Svc.Direct;
        // While connected, the live connection's mode decides; while disconnected, the current
        // Direct setting does.
        var viaDirect = c.Up ? c.Mode == "direct" : direct;
        var active = s.Servers.FirstOrDefault(x => x.Id == s.Active);
        // An identity is either a signed-in account or an imported config name.
        var hasIdentity = s.SignedIn || s.ImportedName != null;

        // Set for the whole pass; the finally block clears it even if a step throws.
        _rendering = true;
        try
        {
            // Busy outranks connected, so a disconnect in progress shows the busy look rather than
            // "on".
            SetVisual(busyKind != null ? "busy" : c.Up ? "on" : "off");

            // The banner shows exactly when `s.Admin` is false.
            AdminBanner.Visibility = s.Admin ? Visibility.Collapsed : Visibility.Visible;
            SignInCard.Visibility = hasIdentity ? Visibility.Collapsed : Visibility.Visible;
            if (s.Update is { } u)
            {
                UpdateBanner.Visibility = Visibility.Visible;
                UpdateText.Text = $"نسخه‌ی جدید TelroVia ({Fmt.Iso(u.Version)}) آماده است";
            }
            else UpdateBanner.Visibility = Visibility.Collapsed;

            // Enabled only with Admin, when not busy, and when there is something to do: an active
            // server, direct mode, or an existing connection to drop.
            Power.IsEnabled = s.Admin && busyKind == null && (active != null || direct || c.Up);

            SetServers(s.Servers, s.Active);
            ServerSelect.IsEnabled = busyKind == null && s.Servers.Count > 0;

            // وضعیت
            string title, sub;
            // In the busy case the title is the busy label itself, with the route or server name
            // below.
            if (busyKind != null) { title = busyKind; sub = viaDirect ? "اینترنت مستقیم" : active?.Name ?? ""; }
            else if (c.Up)
            {
                // Only an explicit Healthy of false shows the recovering title; null counts as
                // healthy.
                title = viaDirect ? "ضدلگ فعال" : c.Healthy is false ? "متصل (در حال بازیابی…)" : "متصل";
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(c.ServerName)) parts.Add(c.ServerName!);
                // Elapsed seconds since c.Since, e.g. a Since 90 seconds ago gives Fmt.Dur(90),
                // then passed through Fmt.Iso.
                if (c.Since is { } since) parts.Add(Fmt.Iso(Fmt.Dur(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - since)));
                sub = string.Join(" · ", parts);
            }
            else
            {
                title = "قطع";
                // The disconnected subtitle is chosen in order: direct route, then an active
                // server, then an identity with no servers, else the sign-in prompt.
                sub = viaDirect ? "روشنش کن تا ضدلگ روی اینترنت خودت فعال شود"
                    : active != null ? "بازی از مسیر عادی می‌رود؛ برای اتصال دکمه را بزن"
                    : hasIdentity ? "سروری در دسترس نیست؛ کمی بعد دوباره امتحان کن"
                    : "اول وارد حسابت شو، یا مسیر «بدون سرور» را انتخاب کن";
            }
            StateTitle.Text = title;
            StateSub.Text = sub;

            RenderUsage(s, active);
            RenderSubscription(s, active);

            string mode = "—";
            if (c.Up)
            {
                // Checked in order: direct, FEC with its port, FEC suspended, then plain AmneziaWG
                // with its port.
                mode = c.Mode == "direct" ? "اینترنت مستقیم (بدون سرور)"
                    : c.Fec ? $"AmneziaWG + FEC (UDP {c.FecPort})"
                    : c.FecSuspended ? "AmneziaWG (FEC موقتاً خاموش)"
                    : $"AmneziaWG (UDP {c.Port})";
                // For AmneziaWG the routing scope is appended: "all" means all traffic, anything
                // else means game and Steam only.
                if (c.Mode == "awg") mode = Fmt.Iso(mode) + (c.Routing == "all" ? " · همه‌ی ترافیک" : " · فقط بازی و Steam");
            }
            DMode.Text = mode;
            // Handshake age and byte counters apply only to a live AmneziaWG connection; otherwise
            // a dash.
            DHandshake.Text = c.Up && c.Mode == "awg" ? (c.HandshakeAge is not null ? $"{c.HandshakeAge} ثانیه پیش" : "هنوز انجام نشده") : "—";
            DRxTx.Text = c.Up && c.Mode == "awg" ? Fmt.Iso($"{Fmt.Bytes(c.Rx)} / {Fmt.Bytes(c.Tx)}") : "—";

            var usage = s.Usage;
            DUsage.Text = $"امروز {Fmt.Size(usage.Today)} · این ماه {Fmt.Size(usage.Month)} " +
                          $"(دریافت {Fmt.Size(usage.MonthRx)}، ارسال {Fmt.Size(usage.MonthTx)})";

            // Flagged when the game is running and some of its connections bypass the tunnel.
            bool broken = c.Game > 0 && c.Bypass > 0;
            DGame.Foreground = broken ? (Brush)FindResource("Warn") : (Brush)FindResource("Muted");
            DGame.Text = broken ? $"هشدار: {c.Bypass} اتصال بازی خارج از تونل است؛ بازی را ببند و دوباره اجرا کن (اول وصل شو، بعد بازی را باز کن)"
                : c.Game > 0 ? (c.Up && c.Mode != "direct" ? "در حال اجرا · ترافیکش از تونل می‌رود" : "در حال اجرا · بدون تونل")
                : "اجرا نشده";

            var geo = c.Geo;
            // While connected without geo data yet it shows a checking message; the city part is
            // left out when City is empty.
            DGeo.Text = c.Up ? geo != null ? Fmt.Iso($"{geo.Country} ({geo.Cc}){(geo.City != "" ? " · " + geo.City : "")} · {geo.Ip}") : "در حال بررسی…" : "—";

            // ثبت پینگ مسابقه — محض اطلاع، کنترل نیست
            var live = s.Live;
            // Match recording is informational; this row only reflects state and changes nothing.
            if (live.Active)
            {
                DMatch.Text = $"در حال ثبت · دقیقه {Fmt.Dur(live.Elapsed)}" + (live.Last?.MatchPing is { } mp ? $" · پینگ {Fmt.Ms(mp)}" : "");
                DMatch.Foreground = (Brush)FindResource("On");
                DMatch.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                DMatch.Foreground = (Brush)FindResource("Muted");
                DMatch.FontWeight = FontWeights.Normal;
                DMatch.Text = s.Matches > 0 ? $"در هر مسابقه خودکار ثبت می‌شود · {s.Matches} مسابقه ثبت شده" : "در هر مسابقه خودکار ثبت می‌شود (هنوز مسابقه‌ای ثبت نشده)";
            }

            // مسیر اتصال
            var prefs = _w.Svc.Prefs;
            // The radio buttons show the saved preference, not the route of the current
            // connection.
            var preferred = prefs.Mode;
            ModeAwg.IsChecked = preferred == "awg";
            ModeDirect.IsChecked = preferred == "direct";
            bool imported = active is { Imported: true };
            // A missing ImportedRouting counts as "all".
            bool importedAll = imported && (prefs.ImportedRouting ?? "all") == "all";
            // While connected, a suffix notes the change takes effect from the next connection.
            ModeHintText.Text = ModeHint(preferred, importedAll) + (c.Up ? " — از اتصال بعدی اعمال می‌شود" : "");
            RoutingRow.Visibility = imported ? Visibility.Visible : Visibility.Collapsed;
            if (imported)
            {
                bool all = (prefs.ImportedRouting ?? "all") == "all";
                RouteAll.IsChecked = all;
                RouteGame.IsChecked = !all;
                RoutingHint.Text = (all
                    ? "همه‌ی برنامه‌های این کامپیوتر از سرور ترکیه می‌روند (مرورگر، دانلودها و…)"
                    : "فقط eFootball و Steam از تونل می‌روند؛ بقیه‌ی برنامه‌ها از اینترنت خودت")
                    + (c.Up ? " — از اتصال بعدی اعمال می‌شود" : "");
            }

            // ضدلگ
            SwFec.IsChecked = prefs.Fec;
            // The full FEC description appears when the active config has FEC or no server is
            // active; otherwise a note that this config connects without it.
            FecSub.Text = (s.ActiveHasFec || active == null)
                ? "هر بسته ۳ بار ارسال می‌شود؛ لگ ناشی از loss وای‌فای/ISP را حذف می‌کند"
                : "این کانفیگ FEC ندارد؛ اتصال بدون FEC برقرار می‌شود";
            SwAuto.IsChecked = prefs.Autoconnect;
            SwWifi.IsChecked = prefs.WifiGuard;
            SwPriority.IsChecked = prefs.GamePriority;

            // باتری
            PadCard.Visibility = s.Pads.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (s.Pads.Count > 0)
            {
                // The pad with the lowest Level is shown; MinBy is safe here because the list was
                // just checked as non-empty.
                var pad = s.Pads.MinBy(x => x.Level)!;
                // Lit bars: 4 for a wired pad, otherwise Level + 1, e.g. level 1 lights 2 bars;
                // Math.Min below caps it at 4.
                int on = pad.Wired ? 4 : pad.Level + 1;
                string[] levels = { "خیلی کم", "کم", "متوسط", "پر" };
                // A level outside 0 to 3 shows the prefix with no label.
                PadSub.Text = pad.Wired ? "سیمی (شارژ نمی‌خواهد)" : "باتری: " + (pad.Level is >= 0 and < 4 ? levels[pad.Level] : "");
                // A wireless pad at level 1 or below is drawn in the Off color.
                bool low = !pad.Wired && pad.Level <= 1;
                var col = (Brush)FindResource(low ? "Off" : "On");
                var dim = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x2C));
                // Each child of BatteryBars is cast to Border; bars at index below the lit count
                // get the color, the rest the dim brush.
                for (int i = 0; i < BatteryBars.Children.Count; i++)
                    ((Border)BatteryBars.Children[i]).Background = i < Math.Min(4, on) ? col : dim;
            }
        }
        finally { _rendering = false; }
    }

    /// <summary>
    /// The AmneziaWG hint changes when an imported config routes all traffic, since then the whole
    /// machine goes through the tunnel.
    /// </summary>
    private static string ModeHint(string mode, bool importedAll) =>
        mode == "awg" && importedAll
            ? "همه‌ی ترافیک این کامپیوتر از تونل AmneziaWG به سرور ترکیه می‌رود؛ اگر پورت اصلی بسته باشد، پورت‌های جایگزین خودکار امتحان می‌شوند"
            : ModeHints.GetValueOrDefault(mode, "");

    private void RenderUsage(AppState s, ServerChoice? active)
    {
        // An imported config gets a fixed card with no progress bar or dashboard button, because
        // its cap is set on the server.
        if (active is { Imported: true })
        {
            UsageCard.Visibility = Visibility.Visible;
            UsageIcon.Kind = "key";
            UsageTitle.Text = s.ImportedName is { } n ? $"کانفیگ «{n}»" : "کانفیگ واردشده";
            UsageSub.Text = "سقف حجم این کانفیگ را ادمین روی سرور تعیین کرده";
            UsageTrack.Visibility = Visibility.Collapsed;
            UsageNote.Text = "مصرف اینترنت این کامپیوتر پایین‌تر در «جزئیات اتصال» هست.";
            BtnDashboard.Visibility = Visibility.Collapsed;
            return;
        }
        // Signed out without an imported config: no usage card.
        if (!s.SignedIn) { UsageCard.Visibility = Visibility.Collapsed; return; }

        UsageCard.Visibility = Visibility.Visible;
        UsageIcon.Kind = "package";
        BtnDashboard.Visibility = Visibility.Visible;
        UsageTrack.Visibility = Visibility.Visible;

        var t = s.Account?.Traffic;
        // Account details still loading: the bar is emptied and the note cleared until the next
        // Render.
        if (t == null)
        {
            UsageTitle.Text = "بسته‌ی ترافیک";
            UsageSub.Text = "در حال گرفتن اطلاعات حساب…";
            UsageFill.Width = 0;
            UsageNote.Text = "";
            return;
        }
        // Used share of the quota, clamped to 0..1, e.g. 8 GB of 10 GB gives 0.8; a zero total
        // gives 0 rather than dividing.
        double ratio = t.TotalBytes > 0 ? Math.Clamp((double)t.UsedBytes / t.TotalBytes, 0, 1) : 0;
        UsageFill.Width = Math.Max(0, UsageTrack.ActualWidth * ratio);
        // Any non-active status or a ratio of 0.95 or more uses Off, 0.8 or more uses Warn, else
        // the brand gradient; 0.8 turns Warn, 0.96 turns Off.
        UsageFill.Background = (Brush)FindResource(t.Status != "active" || ratio >= 0.95 ? "Off" : ratio >= 0.8 ? "Warn" : "BrandGradient");
        UsageTitle.Text = t.Status switch
        {
            "active" => "بسته‌ی ترافیک فعال",
            "exhausted" => "حجم بسته تمام شده",
            "expired" => "مهلت بسته تمام شده",
            _ => "بسته‌ی فعالی نداری",
        };
        UsageSub.Text = t.TotalBytes > 0
            ? $"{Fmt.Size(t.UsedBytes)} از {Fmt.Size(t.TotalBytes)} مصرف شده · {Fmt.Size(t.RemainingBytes)} باقی‌مانده"
            : "حجمی برای این حساب ثبت نشده";
        // Active packages show their expiry, and the remaining day count only when it is positive;
        // other statuses take their message from AppService.TrafficMessage.
        if (t.Status == "active")
        {
            var d = Fmt.DaysUntil(t.ExpiresAt);
            UsageNote.Text = t.ExpiresAt == null ? "بدون تاریخ انقضا"
                : "اعتبار تا " + Fmt.WhenIso(t.ExpiresAt) + (d is > 0 ? $" ({Fmt.Iso(d.ToString())} روز دیگر)" : "");
        }
        else UsageNote.Text = AppService.TrafficMessage(t.Status);
    }

    private void RenderSubscription(AppState s, ServerChoice? active)
    {
        // Hidden when signed out or on an imported config; a null Subscription falls back to
        // SubscriptionInfo.None.
        if (!s.SignedIn || active is { Imported: true }) { SubCard.Visibility = Visibility.Collapsed; return; }
        SubCard.Visibility = Visibility.Visible;
        var sub = s.Account?.Subscription ?? SubscriptionInfo.None;
        // Three cases follow: active plan, a lapsed subscriber, and someone who never subscribed.
        SubIcon.Foreground = sub.Active ? Tiers.Brush(sub.PlanTier) : (Brush)FindResource("Muted");
        if (sub.Active)
        {
            SubTitle.Text = "اشتراک " + (sub.PlanName ?? Tiers.Name(sub.PlanTier));
            SubSub.Text = sub.ExpiresAt != null ? "فعال تا " + Fmt.WhenIso(sub.ExpiresAt) + " · پشتیبانی تیکتی فعال است" : "فعال · پشتیبانی تیکتی فعال است";
            BtnPlans.Content = "تمدید";
        }
        else if (sub.Subscriber)
        {
            SubTitle.Text = "اشتراکت تمام شده";
            SubSub.Text = "برای حجم و مهلت بیشتر، اشتراک تازه بگیر";
            BtnPlans.Content = "اشتراک‌ها";
        }
        else
        {
            SubTitle.Text = "اشتراک برنز، نقره‌ای یا طلایی";
            SubSub.Text = "حجم بیشتر و پشتیبانی تیکتی برای مشترک‌ها";
            BtnPlans.Content = "اشتراک‌ها";
        }
    }

    // ─── actions ────────────────────────────────────────────────────────────────

    private async void Power_Click(object sender, RoutedEventArgs e)
    {
        // The busy label is chosen from the current Up state and rendered at once, so the spinner
        // shows before the service reports.
        _w.PendingBusy = _w.S?.Status.Up == true ? "در حال قطع…" : "در حال اتصال…";
        Render();
        // The power toggle runs off the UI thread; PendingBusy is cleared only after Poll has
        // returned.
        await Task.Run(() => _w.Svc.Power());
        await _w.Poll();
        _w.PendingBusy = null;
    }

    private void MatchRow_Click(object sender, RoutedEventArgs e) => _w.Go("matches");
    private void SignIn_Click(object sender, RoutedEventArgs e) => _w.Go("login");
    private void Register_Click(object sender, RoutedEventArgs e) => AppService.OpenUrl(_w.Svc.SiteUrl("/register"));
    private void Import_Click(object sender, RoutedEventArgs e) => _w.Go("import");
    private void Plans_Click(object sender, RoutedEventArgs e) => _w.Go("plans");
    /// <summary>
    /// Prefers the dashboard URL supplied by the account and falls back to the site's dashboard
    /// path.
    /// </summary>
    private void Dashboard_Click(object sender, RoutedEventArgs e) => AppService.OpenUrl(_w.S?.Account?.DashboardUrl ?? _w.Svc.SiteUrl("/dashboard"));
    private void Update_Click(object sender, RoutedEventArgs e)
    {
        // An update URL starting with "http" opens as is; anything else is treated as a site path.
        if (_w.S?.Update is { } u) AppService.OpenUrl(u.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? u.Url : _w.Svc.SiteUrl(u.Url));
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores checks made by Render and any sender that isn't a RadioButton with a string Tag.
        if (_rendering || sender is not RadioButton { Tag: string mode }) return;
        // The preference is saved on a background task without waiting for it.
        _ = Task.Run(() => _w.Svc.SetMode(mode));
        // The hint updates right away instead of waiting for the next Render.
        ModeHintText.Text = ModeHints.GetValueOrDefault(mode, "") + (_w.S?.Status.Up == true ? " — از اتصال بعدی اعمال می‌شود" : "");
    }

    private void Routing_Checked(object sender, RoutedEventArgs e)
    {
        if (_rendering || sender is not RadioButton { Tag: string r }) return;
        // Saves the imported config's routing from the button's Tag on a background task.
        _ = Task.Run(() => _w.Svc.SetImportedRouting(r));
    }

    /// <summary>
    /// SetFec is called directly on the UI thread, while the switches below run their calls on
    /// background tasks.
    /// </summary>
    private void SwFec_Click(object sender, RoutedEventArgs e) => _w.Svc.SetFec(SwFec.IsChecked == true);
    /// <summary>
    /// The check state is read into a local first because WPF controls can be read only on the UI
    /// thread, not inside Task.Run.
    /// </summary>
    private void SwAuto_Click(object sender, RoutedEventArgs e) { bool on = SwAuto.IsChecked == true; _ = Task.Run(() => _w.Svc.SetAutoconnect(on)); }
    private void SwWifi_Click(object sender, RoutedEventArgs e) { bool on = SwWifi.IsChecked == true; _ = Task.Run(() => _w.Svc.SetWifiGuard(on)); }
    private void SwPriority_Click(object sender, RoutedEventArgs e) { bool on = SwPriority.IsChecked == true; _ = Task.Run(() => _w.Svc.SetGamePriority(on)); }

    // ─── تست پینگ و سرعت (زنده در کارت همین صفحه) ───────────────────────────────

    private bool _testing;

    private async void Ping_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a running test is ignored; the button is disabled as well.
        if (_testing) return;
        _testing = true;
        BtnPing.IsEnabled = false;

        // Placeholders are shown in every field until progress updates fill them.
        SetPingValue("…", false);
        SpeedRow.Visibility = Visibility.Visible;
        DownValue.Text = "…";
        UpValue.Text = "…";
        PingSub.Text = "در حال اندازه‌گیری پینگ";
        try
        {
            // The service reports progress from a worker thread; BeginInvoke queues OnSpeed on the
            // UI thread.
            var (result, err) = await Task.Run(() => _w.Svc.PingAndSpeed(u => Dispatcher.BeginInvoke(() => OnSpeed(u))));
            // A null result restores the last saved result and shows the service error or a
            // generic message.
            if (result == null)
            {
                ShowPing(_w.Svc.Prefs.LastPing, false);
                _w.Toast(err ?? "تست پینگ ناموفق بود", "warn");
                return;
            }
            ShowPing(result, true);
        }
        catch (Exception ex)
        {
            ShowPing(_w.Svc.Prefs.LastPing, false);
            _w.Toast("تست ناموفق بود: " + ex.Message, "warn");
        }
        finally { _testing = false; BtnPing.IsEnabled = true; }
    }

    private void OnSpeed(SpeedUpdate u)
    {
        // Updates queued by BeginInvoke can land after the test ends; they are dropped so they
        // can't overwrite the final result.
        if (!_testing) return;
        var r = u.Result;
        // Phases come in order ping, down, down-done, up; unknown phases are ignored.
        switch (u.Phase)
        {
            case "ping":
                if (r.Ms is { } ms) SetPingValue(Fmt.R(ms) + " ms", false);
                else SetPingValue("بدون پاسخ", true);
                PingSub.Text = "در حال اندازه‌گیری سرعت دانلود…";
                break;
            case "down":
                if (r.Down is { } d) DownValue.Text = Fmt.Mbps(d);
                break;
            case "down-done":
                DownValue.Text = r.Down is { } dd ? Fmt.Mbps(dd) : "ناموفق";
                PingSub.Text = "در حال اندازه‌گیری سرعت آپلود…";
                break;
            case "up":
                if (r.Up is { } up) UpValue.Text = Fmt.Mbps(up);
                break;
        }
    }

    /// <summary>نتیجه‌ی یک تست (تازه یا آخرین نتیجه‌ی ذخیره‌شده) در کارت پینگ</summary>
    private void ShowPing(PingResult? r, bool fresh)
    {
        // With no result the ping value and speed row are hidden and the subtitle cleared.
        if (r == null) { PingValue.Visibility = SpeedRow.Visibility = Visibility.Collapsed; PingSub.Text = ""; return; }
        if (r.Ms is { } ms) SetPingValue(Fmt.R(ms) + " ms", false);
        else SetPingValue("بدون پاسخ", true);
        // The speed row appears only when the result has a download or upload figure.
        bool speed = r.Down != null || r.Up != null;
        SpeedRow.Visibility = speed ? Visibility.Visible : Visibility.Collapsed;
        DownValue.Text = r.Down is { } d ? Fmt.Mbps(d) : "—";
        UpValue.Text = r.Up is { } u ? Fmt.Mbps(u) : "—";
        // The subtitle is built from when the test ran, whether ping went through the tunnel, the
        // target if any, and, when speeds exist, whether they went through the tunnel.
        PingSub.Text = (fresh ? "همین الان" : "آخرین تست: " + Fmt.When(r.Ts, true))
            + (r.Tunnel ? " · از تونل" : " · بدون تونل")
            + (r.Target is { } t ? " · تا " + Fmt.Iso(t) : "")
            + (speed ? (r.SpeedThroughTunnel ? " · سرعت از تونل" : " · سرعت بدون تونل") : "");
    }

    /// <summary>
    /// Makes the value visible; a no-response text uses the smaller font and the Off brush, a
    /// reading uses the On brush.
    /// </summary>
    private void SetPingValue(string text, bool none)
    {
        PingValue.Visibility = Visibility.Visible;
        PingValue.Text = text;
        PingValue.FontSize = none ? 20 : 32;
        PingValue.Foreground = (Brush)FindResource(none ? "Off" : "On");
    }
}
