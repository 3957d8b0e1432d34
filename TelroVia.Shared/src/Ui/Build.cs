/*
 * The small building blocks the views are made of: styled titles, chips, cards and icon rows, all
 * looked up from the application's resources (App.xaml) by key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;

namespace TelroVia.Ui;

public static class Build
{
    /// <summary>A style from the application's resources.</summary>
    public static Style StyleOf(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>A brush from the application's resources.</summary>
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);

    public static TextBlock Title(string text) => new() { Text = text, Style = StyleOf("RowTitle") };

    public static TextBlock Sub(string text) => new() { Text = text, Style = StyleOf("RowSub") };

    /// <summary>A title followed by chips on one wrapping line.</summary>
    public static WrapPanel TitleWithChips(string text, params FrameworkElement[] chips)
    {
        var p = new WrapPanel();
        p.Children.Add(Title(text));
        foreach (var c in chips) { c.Margin = new Thickness(8, 0, 0, 0); c.VerticalAlignment = VerticalAlignment.Center; p.Children.Add(c); }
        return p;
    }

    /// <summary>A small rounded label; kind picks its colour (live, ok, warn, off, else muted).</summary>
    public static Border Chip(string text, string kind)
    {
        var brush = Res(kind switch { "live" or "ok" => "On", "warn" => "Warn", "off" => "Off", "accent" => "Accent", _ => "Muted" });
        return new Border
        {
            CornerRadius = new CornerRadius(9), BorderBrush = brush, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 1, 8, 2),
            Child = new TextBlock { Text = text, Foreground = brush, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
        };
    }

    /// <summary>A card holding the given rows one under another.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var r in rows) stack.Children.Add(r);
        return new Border { Style = StyleOf("Card"), Child = stack };
    }

    /// <summary>
    /// An icon row: a Border holding a DockPanel whose first child is the Icon, then the optional
    /// trailing element on the far side, then body. dir marks the first row of a card, which has
    /// no divider line above it.
    /// </summary>
    public static Border Row(string icon, UIElement body, UIElement? trailing = null, bool dir = false,
        string iconColor = "Muted", double iconSize = 22)
    {
        var dock = new DockPanel { LastChildFill = true };
        var ic = new Icon { Kind = icon, Width = iconSize, Height = iconSize, Foreground = Res(iconColor), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(ic, Dock.Left);
        dock.Children.Add(ic);
        if (trailing != null) { DockPanel.SetDock(trailing, Dock.Right); dock.Children.Add(trailing); }
        dock.Children.Add(body);
        return new Border
        {
            Child = dock, Padding = new Thickness(18, 14, 18, 14), Background = Brushes.Transparent,
            BorderBrush = Res("Line"), BorderThickness = new Thickness(0, dir ? 0 : 1, 0, 0),
        };
    }

    /// <summary>A title and a muted line under it.</summary>
    public static StackPanel TextPair(object title, string sub)
    {
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(title as UIElement ?? Title(title?.ToString() ?? ""));
        p.Children.Add(Sub(sub));
        return p;
    }

    /// <summary>The placeholder of an empty list: a large faint icon and a line of text.</summary>
    public static StackPanel Empty(string icon, string text)
    {
        var p = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 40) };
        p.Children.Add(new Icon { Kind = icon, Width = 56, Height = 56, Foreground = Res("Faint"), HorizontalAlignment = HorizontalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, Style = StyleOf("Hint"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });
        return p;
    }

    /// <summary>Makes a row clickable.</summary>
    public static Button RowButton(Border row, Action click)
    {
        var b = new Button
        {
            Content = row, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Cursor = System.Windows.Input.Cursors.Hand,
            Template = RowTemplate,
        };
        b.Click += (_, _) => click();
        return b;
    }

    private static readonly ControlTemplate RowTemplate = new(typeof(Button))
    {
        VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
    };

    /// <summary>The arrow at the end of a clickable row, pointing the reading way.</summary>
    public static Icon Chevron() => new() { Kind = "chevron", Width = 18, Height = 18, Foreground = Res("Faint"), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Button content: an icon followed by text.</summary>
    public static StackPanel IconText(string icon, string text, double size = 18)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        p.Children.Add(new Icon { Kind = icon, Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return p;
    }
}
