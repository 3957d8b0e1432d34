/*
 * Renders one element, over opaque black, into a PNG at the monitor's real pixel density and
 * writes it to a file. It sizes the bitmap from the window's DPI scale and draws the element
 * through a VisualBrush into a DrawingVisual. In Persian mode the drawing is flipped horizontally,
 * then the bitmap is rendered, encoded and saved. An element with no laid-out size writes nothing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelroVia.Ui;

// A PNG of one button or panel, for a forge conversation. Windows 10's
// Snipping Tool has no one-press copy-region-to-clipboard that can be scripted
// — Win+Shift+S copies the whole screen, and only after a drag — so this
// renders the element alone instead: exact, in any language, with nothing of
// the rest of the window and nothing of the user's own work.
public static class Snap
{
    /// <summary>
    /// Write a PNG of one element. A RenderTargetBitmap carries no DPI of its
    /// own, and WPF misreads a 96-dpi bitmap on a scaled display as smaller than
    /// it is — so the target is allocated at the element's real pixel size and
    /// stamped with the monitor's DPI. In a Persian window the picture is
    /// mirrored unless <paramref name="mirrored"/> is false.
    /// </summary>
    public static void Save(FrameworkElement el, Visual window, string path, bool mirrored = true)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        // At 150% scaling a 120-wide element is 180 px; 100.5 at 125% is 125.6, rounded up to 126.
        var pw = (int)Math.Ceiling(el.ActualWidth * dpi.DpiScaleX);
        var ph = (int)Math.Ceiling(el.ActualHeight * dpi.DpiScaleY);
        // An element not yet laid out, or collapsed, has zero actual size, and no file is created.
        if (pw <= 0 || ph <= 0) return;
        var target = new RenderTargetBitmap(pw, ph, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // An opaque black backing under the element.
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            // The matrix maps x to width − x, flipping the picture inside the same box. It applies
            // only when mirrored is true and the window is Persian.
            dc.PushTransform(mirrored && !L.English ? new MatrixTransform(-1, 0, 0, 1, el.ActualWidth, 0) : Transform.Identity);
            dc.DrawRectangle(new VisualBrush(el) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, el.ActualWidth, el.ActualHeight) }, null, new Rect(0, 0, el.ActualWidth, el.ActualHeight));
            dc.Pop();
        }
        // Drawing is in device-independent units, and the DPI stamped on the target scales it to
        // pw × ph pixels.
        target.Render(visual);

        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(target));
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part and is written relative to the current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // File.Create overwrites an existing file at path.
        using var f = File.Create(path);
        png.Save(f);
    }
}
