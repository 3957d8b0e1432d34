/*
 * Hosts every screen of the app in one window: the constructor builds each view once under a name,
 * and Go swaps the named view into ViewHost while pushing the previous name onto a history stack
 * that Back, GoHome and PopHistory unwind. A one-second timer calls Poll, which fetches state off
 * the UI thread, stores it in S, shows its toasts and asks the home view and the current view to
 * redraw. The window also runs a side drawer, a single confirm dialog whose answer arrives as a
 * task, and Escape handling. Closing waits for the service to shut down before the window really
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using TelroVia.Views;

namespace TelroVia;

public partial class MainWindow : Window, IShell
{
    /// <summary>
    /// Views are created once and reused, so each keeps its state between visits; the keys are the
    /// names Go and the drawer button tags use, and an unknown key makes the indexer in Go throw.
    /// </summary>
    readonly Dictionary<string, UserControl> _views = [];
    readonly Stack<string> _history = new();
    readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly HomeView _home;
    readonly MatchView _match;
    readonly TicketView _ticket;
    /// <summary>
    /// Empty until the first Go, and Go only pushes a non-empty name, so the initial home never
    /// lands on the history stack.
    /// </summary>
    string _view = "";
    /// <summary>
    /// _polling stops a timer tick from starting a second Poll while an earlier one is still
    /// awaiting; _shutdownDone lets the second Close pass straight through OnClosing.
    /// </summary>
    bool _polling, _shutdownDone;
    /// <summary>
    /// Only one confirm dialog is pending at a time; a new Confirm settles the previous one as
    /// false.
    /// </summary>
    TaskCompletionSource<bool>? _modal;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    public AppService Svc { get; }
    /// <summary>
    /// Null until the first Poll finishes, so readers use null-aware checks; for example Go does
    /// not redirect "account" to "login" before that first state arrives.
    /// </summary>
    public AppState S { get; private set; } = null!;
    public string? PendingBusy { get; set; }
    public UserControl? CurrentView => _views.GetValueOrDefault(_view);
    public Log Log => Svc.Log;
    public long LogSeq => S?.LogSeq ?? 0;

    public MainWindow(AppService svc)
    {
        Svc = svc;
        InitializeComponent();
        _home = new HomeView(this);
        _match = new MatchView(this);
        _views["home"] = _home;
        _views["login"] = new LoginView(this);
        _views["import"] = new ImportView(this);
        _views["account"] = new AccountView(this);
        _views["matches"] = new MatchesView(this);
        _views["match"] = _match;
        _views["log"] = new LogView(this);
        _ticket = new TicketView(this);
        _views["plans"] = new PlansView(this);
        _views["tickets"] = new TicketsView(this);
        _views["ticket"] = _ticket;
        _views["tutorials"] = new TutorialsView(this);

        DrawerVer.Text = "v" + Paths.Version;
        _home.Init(Paths.Version, svc.Prefs.LastPing);
        Go("home", push: false);
        PreviewKeyDown += OnPreviewKeyDown;
        _poll.Tick += async (_, _) => await Poll();
        // The first Poll runs before the timer starts, so the first refresh does not wait a full
        // second.
        Loaded += async (_, _) => { await Poll(); _poll.Start(); };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists only from OnSourceInitialized onward, which is why these
        // attributes are set here rather than in the constructor.
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int dark = 1;                           // تاریک کردن عنوان‌بار ویندوز
        DwmSetWindowAttribute(h, 20, ref dark, 4);
        int none = 0;                           // گرد بودن لبه‌ها (ویندوز ۱۱)
        DwmSetWindowAttribute(h, 35, ref none, 4);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_shutdownDone) { base.OnClosing(e); return; }
        // The first close is cancelled: the window hides, polling stops, Svc.Shutdown runs on a
        // worker, and the continuation hops back to the dispatcher to set the flag and call Close
        // again, which the check above then lets through.
        e.Cancel = true;
        _poll.Stop();
        Hide();
        Task.Run(Svc.Shutdown).ContinueWith(_ => Dispatcher.Invoke(() => { _shutdownDone = true; Close(); }));
    }

    public async Task Poll()
    {
        if (_polling) return;
        _polling = true;
        try
        {
            // Svc.State runs on the thread pool; the code after the await resumes on the UI
            // thread, where the controls can be touched.
            var s = await Task.Run(Svc.State);
            S = s;
            foreach (var toast in s.Toasts) Toast(toast.Text, toast.Kind);
            DrawerAccountText.Text = s.SignedIn ? "حساب کاربری" : "ورود به حساب";
            _home.Render();
            // Home is skipped here because it was already rendered just above.
            if (CurrentView is IView v && v != _home) v.OnState();
        }
        catch (Exception e) { Svc.Log.Write("UI: " + e.Message); }
        finally { _polling = false; }
    }

    // ---------------- ناوبری ----------------

    public void Go(string name, bool push = true, bool replace = false)
    {
        // If the request is for the current view, Go does nothing at all, including no history
        // push.
        if (name == "account" && S is { SignedIn: false }) name = "login";
        if (name == _view) return;
        // With replace, the view being left is not pushed, so the new one takes its place on the
        // way back.
        if (replace) { }
        else if (push && _view != "") _history.Push(_view);
        var view = _views[name];
        _view = name;
        bool home = name == "home";
        BtnBack.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        Brand.Visibility = home ? Visibility.Visible : Visibility.Collapsed;
        ViewTitle.Visibility = home ? Visibility.Collapsed : Visibility.Visible;
        // Every registered view must implement IView, or this cast throws.
        ViewTitle.Text = ((IView)view).Title;
        RenderActions(view);
        ViewHost.Content = view;
        Main.ScrollToTop();
        CloseDrawer();
        // Each visit fades the view in and slides it up 6 pixels over 240 ms, starting from
        // explicit values so a rapid re-navigation restarts the effect.
        view.Opacity = 0;
        var slide = new TranslateTransform(0, 6);
        view.RenderTransform = slide;
        var dur = TimeSpan.FromMilliseconds(240);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        view.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, dur) { EasingFunction = ease });
        ((IView)view).OnShown();
    }

    /// <summary>همان نمای فعلی نگه داشته می‌شود؛ فقط عمل‌های بالا بازسازی می‌شوند</summary>
    public void RefreshActions(UserControl view) { if (CurrentView == view) RenderActions(view); }

    /// <summary>دکمه‌های بالای نمای فعلی</summary>
    void RenderActions(UserControl view)
    {
        TopActions.Children.Clear();
        foreach (var a in ((IView)view).Actions)
        {
            var b = new Button
            {
                Style = Build.StyleOf(a.Danger ? "IconButtonDanger" : "IconButton"),
                ToolTip = a.Label,
                Content = new Icon { Kind = a.Icon, Width = 22, Height = 22 },
            };
            AutomationProperties.SetName(b, a.Label);
            var run = a.Run;
            b.Click += (_, _) => run();
            TopActions.Children.Add(b);
        }
    }

    public void Back()
    {
        // With empty history Back goes home; if the popped name equals the current view, Go would
        // return without changing anything, so home is used instead.
        string back = _history.Count > 0 ? _history.Pop() : "home";
        Go(back == _view ? "home" : back, push: false);
    }

    public void GoHome()
    {
        _history.Clear();
        Go("home", push: false);
    }

    /// <summary>
    /// Drops the top history entry without navigating, so a later Back skips it.
    /// </summary>
    public void PopHistory() { if (_history.Count > 0) _history.Pop(); }

    public void OpenTicket(string id)
    {
        // The ticket is loaded before navigating; when the ticket view is already showing, Go
        // returns at its same-view check and only the change made by Open is seen.
        _ticket.Open(id);
        Go("ticket", replace: _view == "ticket");
    }

    public void OpenMatch(string name)
    {
        _match.Open(name);
        Go("match");
    }

    // ---------------- پیمایش اسکرول ----------------
    public void ScrollToTop() => Main.ScrollToTop();
    /// <summary>
    /// Deferred to Background priority so it runs after layout has measured newly added content and
    /// the extent is current.
    /// </summary>
    public void ScrollToEnd() => Dispatcher.BeginInvoke(Main.ScrollToEnd, DispatcherPriority.Background);
    /// <summary>
    /// Allows 30 pixels of slack: offset 470 plus viewport 500 is 970, which counts as the end when
    /// the extent is 1000.
    /// </summary>
    public bool IsScrolledToEnd() => Main.VerticalOffset + Main.ViewportHeight >= Main.ExtentHeight - 30;

    // ---------------- سربرگ ----------------
    void Back_Click(object sender, RoutedEventArgs e) => Back();

    void Menu_Click(object sender, RoutedEventArgs e)
    {
        if (DrawerLayer.Visibility == Visibility.Visible) CloseDrawer();
        else OpenDrawer();
    }

    // ---------------- منوی کشویی ----------------
    void OpenDrawer()
    {
        // At most 300 wide or 84% of the window; a 320-wide window gives 268.8.
        Drawer.Width = Math.Min(300, ActualWidth * 0.84);
        DrawerLayer.Visibility = Visibility.Visible;
        var dur = TimeSpan.FromMilliseconds(240);
        DrawerSlide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-Drawer.Width, 0, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        Scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, dur));
        // Focus is deferred to Input priority so it lands after the drawer becomes visible; the
        // cast assumes the drawer's child is a StackPanel.
        Dispatcher.BeginInvoke(() =>
        {
            ((StackPanel)Drawer.Child).Children.OfType<Button>().FirstOrDefault()?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Closing is instant, with no reverse animation.
    /// </summary>
    void CloseDrawer() => DrawerLayer.Visibility = Visibility.Collapsed;

    void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseDrawer();

    void Drawer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        // The "site" tag opens the website in the browser; any other tag is treated as a view
        // name, and Go closes the drawer itself.
        if (tag == "site") { CloseDrawer(); AppService.OpenUrl(Svc.SiteUrl("/")); return; }
        Go(tag);
    }

    // ---------------- مودال ----------------
    public Task<bool> Confirm(string title, string body, string ok = "حذف")
    {
        _modal?.TrySetResult(false);
        _modal = new TaskCompletionSource<bool>();
        ModalTitle.Text = title;
        ModalBody.Text = body;
        ModalOk.Content = ok;
        // The dialog is shared, so every Confirm resets the danger OK style, the cancel text and
        // the QR area.
        ModalOk.Style = Build.StyleOf("BtnDanger");
        ModalCancel.Content = "انصراف";
        ModalQrImage.Source = null;
        ModalQr.Visibility = Visibility.Collapsed;
        ModalCard.MaxWidth = 380;
        Modal.Visibility = Visibility.Visible;
        Modal.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        // Initial focus goes to Cancel, the non-destructive choice.
        Dispatcher.BeginInvoke(() => ModalCancel.Focus(), DispatcherPriority.Input);
        return _modal.Task;
    }

    void CloseModal(bool v)
    {
        Modal.Visibility = Visibility.Collapsed;
        ModalQrImage.Source = null;
        // TrySetResult tolerates a task that was already settled, for example by a newer Confirm.
        _modal?.TrySetResult(v);
        _modal = null;
    }

    void ModalCancel_Click(object sender, RoutedEventArgs e) => CloseModal(false);
    void ModalOk_Click(object sender, RoutedEventArgs e) => CloseModal(true);
    void Modal_MouseDown(object sender, MouseButtonEventArgs e) => CloseModal(false);
    /// <summary>
    /// Marks clicks on the card as handled so they do not reach Modal_MouseDown and dismiss the
    /// dialog.
    /// </summary>
    void ModalCard_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    // ---------------- کلید Esc ----------------
    void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape is always consumed, and it closes one layer at a time: dialog first, then drawer,
        // then one step of history.
        e.Handled = true;
        if (Modal.Visibility == Visibility.Visible) CloseModal(false);
        else if (DrawerLayer.Visibility == Visibility.Visible) CloseDrawer();
        else if (_view != "home") Back();
    }

    // ---------------- پیغام کوتاه ----------------
    public void Toast(string text, string kind = "info") => ToastUi.Show(ToastHost, text, kind);
}
