/*
 * Form parts shared by the sign-in, import and ticket screens: styled fields, a hidden error line
 * under them, labelled groups and text links.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TelroVia.Ui;

public static class Form
{
    /// <summary>A text field; ltr for input such as an e-mail address or a phone number.</summary>
    public static TextBox Field(bool ltr = false) =>
        new() { Style = Build.StyleOf("Field"), FlowDirection = ltr ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };

    public static PasswordBox Password() => new() { Style = Build.StyleOf("Field"), FlowDirection = FlowDirection.LeftToRight };

    /// <summary>The error line of a form, hidden until ShowErr gives it a message.</summary>
    public static TextBlock Err() => new()
    {
        Foreground = Build.Res("ErrText"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed,
    };

    /// <summary>Shows message in the error line, or hides it when message is empty.</summary>
    public static void ShowErr(TextBlock err, string? message = null)
    {
        err.Text = message ?? "";
        err.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>A label over a field, with the field's error line and an optional hint (placeholder-like line).</summary>
    public static StackPanel Labeled(string label, UIElement field, TextBlock? err, string? hint = null)
    {
        var p = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        p.Children.Add(new TextBlock { Text = label, Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 0, 0, 6) });
        p.Children.Add(field);
        if (hint != null) p.Children.Add(new TextBlock { Text = hint, Style = Build.StyleOf("Hint"), Margin = new Thickness(0, 4, 0, 0) });
        if (err != null) p.Children.Add(err);
        return p;
    }

    /// <summary>A clickable text link.</summary>
    public static TextBlock Link(string text, Action click)
    {
        var link = new Hyperlink(new Run(text)) { Foreground = Build.Res("Accent"), TextDecorations = null };
        link.Click += (_, _) => click();
        return new TextBlock(link) { Margin = new Thickness(0, 0, 16, 0), FontSize = 13.5 };
    }

    /// <summary>Persian and Arabic-Indic digits replaced by Latin ones; other characters stay.</summary>
    public static string LatinDigits(string s)
    {
        var c = s.ToCharArray();
        for (int i = 0; i < c.Length; i++)
        {
            if (c[i] is >= '۰' and <= '۹') c[i] = (char)('0' + (c[i] - '۰'));
            else if (c[i] is >= '٠' and <= '٩') c[i] = (char)('0' + (c[i] - '٠'));
        }
        return new string(c);
    }

    /// <summary>Takes an element out of the panel it sits in, so a rebuilt form can hold it again.</summary>
    public static T? Detach<T>(T? el) where T : FrameworkElement
    {
        if (el?.Parent is Panel p) p.Children.Remove(el);
        else if (el?.Parent is Decorator d) d.Child = null;
        return el;
    }
}
