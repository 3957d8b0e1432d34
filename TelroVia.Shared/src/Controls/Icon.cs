/*
 * A line-drawn glyph picked by name (Kind) and stroked in Foreground. Each glyph is plain path
 * geometry on a 24 × 24 grid, scaled to the control's size; an unknown kind draws nothing.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TelroVia.Controls;

public sealed class Icon : FrameworkElement
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(string),
        typeof(Icon), new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = System.Windows.Documents.TextElement.ForegroundProperty.AddOwner(
        typeof(Icon), new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private static readonly Dictionary<string, string> Paths = new()
    {
        ["back"] = "M9 5 L16 12 L9 19",
        ["chevron"] = "M15 6 L9 12 L15 18",
        ["menu"] = "M4 6 H20 M4 12 H20 M4 18 H20",
        ["user"] = "M12 3 A4 4 0 1 1 11.99 3 Z M4 21 C4 16 8 14 12 14 C16 14 20 16 20 21",
        ["power"] = "M12 3 V12 M7 6 A8 8 0 1 0 17 6",
        ["package"] = "M12 3 L20 7 V17 L12 21 L4 17 V7 Z M4 7 L12 11 L20 7 M12 11 V21",
        ["crown"] = "M4 18 L3 7 L8 11 L12 5 L16 11 L21 7 L20 18 Z",
        ["key"] = "M8 11 A4 4 0 1 1 7.99 11 Z M11 13 H21 M18 13 V16 M21 13 V16",
        ["check"] = "M5 12 L10 17 L19 7",
        ["alert"] = "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V17.5",
        ["zap"] = "M13 2 L4 14 H12 L11 22 L20 10 H12 Z",
        ["clipboard"] = "M8 4 H6 V21 H18 V4 H16 M9 3 H15 V6 H9 Z",
        ["folder-open"] = "M3 19 V5 H9 L11 7 H19 V10 M3 19 L6 10 H22 L19 19 Z",
        ["refresh"] = "M20 12 A8 8 0 1 1 17 5.8 M20 3 V8 H15",
        ["external"] = "M14 4 H20 V10 M20 4 L11 13 M18 14 V20 H4 V6 H10",
        ["logout"] = "M10 4 H4 V20 H10 M15 8 L19 12 L15 16 M19 12 H9",
        ["activity"] = "M2 12 H6 L9 4 L15 20 L18 12 H22",
        ["route"] = "M6 19 A2 2 0 1 1 5.99 19 Z M18 5 A2 2 0 1 1 17.99 5 Z M6 17 V12 C6 9 18 15 18 10 V7",
        ["message"] = "M4 5 H20 V16 H9 L4 20 Z",
        ["inbox"] = "M3 13 L6 5 H18 L21 13 V19 H3 Z M3 13 H8 L10 16 H14 L16 13 H21",
        ["send"] = "M3 11 L21 3 L14 21 L11 13 Z M11 13 L21 3",
        ["lock"] = "M5 11 H19 V21 H5 Z M8 11 V7 A4 4 0 0 1 16 7 V11",
        ["book"] = "M4 4 H10 C11 4 12 5 12 6 V20 C12 19 11 18 10 18 H4 Z M20 4 H14 C13 4 12 5 12 6 V20 C12 19 13 18 14 18 H20 Z",
        ["video"] = "M3 6 H15 V18 H3 Z M15 10 L21 7 V17 L15 14",
        ["image"] = "M3 5 H21 V19 H3 Z M3 16 L9 11 L14 15 L17 13 L21 16 M15 9 A1.5 1.5 0 1 1 14.99 9 Z",
        ["play"] = "M7 4 L19 12 L7 20 Z",
        ["pause"] = "M8 5 V19 M16 5 V19",
        ["trash"] = "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 20 H17 L18 7 M10 11 V16 M14 11 V16",
        ["phone"] = "M7 2 H17 V22 H7 Z M11 18 H13",
        ["traffic"] = "M8 20 V4 M4 8 L8 4 L12 8 M16 4 V20 M12 16 L16 20 L20 16",
        ["calendar"] = "M4 6 H20 V20 H4 Z M4 10 H20 M8 3 V7 M16 3 V7",
    };

    private static readonly Dictionary<string, Geometry> Cache = new();

    protected override Size MeasureOverride(Size available) =>
        new(double.IsNaN(Width) ? 24 : Width, double.IsNaN(Height) ? 24 : Height);

    protected override void OnRender(DrawingContext dc)
    {
        if (Kind is not { } kind || !Paths.TryGetValue(kind, out var data)) return;
        if (!Cache.TryGetValue(kind, out var g)) { g = Geometry.Parse(data); g.Freeze(); Cache[kind] = g; }
        double s = System.Math.Min(ActualWidth, ActualHeight) / 24;
        if (s <= 0) return;
        dc.PushTransform(new ScaleTransform(s, s));
        dc.DrawGeometry(null, new Pen(Foreground, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, g);
        dc.Pop();
    }
}
