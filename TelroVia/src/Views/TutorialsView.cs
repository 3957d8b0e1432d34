/*
 * Lists tutorial cards fetched through the service each time the view is shown or refreshed, with
 * a note when the service reports offline data. Load rebuilds the whole panel, and Card builds one
 * card per tutorial by its Kind: image tutorials fill their picture later through LoadImage, video
 * tutorials get a VideoPlayer tracked in _players, and any body text goes into a read-only text
 * box. Tracked players are stopped when the view unloads and before every rebuild, so no discarded
 * card keeps playing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

// آموزش‌ها: متن / تصویر / ویدیو از ادمین سایت. هر بار از سرور گرفته می‌شود (در نبود سایت، آخرین نسخهٔ گرفته‌شده).
public sealed class TutorialsView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly StackPanel _root = new();
    private readonly List<VideoPlayer> _players = new(); // ویدیوهای ساخته‌شده در کارت‌ها
    /// <summary>
    /// Blocks overlapping loads; a refresh pressed during a load is ignored, not queued.
    /// </summary>
    private bool _loading;

    public TutorialsView(MainWindow w)
    {
        _w = w;
        Content = _root;
        Unloaded += (_, _) => StopVideos(); // هنگام رفتن به بخشی دیگر، صدای ویدیوها قطع شود
    }

    public string Title => "آموزش‌ها";
    public IReadOnlyList<TopAction> Actions => new[] { new TopAction("refresh", "به‌روزرسانی", () => _ = Load()) };

    public async void OnShown() => await Load();

    private void StopVideos() { foreach (var p in _players) p.Stop(); }

    private async Task Load()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // The placeholder appears only when the panel is empty; a refresh keeps the old cards
            // until the result arrives.
            if (_root.Children.Count == 0) _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "در حال گرفتن آموزش‌ها…", HorizontalAlignment = HorizontalAlignment.Center });
            var (list, offline, err) = await _w.Svc.LoadTutorials();
            // Old players are stopped and forgotten before their cards are removed, since Unloaded
            // alone would miss cards discarded while the view stays open.
            StopVideos(); _players.Clear();
            _root.Children.Clear();
            // A null list means nothing can be shown, so only the error text (or a default
            // message) appears.
            if (list == null) { _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = err ?? "آموزش‌ها گرفته نشد", Foreground = Build.Res("ErrText") }); return; }
            if (offline) _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "سایت در دسترس نیست؛ آخرین آموزش‌هایی که گرفته شده:", Margin = new Thickness(6, 0, 6, 10) });
            // An empty list still shows the offline note above it when that flag is set.
            if (list.Count == 0) _root.Children.Add(Build.Empty("book", "هنوز آموزشی منتشر نشده."));
            foreach (var t in list) _root.Children.Add(Card(t));
        }
        finally { _loading = false; }
    }

    private Border Card(TutorialInfo t)
    {
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Any Kind other than video or image gets the book icon.
        var icon = new Icon { Kind = t.Kind == "video" ? "video" : t.Kind == "image" ? "image" : "book", Foreground = Build.Res("Accent"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(icon, Dock.Left);
        head.Children.Add(icon);
        head.Children.Add(new TextBlock { Text = t.Title, FontSize = 16.5, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(head);

        // An image tutorial with a null MediaUrl shows only its title and body.
        if (t.Kind == "image" && t.MediaUrl != null)
        {
            // The image stays collapsed and the note stands in its place until LoadImage succeeds.
            var img = new Image { Stretch = Stretch.Uniform, MaxHeight = 420, Margin = new Thickness(0, 4, 0, 10), Visibility = Visibility.Collapsed };
            var note = new TextBlock { Style = Build.StyleOf("Hint"), Text = "در حال بارگیری تصویر…", Margin = new Thickness(0, 4, 0, 10) };
            stack.Children.Add(new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = img });
            stack.Children.Add(note);
            // Not awaited: the card is returned at once and LoadImage fills it in later.
            _ = LoadImage(img, note, t.MediaUrl);
        }
        else if (t.Kind == "video")
        {
            // The video address goes through Svc.MediaUrl, and a null result leaves the card
            // without a player.
            var url = _w.Svc.MediaUrl(t.MediaUrl);
            if (url != null)
            {
                var player = new VideoPlayer(url!);
                _players.Add(player); // هنگام ترک نما، صدا قطع شود
                stack.Children.Add(player);
            }
        }
        // A read-only TextBox instead of a TextBlock lets the reader select the text; CRLF line
        // endings become LF first.
        if (t.Body.Length > 0)
            stack.Children.Add(new TextBox { Text = t.Body.Replace("\r\n", "\n"), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Build.Res("Muted"), FontSize = 14, Padding = new Thickness(0), Margin = new Thickness(0, 4, 0, 0) });

        return new Border { Style = Build.StyleOf("Card"), Child = stack, Margin = new Thickness(0, 0, 0, 14) };
    }

    private async Task LoadImage(Image image, TextBlock note, string url)
    {
        var bytes = await _w.Svc.Image(url);
        // src stays null both when the download returned nothing and when the bytes could not be
        // turned into an image.
        var src = bytes == null ? null : Images.FromBytes(bytes, 1200);
        // The two messages tell those cases apart: no bytes means the download failed, bytes
        // without a source means the image could not be shown.
        if (src == null) { note.Text = bytes == null ? "تصویر بارگیری نشد (اینترنت یا سایت در دسترس نیست)" : "این تصویر در ویندوز نمایش داده نشد"; return; }
        image.Source = src; image.Visibility = Visibility.Visible; note.Visibility = Visibility.Collapsed;
    }
}
