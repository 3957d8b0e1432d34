/*
 * Shows the signed-in account. The constructor builds a card of name, identifier, device, traffic
 * and expiry text blocks plus dashboard and logout buttons, and Render fills those blocks from the
 * window's latest polled state. Opening the view or pressing refresh makes the service refresh the
 * account on a worker, then forces a poll whose OnState call renders again. Logout asks for
 * confirmation, signs out, polls and returns home with history cleared.
 */
using System.Windows;
using System.Windows.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>حسابِ متصل: وضعیت حجم از روی خودِ سرویس</summary>
public sealed class AccountView : UserControl, IView
{
    readonly MainWindow _w;
    readonly Button _logout;
    /// <summary>
    /// Kept as fields so Render can update the text in place without rebuilding the card.
    /// </summary>
    readonly TextBlock _name = new() { Style = Build.StyleOf("RowTitle") },
        _ident = new() { Style = Build.StyleOf("RowSub") },
        _device = new() { Style = Build.StyleOf("RowSub") },
        _traffic = new() { Style = Build.StyleOf("RowSub") },
        _expiry = new() { Style = Build.StyleOf("RowSub") };

    public AccountView(MainWindow w)
    {
        _w = w;
        var stack = new StackPanel();
        var identity = new StackPanel();
        identity.Children.Add(_name);
        identity.Children.Add(_ident);
        stack.Children.Add(Build.Card(
            Build.Row("user", identity, null, true, "Accent"),
            Line("phone", "این دستگاه", _device),
            Line("package", "حجم", _traffic),
            Line("refresh", "اعتبار", _expiry)));

        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 12, 0, 0) };
        var site = new Button { Style = Build.StyleOf("Btn"), Content = Build.IconText("external", "داشبورد سایت"),
            Margin = new Thickness(0, 0, 4, 0) };
        // Read at click time, so it uses the account's dashboard link from the latest state or
        // falls back to the site's dashboard path.
        site.Click += (_, _) => AppService.OpenUrl(w.S?.Account?.DashboardUrl ?? w.Svc.SiteUrl("/dashboard"));
        _logout = new Button { Style = Build.StyleOf("BtnDanger"), Content = Build.IconText("logout", "خروج از حساب"),
            Margin = new Thickness(4, 0, 0, 0) };
        _logout.Click += async (_, _) => await Logout();
        row.Children.Add(site);
        row.Children.Add(_logout);
        stack.Children.Add(row);
        stack.Children.Add(new TextBlock
        {
            Style = Build.StyleOf("Hint"),
            Text = "بسته\u200Cی بیشتر و فهرست دستگاه\u200Cها در داشبورد سایت است. با خروج، دسترسی این دستگاه روی سرورها هم حذف می\u200Cشود.",
        });
        Content = stack;
    }

    static Border Line(string icon, string title, TextBlock live)
    {
        var body = new StackPanel();
        body.Children.Add(Build.Title(title));
        body.Children.Add(live);
        return Build.Row(icon, body, null, false, "Muted");
    }

    public string Title => "حساب کاربری";
    public IReadOnlyList<TopAction> Actions =>
        [new TopAction("refresh", "به‌روزرسانی", () => _ = RefreshNow())];
    /// <summary>
    /// Renders the cached state at once, then refreshes without waiting.
    /// </summary>
    public void OnShown() { Render(); _ = RefreshNow(); }

    async Task RefreshNow()
    {
        await Task.Run(_w.Svc.RefreshAccount);
        // Polling afterwards loads the refreshed account into S, and Poll then calls OnState if
        // this view is still current.
        await _w.Poll();
    }

    public void OnState() => Render();

    void Render()
    {
        var s = _w.S;
        // Before the first poll there is no state, and the text blocks stay as they were.
        if (s == null) return;
        var a = s.Account;
        _name.Text = a?.FullName is { Length: > 0 } full ? full : "حساب TelroVia";
        _ident.Text = Fmt.Iso(a?.Identifier is { Length: > 0 } id ? id : s.Identifier ?? "");
        _device.Text = (a?.DeviceName ?? Environment.MachineName) + " · Windows";
        // Traffic figures appear only when the total is above zero; a null account means the data
        // is still loading, while an account with zero total means no package.
        if (a?.Traffic is { TotalBytes: > 0 } tr)
            _traffic.Text = $"{Fmt.Size(tr.UsedBytes)} از {Fmt.Size(tr.TotalBytes)} مصرف شده · {Fmt.Size(tr.RemainingBytes)} باقی‌مانده";
        else
            _traffic.Text = a == null ? "در حال گرفتن اطلاعات…" : "بسته‌ای ثبت نشده";
        // An active package shows its expiry date, or "no expiry date" when it has none; any other
        // status goes through TrafficMessage; with no traffic data at all a dash is shown.
        _expiry.Text = a?.Traffic is { } t
            ? (t.Status == "active"
                ? t.ExpiresAt == null ? "بدون تاریخ انقضا" : "تا " + Fmt.WhenIso(t.ExpiresAt)
                : AppService.TrafficMessage(t.Status))
            : "—";
    }

    async Task Logout()
    {
        if (!await _w.Confirm("از حساب خارج می‌شوی؟",
                "اگر با حسابت وصل باشی اتصال قطع می‌شود. برای ورود دوباره رمز لازم است.", "خروج")) return;
        // Disabled to block a second click during sign-out; finally re-enables it even if the
        // logout throws.
        _logout.IsEnabled = false;
        try
        {
            await Task.Run(_w.Svc.Logout);
            _w.Toast("از حساب خارج شدی", "ok");
            await _w.Poll();
            // GoHome clears history, so Back cannot return to this signed-out view.
            _w.GoHome();
        }
        finally { _logout.IsEnabled = true; }
    }
}
