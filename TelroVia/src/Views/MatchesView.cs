/*
 * Lists recorded matches as clickable rows and re-checks them every three seconds while this view
 * is current. Each check compares a signature string with the last one, and rows are rebuilt only
 * when it differs. The timer stops itself on the first tick after another view becomes current.
 * The match being recorded, if any, is marked with a live chip, and clicking a row calls
 * `_w.OpenMatch` with that match's name.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelroVia.Core;
using TelroVia.Ui;
using TelroVia.Views;

namespace TelroVia.Views;

public sealed class MatchesView : UserControl, IView
{
    public string Title => "گراف مسابقه‌ها";
    readonly MainWindow _w;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    readonly StackPanel _list = new();
    readonly StackPanel _empty = Build.Empty("activity", "هنوز مسابقه‌ای ثبت نشده.");
    readonly Border _card;
    /// <summary>
    /// Every signature contains "|", so the initial empty value never matches and the first Load
    /// always builds the list.
    /// </summary>
    string _sig = "";

    public MatchesView(MainWindow w)
    {
        _w = w;
        _card = new Border { Style = Build.StyleOf("Card"), Child = _list };
        var col = new StackPanel();
        col.Children.Add(new TextBlock { Style = Build.StyleOf("Lead"), Text = "هر بار که بازی به سرور مسابقه‌ی Konami وصل می‌شود، برنامه هر ثانیه پینگ را ثبت می‌کند (تا وقتی برنامه روشن و برنامه باز است). روی هر مسابقه بزن تا گراف لحظه‌به‌لحظه‌اش را ببینی." });
        col.Children.Add(_empty);
        col.Children.Add(_card);
        Content = col;
        // Tick checks ownership instead of relying on a hide event, stopping the timer once the
        // view is no longer current.
        _timer.Tick += async (_, _) => { if (ReferenceEquals(_w.CurrentView, this)) await Load(); else _timer.Stop(); };
    }

    public async void OnShown()
    {
        // Loads once before starting the timer, so the first tick comes three seconds after the
        // initial list.
        await Load();
        _timer.Start();
    }

    async Task Load()
    {
        var list = await Task.Run(Matches.List);
        // Only an active Live entry contributes its File; otherwise null, which adds nothing to
        // the signature.
        var live = _w.S?.Live is { Active: true } l ? l.File : null;
        // For a live file "x" and matches a and b, the signature is
        // "x|a:duration:avg,b:duration:avg". A new match, a changed duration or average, or a
        // change in the live file triggers a rebuild.
        var sig = live + "|" + string.Join(",", list.Select(m => $"{m.Name}:{m.Duration}:{m.Avg}"));
        if (sig == _sig) return;
        _sig = sig;

        _empty.Visibility = list.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        _card.Visibility = list.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _list.Children.Clear();
        var first = true;
        foreach (var m in list)
        {
            // Matches without an average get a shorter line with only the duration. A missing Max
            // is shown as its default value.
            var meta = m.Avg is not { } avg ? "مدت " + Fmt.Clock(m.Duration) + " · بدون پاسخ"
                : $"مدت {Fmt.Clock(m.Duration)} · میانگین {Fmt.Ms(avg)} · بیشینه {Fmt.Ms(m.Max.GetValueOrDefault())} · بی‌پاسخ {Fmt.D1(m.Loss)}٪ · {m.Spikes} لحظه‌ی لگ";
            // The row whose name equals the live file gets the live chip.
            UIElement title = m.Name != live ? Build.Title(Fmt.When(m.Start, true))
                : Build.TitleWithChips(Fmt.When(m.Start, true), Build.Chip("در حال ثبت", "live"));
            var name = m.Name;
            _list.Children.Add(Build.RowButton(Build.Row("activity", Build.TextPair(title, meta), Build.Chevron(), first, "Muted"), () => _w.OpenMatch(name)));
            // Only the first row passes true to `Build.Row`.
            first = false;
        }
    }
}
