/*
 * Shows the recent log lines in a read-only monospace box inside a card. It rebuilds the text only
 * when the shell's log sequence moves, and keeps following new lines only while the user is
 * already scrolled to the end.
 */
using System.Windows;
using System.Windows.Controls;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>لاگ برنامه؛ اگر کاربر در انتهای صفحه باشد خط‌های تازه را دنبال می‌کند</summary>
public sealed class LogView : UserControl, IView
{
    readonly IShell _w;
    readonly TextBox _text = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
        Background = null, FlowDirection = FlowDirection.LeftToRight,
    };
    long _seq = -1;

    public LogView(IShell w)
    {
        _w = w;
        _text.FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Mono");
        _text.SetResourceReference(ForegroundProperty, "Muted");
        Content = Build.Card(_text);
    }

    public string Title => "لاگ";

    /// <summary>
    /// Resetting _seq to -1 forces a full redraw and a scroll to the end whenever the view appears.
    /// </summary>
    public void OnShown() { _seq = -1; Render(); _w.ScrollToEnd(); }

    public void OnState() => Render();

    void Render()
    {
        if (_w.LogSeq == _seq) return;
        // The scroll position is checked before the text is replaced; afterwards the view would no
        // longer be at the end.
        bool follow = _seq < 0 || _w.IsScrolledToEnd();
        _seq = _w.LogSeq;
        _text.Text = string.Join("\n", _w.Log.Recent());
        if (follow) _w.ScrollToEnd();
    }
}
