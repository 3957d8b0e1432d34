/*
 * Shows one recorded match. Refresh loads the match data and summary off the UI thread, then
 * rebuilds the header, the graph legend labels, a two-column stats grid, a ranked list of lag
 * spikes and a route line. Open stores the match name and blanks the graph, and OnShown starts the
 * first Refresh. While the match is still being recorded, a one-shot two-second timer calls
 * Refresh again, but only if this view is still the current one. Delete asks for confirmation,
 * removes the match and navigates to the matches list.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using static TelroVia.Ui.Build;
using static TelroVia.Ui.Fmt;

namespace TelroVia.Views;

public sealed class MatchView : UserControl, IView
{
    /// <summary>
    /// The main window supplies the live-recording check, dialogs, toasts, scrolling, navigation
    /// and the current-view test used by the timer.
    /// </summary>
    private readonly MainWindow _w;
    private readonly WrapPanel _head = new() { Margin = new Thickness(4, 2, 4, 12) };
    private readonly PingGraph _graph = new() { Height = 290 };
    /// <summary>
    /// _basis and _tunLabel sit inside legend items, so Refresh can change their text without
    /// rebuilding the legend.
    /// </summary>
    private readonly TextBlock _basis = new() { Foreground = Res("Faint"), FontSize = 12.5 };
    private readonly TextBlock _tunLabel = new() { Foreground = Res("Muted"), FontSize = 12.5 };
    private readonly Grid _stats = new() { Margin = new Thickness(0, 12, 0, 0) };
    private readonly StackPanel _spikes = new();
    private readonly TextBox _route = new()
    {
        IsReadOnly = true, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        Padding = new Thickness(0), Foreground = Res("Muted"), FontSize = 13,
        TextWrapping = TextWrapping.Wrap, SelectionBrush = Res("Accent"),
    };
    /// <summary>
    /// Used as a one-shot timer: each tick stops it, and only a Refresh of a live match starts it
    /// again.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Null until Open and again after Delete; Refresh and Delete do nothing while it is null.
    /// </summary>
    private string? _name;

    public MatchView(MainWindow w)
    {
        _w = w;
        var p = new StackPanel();
        p.Children.Add(_head);

        var legend = new WrapPanel { Margin = new Thickness(10, 6, 10, 0) };
        legend.Children.Add(LegendItem(new System.Windows.Shapes.Rectangle { Width = 18, Height = 3, Fill = Res("On") }, "پینگ بازی ", _basis));
        legend.Children.Add(LegendItem(new System.Windows.Shapes.Line
        {
            X1 = 0, X2 = 18, Y1 = 1, Y2 = 1, Stroke = Res("Accent"), StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 2.5, 2 }, Width = 18, Height = 3,
        }, "", _tunLabel));
        legend.Children.Add(LegendItem(new System.Windows.Shapes.Rectangle
        { Width = 3, Height = 11, Fill = Res("Off"), RadiusX = 1, RadiusY = 1 }, "بی‌پاسخ"));
        var gb = new StackPanel { Margin = new Thickness(6, 8, 6, 10) };
        gb.Children.Add(_graph);
        gb.Children.Add(legend);
        p.Children.Add(new Border { Style = StyleOf("Card"), Child = gb, Margin = new Thickness(0) });

        _stats.ColumnDefinitions.Add(new ColumnDefinition());
        _stats.ColumnDefinitions.Add(new ColumnDefinition());
        p.Children.Add(_stats);
        p.Children.Add(new TextBlock { Text = "لحظه‌های لگ", Style = StyleOf("Section") });
        p.Children.Add(new Border { Style = StyleOf("Card"), Child = _spikes });

        var route = new StackPanel();
        route.Children.Add(TelroVia.Ui.Build.Title("مسیر و سرور"));
        route.Children.Add(_route);
        p.Children.Add(Card(Row("route", route, dir: true, iconColor: "Muted", iconSize: 56)));

        Content = p;
        // The timer stops before the awaited Refresh so no second tick can fire during the load.
        // If another view is current, the timer stays stopped and polling ends until OnShown
        // refreshes again.
        _timer.Tick += async (_, _) => { _timer.Stop(); if (_w.CurrentView == this) await Refresh(); };
    }

    /// <summary>
    /// Lays out a legend entry as the mark, then its caption, then an optional element such as a
    /// text block Refresh updates later.
    /// </summary>
    private static WrapPanel LegendItem(FrameworkElement mark, string txt, UIElement? extra = null)
    {
        var item = new WrapPanel { Margin = new Thickness(0, 0, 16, 6), VerticalAlignment = VerticalAlignment.Center };
        mark.Margin = new Thickness(0, 0, 6, 0);
        mark.VerticalAlignment = VerticalAlignment.Center;
        item.Children.Add(mark);
        item.Children.Add(new TextBlock { Text = txt, Foreground = Res("Muted"), FontSize = 12.5 });
        if (extra != null) item.Children.Add(extra);
        return item;
    }

    public string Title => "مسابقه";
    public IReadOnlyList<TopAction> Actions =>
        [new("trash", "حذف این مسابقه", Delete, danger: true)];

    public void Open(string name)
    {
        _name = name;
        // Blank data clears the previous match's points from the graph until the asynchronous load
        // finishes.
        _graph.Set(new MatchData(), new MatchSummary());
    }

    public async void OnShown() => await Refresh();

    private async Task Refresh()
    {
        // Stopping here keeps a pending tick from starting a second refresh while this one is
        // loading.
        _timer.Stop();
        if (_name == null) return;
        // The name is copied so the background load and the check after it both use the value from
        // when this refresh began.
        var name = _name;
        var loaded = await Task.Run(() => Matches.Load(name));
        // Drops the result if nothing loaded or another match was opened during the load; the
        // timer is then not restarted.
        if (loaded == null || name != _name) return;
        var (data, s) = loaded.Value;
        bool live = _w.Svc.IsLive(name);

        _head.Children.Clear();
        if (live)
        {
            var pill = Chip("در حال ثبت", "live");
            pill.Margin = new Thickness(0, 0, 6, 0);
            _head.Children.Add(pill);
        }
        _head.Children.Add(new TextBlock
        {
            Text = "مسابقه‌ی " + When(data.Start) + " · مدت " + Clock(s.Duration),
            FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap,
        });
        _basis.Text = s.UseIcmp
            ? "(پینگ ICMP تا سرور مسابقه، هر ثانیه)"
            : "(RTT اتصال TCP بازی، چون سرور مسابقه به پینگ جواب نمی‌دهد)";
        // In direct mode the second graph line is labelled as ping to the home router instead of
        // tunnel ping.
        bool direct = data.Mode == "direct";
        _tunLabel.Text = direct ? "پینگ تا مودم/روتر خانه" : "پینگ تونل تا سرور خودت";
        _graph.Set(data, s);

        _stats.Children.Clear();
        _stats.RowDefinitions.Clear();
        var items = new[]
        {
            ("پینگ بازی (میانگین / کمینه / بیشینه)", s.Avg is { } av ? $"{R(av)} / {R(s.Min ?? 0)} / {R(s.Max ?? 0)} ms" : "—", true),
            ("۹۵٪ زمان پینگ کمتر از", Fmt(s.P95), false),
            ("نوسان (jitter)", s.Jitter is { } j ? D1(j) + " ms" : "—", false),
            ("بسته‌ی بی‌پاسخ", D1(s.Loss) + "%", false),
            (direct ? "پینگ تا مودم/روتر" : "پینگ تونل تا سرور شما", Fmt(s.TunAvg), false),
        };
        // Wide items span both columns, and a wide item met in the right column first moves to a
        // new row. With this list the average goes in row 0, P95 and jitter in row 1, and loss and
        // tunnel ping in row 2.
        int row = 0, col = 0;
        foreach (var (label, val, wide) in items)
        {
            if (wide && col == 1) { row++; col = 0; }
            if (_stats.RowDefinitions.Count <= row) _stats.RowDefinitions.Add(new RowDefinition());
            var cell = Stat(label, val);
            Grid.SetRow(cell, row); Grid.SetColumn(cell, col);
            if (wide) Grid.SetColumnSpan(cell, 2);
            // Only narrow left-column cells get an 8-unit right margin, which forms the gutter
            // between the columns.
            cell.Margin = new Thickness(0, 0, (col == 0 && !wide) ? 8 : 0, 8);
            _stats.Children.Add(cell);
            if (wide || col == 1) { row++; col = 0; } else col = 1;
        }

        _spikes.Children.Clear();
        if (s.Spikes.Count == 0)
            _spikes.Children.Add(Row("check", TextPair(TelroVia.Ui.Build.Title("لگی ثبت نشد"), "پینگ در تمام مسابقه نزدیک حالت عادی بود"), dir: true, iconColor: "Muted", iconSize: 64));
        else
        {
            bool first = true;
            // Each lost second weighs as much as 1000 ms of peak, so a 300 ms peak with 1 lost
            // second scores 1300 and ranks above a 900 ms peak with no loss. Only the top 15 are
            // listed.
            foreach (var sp in s.Spikes.OrderByDescending(x => x.Peak + 1000.0 * x.Lost).Take(15))
            {
                // A spike that starts and ends at the same time shows one time; otherwise it shows
                // a range.
                string at = Iso(Clock(sp.Start)) + (sp.End == sp.Start ? "" : " تا " + Iso(Clock(sp.End)));
                var bits = new List<string>();
                if (sp.Peak > 0) bits.Add("پینگ تا " + Ms(sp.Peak));
                if (sp.Lost > 0) bits.Add($"{sp.Lost} ثانیه بی‌پاسخ");
                // The start is copied into a local so each row's click handler keeps its own
                // spike's time.
                double t = sp.Start;
                _spikes.Children.Add(RowButton(Row("alert", TextPair(TelroVia.Ui.Build.Title("دقیقه " + at), string.Join(" · ", bits)),
                    dir: first, iconColor: "Muted", iconSize: 64), () =>
                {
                    // A click focuses the graph on the spike's start and scrolls up so the graph
                    // is in view.
                    _graph.FocusTime(t);
                    _w.ScrollToTop();
                }));
                first = false;
            }
        }

        // "awg" gets a FEC suffix when data.Fec is set; any mode other than "awg" or "reality"
        // shows a dash.
        string proto = data.Mode switch { "awg" => "AmneziaWG" + (data.Fec ? " + FEC" : ""), "reality" => "Reality", _ => "—" };
        // A null location or server becomes an empty string, and the match server addresses are
        // joined with a Persian comma.
        _route.Text = (direct ? "اینترنت مستقیم (بدون سرور)" : $"{Iso(proto)} · {data.Location ?? ""} ({Iso(data.Server ?? "")})")
            + " · سرور مسابقه: " + string.Join("، ", data.Peers.Select(Iso));

        // Polling continues only while the service still reports this match as live.
        if (live) _timer.Start();
    }

    /// <summary>
    /// The value runs left to right and is right-aligned, so numbers and units keep their order
    /// inside the right-to-left layout.
    /// </summary>
    private static Border Stat(string label, string val)
    {
        var inner = new StackPanel();
        inner.Children.Add(new TextBlock
        {
            Text = val, FontSize = 20, FontWeight = FontWeights.ExtraBold,
            FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right,
        });
        inner.Children.Add(new TextBlock { Text = label, Foreground = Res("Muted"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Background = Res("Surface"), BorderBrush = Res("Line"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(14, 12, 14, 12), Child = inner,
        };
    }

    private async void Delete()
    {
        if (_name == null) return;
        var name = _name;
        // The first ten characters of the name are parsed as a long and formatted by When for the
        // dialog's detail line.
        var c = await _w.Confirm("این مسابقه حذف شود؟", When(long.Parse(name[..10])), "حذف");
        if (!c) return;
        // A failed delete only shows a toast; the view still clears its name and leaves.
        try { await Task.Run(() => Matches.Delete(name)); } catch (Exception e) { _w.Toast("حذف نشد: " + e.Message, "error"); }
        _name = null;
        // Pops this view from history and opens the list with push: false, so going back does not
        // return to the deleted match.
        _w.PopHistory();
        _w.Go("matches", push: false);
    }

    /// <summary>
    /// Rounds a millisecond value with R, or shows a dash when it is null.
    /// </summary>
    internal static string Fmt(double? v) => v is { } x ? R(x) + " ms" : "—";
}
