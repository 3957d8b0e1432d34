/*
 * Adds one self-dismissing notice to a caller-supplied panel. The glyph and a resource key come
 * from kind, and the notice fades in while rising 10 px over 240 ms. A DispatcherTimer then fades
 * it out over 180 ms and removes it from the panel. Stacking and placement are left to the host
 * panel's own layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TelroVia.Controls;

namespace TelroVia.Ui;

// "Toast.jsx". Toasts float above everything and dismiss themselves after
// 4.2 to 12 seconds, longer for longer text.
public static class ToastUi
{
    public static void Show(Panel host, string text, string kind = "info")
    {
        // Any unrecognised kind, including the default "info", gets "zap" with "Accent". "warn"
        // and "error" share one glyph and differ only in brush key.
        var (glyph, brush) = kind switch
        {
            "ok" => ("check", "On"),
            "warn" => ("alert", "Warn"),
            "error" => ("alert", "Off"),
            _ => ("zap", "Accent"),
        };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Icon { Kind = glyph, Width = 18, Height = 18, Foreground = Build.Res(brush), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
        // 400 for text, plus 28 for the icon and its gap, plus 32 of horizontal padding, exactly
        // fills the border's 460 maximum.
        row.Children.Add(new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap, MaxWidth = 400, VerticalAlignment = VerticalAlignment.Center });

        var slide = new TranslateTransform(0, 10);
        var el = new Border
        {
            Child = row,
            MaxWidth = 460,
            Padding = new Thickness(16, 11, 16, 11),
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1a)),
            BorderBrush = Build.Res("LineStrong"),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0),
            RenderTransform = slide,
            Opacity = 0,
            Effect = new DropShadowEffect { BlurRadius = 30, ShadowDepth = 12, Opacity = 0.6, Color = Colors.Black },
        };

        host.Children.Add(el);
        var dur = TimeSpan.FromMilliseconds(240);
        el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, dur));
        slide.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, dur) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        // 60 ms per character, clamped. 50 characters would give 3 s and is raised to 4.2 s, 100
        // gives 6 s, and 250 is capped at 12 s. The timer ticks on the dispatcher of the calling
        // thread.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Clamp(text.Length * 60, 4200, 12000)) };
        t.Tick += (_, _) =>
        {
            // Stopped first so the tick runs once.
            t.Stop();
            var gone = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
            // Removal waits for the fade to finish, so the panel keeps the notice's space until
            // then.
            gone.Completed += (_, _) => host.Children.Remove(el);
            el.BeginAnimation(UIElement.OpacityProperty, gone);
            slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(8, TimeSpan.FromMilliseconds(180)));
        };
        t.Start();
    }
}
