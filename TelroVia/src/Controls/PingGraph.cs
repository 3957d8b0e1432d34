/*
 * Draws one match's ping samples as a live chart, with a movable cursor that shows the exact
 * values of a single sample in a tooltip box. Set stores the sample list and its summary, and each
 * mouse move, key press or FocusTime call only updates cursor state and requests a redraw.
 * OnRender then does all the work in one pass: it scales the axes from the data, draws the grid,
 * loss ticks, game area and lines, snaps the cursor to the nearest sample and stores that index.
 * OnKeyDown reads the stored index back, so arrow keys step from wherever the last render placed
 * the cursor.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Controls;

/// <summary>Live ping chart with a hover/keyboard cursor: every sample, not just aggregates.</summary>
public sealed class PingGraph : FrameworkElement
{
    /// <summary>
    /// These brushes and pens are frozen once and shared by every instance, so WPF does no change
    /// tracking on them during each render.
    /// </summary>
    private static readonly Brush GameBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)));
    private static readonly Brush TunBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE)));
    private static readonly Brush LossBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44)));
    private static readonly Brush GridBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x22)));
    private static readonly Brush TextBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xAA)));
    private static readonly Brush HoverBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xED, 0xED, 0xF0)));
    private static readonly Brush BoxBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1B)));
    private static readonly Pen BoxPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x31))), 1));
    private static readonly Brush CursorBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x8C, 0xED, 0xED, 0xF0)));
    private static readonly Brush AreaBrush = Frozen(new LinearGradientBrush(
        Color.FromArgb(0x33, 0x22, 0xC5, 0x5E), Color.FromArgb(0x00, 0x22, 0xC5, 0x5E), 90));
    /// <summary>
    /// The typeface comes from a font embedded in the application's assets through a pack URI.
    /// </summary>
    private static readonly Typeface Face = new(
        new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazirmatn"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(Face.FontFamily, FontStyles.Normal,
        FontWeights.SemiBold, FontStretches.Normal);
    private MatchData? _data;
    private MatchSummary? _summary;
    private double? _hover, _pinned;   // session seconds
    /// <summary>
    /// Holds the sample index that the last OnRender snapped to, or null when no cursor was drawn;
    /// OnKeyDown starts stepping from it.
    /// </summary>
    private int? _cursorIndex;

    private static T Frozen<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    public PingGraph()
    {
        // FlowDirection is inherited in WPF, so it is forced left to right here to keep the time
        // axis running left to right inside a right-to-left layout.
        FlowDirection = FlowDirection.LeftToRight;
        // The element must be focusable so that OnKeyDown receives arrow keys once OnMouseDown has
        // called Focus.
        Focusable = true;
        Cursor = Cursors.Cross;
        ClipToBounds = true;
    }

    /// <summary>
    /// OnRender reads s.Game and s.Lost by index into d.Samples, so the summary must describe this
    /// same sample list.
    /// </summary>
    public void Set(MatchData d, MatchSummary s)
    {
        _data = d;
        _summary = s;
        InvalidateVisual();
    }

    public void FocusTime(double t)
    {
        // Clearing _hover lets the pinned time win in OnRender, which prefers a hover position
        // whenever one is set.
        _pinned = t;
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The pixel X is stored here, not seconds; OnRender converts it to seconds. Clearing
        // _pinned means a later mouse leave leaves no cursor at all.
        _hover = e.GetPosition(this).X;
        _pinned = null;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = null;
        InvalidateVisual();
    }

    protected override void OnMouseDown(MouseButtonEventArgs e) => Focus();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (_data is null || _data.Samples.Count == 0)
            return;
        int n = _data.Samples.Count;
        // With no cursor yet, stepping starts at the last sample. For example, with n = 100 and a
        // current index of 5, Shift+Left gives max(0, 5 - 30) = 0.
        int cur = _cursorIndex ?? (n - 1);
        int step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 30 : 1;
        if (e.Key == Key.Left)
            cur = Math.Max(0, cur - step);
        else if (e.Key == Key.Right)
            cur = Math.Min(n - 1, cur + step);
        else
            return;

        e.Handled = true;
        // The sample's time is pinned rather than the index, and the next render snaps back to
        // that same sample and stores its index.
        FocusTime(_data.Samples[cur].T);
    }

    private FormattedText Text(string t, double size, Brush brush, bool bold = false,
                               FlowDirection dir = FlowDirection.LeftToRight) => new(
        t, CultureInfo.InvariantCulture, dir, bold ? FaceBold : Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private void DrawText(DrawingContext dc, string t, double x, double y, Brush brush,
                          TextAlignment align = TextAlignment.Left, double size = 11,
                          bool bold = false, FlowDirection dir = FlowDirection.LeftToRight)
    {
        // The text is centred vertically on y, and the alignment shifts the origin horizontally by
        // all or half of the measured width.
        FormattedText ft = Text(t, size, brush, bold, dir);
        double w = ft.WidthIncludingTrailingWhitespace;
        double left = align switch
        {
            TextAlignment.Right => x - w,
            TextAlignment.Center => x - w / 2,
            _ => x,
        };
        // Right-to-left formatted text runs leftward from its origin, so the origin moves right by
        // the width to keep the requested alignment.
        if (dir == FlowDirection.RightToLeft)
            left += w;
        dc.DrawText(ft, new Point(left, y - ft.Height / 2));
    }

    /// <summary>
    /// A null point ends the current figure, so gaps in the data appear as breaks in the line
    /// instead of bridging segments; figures are neither filled nor closed.
    /// </summary>
    private static void Polyline(DrawingContext dc, IEnumerable<Point?> pts, Pen pen)
    {
        StreamGeometry g = new();
        using (StreamGeometryContext ctx = g.Open())
        {
            bool started = false;
            foreach (Point? p in pts)
            {
                if (p is null)
                {
                    started = false;
                    continue;
                }
                if (started)
                    ctx.LineTo(p.Value, isStroked: true, isSmoothJoin: true);
                else
                {
                    ctx.BeginFigure(p.Value, false, false);
                    started = true;
                }
            }
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // The transparent fill makes the whole element hit-testable, so mouse moves register over
        // empty areas of the chart too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        if (w <= 0 || h <= 0)
            return;
        if (_data is null || _summary is null || _data.Samples.Count == 0)
        {
            DrawText(dc, "هنوز داده‌ای ثبت نشده", w / 2, h / 2, TextBrush, TextAlignment.Center, 13, dir: FlowDirection.RightToLeft);
            return;
        }

        List<Sample> samples = _data.Samples;
        MatchSummary s = _summary;
        // The time axis spans at least 60 seconds, so a short session does not stretch across the
        // full width.
        double tmax = Math.Max(60, samples[^1].T);
        List<double> vals = s.Game.OfType<double>().Concat(s.Tun.OfType<double>()).ToList();
        double peak = vals.Count > 0 ? vals.Max() : 100;
        double step = peak <= 120 ? 25 : peak <= 300 ? 50 : peak <= 700 ? 100 : 250;
        // For example, a peak of 250 gives a step of 50 and 50 × (floor(275 / 50) + 1) = 300; a
        // peak of 85 gives 25 × 4 = 100. The 1.1 factor keeps headroom above the peak, and the
        // axis never drops below 100.
        double ymax = Math.Max(100, step * (Math.Floor(peak * 1.1 / step) + 1));
        const double left = 46, right = 14, top = 14, bottom = 28;
        double pw = w - left - right, ph = h - top - bottom;
        double X(double t) => left + t / tmax * pw;
        // Values above ymax are clamped to the top edge of the plot.
        double Y(double v) => top + ph - Math.Min(v, ymax) / ymax * ph;

        for (double v = 0; v <= ymax; v += step)
        {
            dc.DrawRectangle(GridBrush, null, new Rect(left, Math.Round(Y(v)), w - left - right, 1));
            DrawText(dc, v.ToString(CultureInfo.InvariantCulture), left - 8, Y(v), TextBrush, TextAlignment.Right);
        }
        DrawText(dc, "ms", 6, top - 4, TextBrush, size: 10);

        // This picks the smallest minute interval that gives at most 10 vertical lines and falls
        // back to 60 minutes. For example, tmax = 1500 s is 25 minutes: 25/1 and 25/2 both exceed
        // 10, and 25/5 = 5, so lines fall every 300 s.
        int gridStep = new[] { 1, 2, 5, 10, 15, 30, 60 }.FirstOrDefault(m => tmax / 60 / m <= 10, 60) * 60;
        for (double t = 0; t <= tmax; t += gridStep)
        {
            dc.DrawRectangle(GridBrush, null, new Rect(Math.Round(X(t)), top, 1, h - top - bottom));
            DrawText(dc, Fmt.Clock(t), X(t), h - bottom + 14, TextBrush, TextAlignment.Center);
        }

        // Each index in s.Lost refers to a sample and is drawn as a short tick on the baseline at
        // that sample's time.
        foreach (int i in s.Lost)
            dc.DrawRectangle(LossBrush, null,
                new Rect(X(samples[i].T) - 1, h - bottom - 8, 2.5, 8));

        // Game: per-second min line with a faint fill underneath.
        if (s.HasGame)
        {
            // Each run of consecutive game values becomes one closed, filled figure that starts on
            // the baseline, follows the values and drops back to the baseline at the last x. Its
            // edges are not stroked, so only the gradient fill shows.
            StreamGeometry area = new();
            using (StreamGeometryContext ctx = area.Open())
            {
                bool open = false;
                double lastX = 0;
                for (int i = 0; i < samples.Count; i++)
                {
                    double? g = s.Game[i];
                    if (g is null)
                    {
                        if (open)
                        {
                            ctx.LineTo(new Point(lastX, h - bottom), false, false);
                            open = false;
                        }
                        continue;
                    }
                    double x = X(samples[i].T);
                    if (!open)
                    {
                        ctx.BeginFigure(new Point(x, h - bottom), true, true);
                        open = true;
                    }
                    ctx.LineTo(new Point(x, Y(g.Value)), false, false);
                    lastX = x;
                }
                if (open)
                    ctx.LineTo(new Point(lastX, h - bottom), false, false);
            }
            area.Freeze();
            dc.DrawGeometry(AreaBrush, null, area);
        }

        // Dash lengths in WPF are multiples of the pen thickness, so dividing by 1.5 yields dashes
        // of 5 and gaps of 4 units.
        Pen tunPen = new(TunBrush, 1.5) { DashStyle = new DashStyle([5 / 1.5, 4 / 1.5], 0), LineJoin = PenLineJoin.Round };
        Polyline(dc, samples.Select(x => x.Tunnel is { } tv ? new Point(X(x.T), Y(tv)) : (Point?)null), tunPen);
        if (s.HasGame)
        {
            Pen gamePen = new(GameBrush, 2.2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            Polyline(dc, samples.Select((x, i) =>
                s.Game[i] is { } g ? new Point(X(x.T), Y(g)) : (Point?)null), gamePen);
        }

        double? cursor = null;
        // A hover inside the plot area wins over a pinned time; a hover over the margins falls
        // back to the pinned time.
        if (_hover is { } hx && hx >= left && hx <= w - right)
            cursor = (hx - left) / pw * tmax;
        else if (_pinned is { } pn)
            cursor = pn;
        if (cursor is null)
        {
            // Resetting the index makes the next arrow key start again from the last sample.
            _cursorIndex = null;
            return;
        }

        // Snap to the nearest sample (binary search would do; linear is fine at this size).
        int best = 0;
        double bestD = double.MaxValue;
        // Because of the strict comparison, a tie keeps the earlier sample.
        for (int i = 0; i < samples.Count; i++)
            if (Math.Abs(samples[i].T - cursor.Value) is var d && d < bestD)
            {
                bestD = d;
                best = i;
            }
        _cursorIndex = best;
        Sample sample = samples[best];
        double cx = X(sample.T);
        dc.DrawRectangle(CursorBrush, null,
            new Rect(Math.Round(cx), top, 1, h - top - bottom));
        // This runs even when HasGame is false, so s.Game must still cover every sample index.
        double? gv = s.Game[best];
        if (gv is { } g2)
            dc.DrawEllipse(GameBrush, null, new Point(cx, Y(g2)), 4, 4);
        if (sample.Tunnel is { } t2)
            dc.DrawEllipse(TunBrush, null, new Point(cx, Y(t2)), 3, 3);

        List<string> lines = ["دقیقه " + Fmt.Iso(Fmt.Clock(sample.T))];
        if (s.HasGame)
            lines.Add($"پینگ بازی: {(gv is { } gg ? Fmt.Ms(gg) : "بدون پاسخ")}");
        lines.Add((_data.Mode == "direct" ? "روتر: " : "تونل: ")
                  + (sample.Tunnel is null ? "بدون پاسخ" : Fmt.Ms(sample.Tunnel.Value)));
        // Each line takes 20 units plus 12 units of padding, so three lines make a box 72 units
        // tall.
        int boxH = 12 + 20 * lines.Count;
        // The 150-wide box sits to the right of the cursor unless it would cross the right edge.
        // For example, with cx = 700 and w = 800, 862 ≥ 800, so the box starts at 538.
        double boxX = cx + 12 + 150 < w ? cx + 12 : cx - 12 - 150;
        dc.DrawRoundedRectangle(BoxBrush, BoxPen, new Rect(boxX, top + 4, 150, boxH), 8, 8);
        // The lines are right-aligned 10 units inside the box; the first line uses the dimmer
        // brush, and the rest are bold.
        for (int i = 0; i < lines.Count; i++)
            DrawText(dc, lines[i], boxX + 150 - 10, top + 20 + 20 * i,
                i == 0 ? TextBrush : HoverBrush, TextAlignment.Right, 12, bold: i > 0, dir: FlowDirection.RightToLeft);
    }
}
