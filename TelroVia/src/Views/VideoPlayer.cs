/*
 * Builds an inline video player that creates its MediaElement only when the poster's Play button
 * is clicked, so nothing loads before the user asks. Once the media opens, the play/pause button
 * is enabled, and the seek slider too if a duration is known. A 400 ms timer, running only while
 * playing, moves the slider and time text. Dragging the thumb sets a flag so timer updates don't
 * fight it; the seek is applied when the drag ends or the track is clicked. Any open failure, or
 * an exception from Play, removes the media and shows a panel with a browser link.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;
using static TelroVia.Ui.Build;

namespace TelroVia.Views;

/// <summary>A compact video player: poster with a Play control, then a MediaElement
/// with play/pause and a seek slider. Any failure offers to open the video in the browser.</summary>
public sealed class VideoPlayer : Border
{
    private readonly string _url;
    private readonly Grid _stage;
    private readonly Slider _seek;
    private readonly TextBlock _time;
    private readonly Button _play;
    /// <summary>
    /// Runs only while _playing is true; SetPlaying starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly StackPanel _fallback;
    /// <summary>
    /// Null before Start and again after Failed; every media-touching method checks it first.
    /// </summary>
    private MediaElement? _media;
    private bool _playing;
    /// <summary>
    /// Set between the thumb's DragStarted and DragCompleted so UpdateTime leaves the slider value
    /// alone.
    /// </summary>
    private bool _dragging;

    public VideoPlayer(string url)
    {
        _url = url;
        CornerRadius = new CornerRadius(12);
        ClipToBounds = true;
        Background = Brushes.Black;
        Margin = new Thickness(0, 4, 0, 10);

        // Poster and fallback panel share this single cell, both centered.
        _stage = new Grid { Height = 300, Background = Brushes.Black };
        var poster = new Button { Style = StyleOf("Pill"), Content = IconText("play", "پخش ویدئو", 20), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        poster.Click += (_, _) => Start(poster);
        _stage.Children.Add(poster);

        _fallback = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        _fallback.Children.Add(new TextBlock { Text = "پخش این ویدئو در برنامه ممکن نشد", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
        var open = new Button { Style = StyleOf("BtnSm"), Content = IconText("external", "باز کردن در مرورگر", 16), HorizontalAlignment = HorizontalAlignment.Center };
        open.Click += (_, _) => AppService.OpenUrl(url);
        _fallback.Children.Add(open);
        _stage.Children.Add(_fallback);

        _play = new Button { Style = StyleOf("IconButton"), Width = 36, Height = 36, IsEnabled = false, ToolTip = "پخش / توقف", Content = new Icon { Kind = "play", Width = 18, Height = 18 } };
        AutomationProperties.SetName(_play, "پخش / توقف");
        _play.Click += (_, _) => Toggle();
        // Range 0..1 is a placeholder until MediaOpened sets Maximum to the duration in seconds.
        // LeftToRight keeps the timeline from mirroring under a right-to-left parent.
        _seek = new Slider { Minimum = 0, Maximum = 1, IsEnabled = false, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
        _time = new TextBlock { Text = "0:00", Foreground = Brushes.White, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, FlowDirection = FlowDirection.LeftToRight, MinWidth = 76 };
        var openBtn = new Button { Style = StyleOf("IconButton"), Width = 36, Height = 36, ToolTip = "باز کردن در مرورگر", Content = new Icon { Kind = "external", Width = 17, Height = 17 } };
        AutomationProperties.SetName(openBtn, "باز کردن در مرورگر");
        openBtn.Click += (_, _) => AppService.OpenUrl(url);
        // Children dock in order: the play button left, then the browser button and time right,
        // with the browser button outermost. The undocked slider, added last, fills the remaining
        // width.
        var bar = new DockPanel { Margin = new Thickness(8, 6, 8, 8), FlowDirection = FlowDirection.LeftToRight };
        DockPanel.SetDock(_play, Dock.Left);
        DockPanel.SetDock(openBtn, Dock.Right);
        DockPanel.SetDock(_time, Dock.Right);
        bar.Children.Add(_play);
        bar.Children.Add(openBtn);
        bar.Children.Add(_time);
        bar.Children.Add(_seek);

        var col = new StackPanel();
        col.Children.Add(_stage);
        col.Children.Add(bar);
        Child = col;

        // Drag events come from the Thumb inside the slider's template and bubble up, so they are
        // caught with AddHandler on the slider.
        _seek.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) => _dragging = true));
        _seek.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => { _dragging = false; Seek(); }));
        // Covers clicks on the track. After a drag, DragCompleted has already seeked, so this
        // skips while dragging.
        _seek.PreviewMouseLeftButtonUp += (_, _) => { if (!_dragging) Seek(); };
        _tick.Tick += (_, _) => UpdateTime();
    }

    /// <summary>
    /// Removes the poster, so Start runs at most once per control.
    /// </summary>
    private void Start(Button poster)
    {
        _stage.Children.Remove(poster);
        // Manual LoadedBehavior is required for the Play/Pause/Stop calls to take effect.
        // Close-on-unload releases the media when the control leaves the tree.
        _media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform, Volume = 0.8, Source = new Uri(_url) };
        _media.MediaOpened += (_, _) =>
        {
            _play.IsEnabled = true;
            if (_media.NaturalDuration.HasTimeSpan)
            {
                // Streams without a known duration leave seeking disabled. Math.Max keeps a
                // positive range: a 0.4 s clip gets Maximum 1.
                _seek.Maximum = Math.Max(1, _media.NaturalDuration.TimeSpan.TotalSeconds);
                _seek.IsEnabled = true;
            }
        };
        // Stop rewinds to the start, and SetPlaying(false) restores the play icon and halts the
        // timer.
        _media.MediaEnded += (_, _) => { _media.Stop(); SetPlaying(false); };
        _media.MediaFailed += (_, _) => Failed();
        // Index 0 puts the video under the fallback panel in the grid's z-order.
        _stage.Children.Insert(0, _media);
        // Play is requested before MediaOpened fires, so the timer runs while the play button is
        // still disabled.
        try { _media.Play(); SetPlaying(true); } catch (Exception) { Failed(); }
    }

    /// <summary>
    /// Stops the timer and disables both controls before removing the media, so no tick reads a
    /// closed element. With the poster already gone, the fallback's browser link is the only way
    /// left to watch.
    /// </summary>
    private void Failed()
    {
        _tick.Stop();
        _playing = false;
        _play.IsEnabled = false;
        _seek.IsEnabled = false;
        if (_media is not null)
        {
            _media.Close();
            _stage.Children.Remove(_media);
            _media = null;
        }
        _fallback.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Flips by the _playing flag rather than by querying the element's state.
    /// </summary>
    private void Toggle()
    {
        if (_media is null) return;
        if (_playing) _media.Pause();
        else _media.Play();
        SetPlaying(!_playing);
    }

    private void SetPlaying(bool on)
    {
        _playing = on;
        ((Icon)_play.Content).Kind = on ? "pause" : "play";
        if (on) _tick.Start(); else _tick.Stop();
        UpdateTime();
    }

    /// <summary>
    /// Ignored until a duration has enabled the slider. The slider's value is in seconds.
    /// </summary>
    private void Seek()
    {
        if (_media is null || !_seek.IsEnabled) return;
        _media.Position = TimeSpan.FromSeconds(_seek.Value);
        UpdateTime();
    }

    private void UpdateTime()
    {
        if (_media is null) return;
        var p = _media.Position;
        // While dragging only the text updates, so the thumb is not pulled back. Clamping keeps a
        // position past the rounded Maximum inside the range.
        if (!_dragging) _seek.Value = Math.Min(_seek.Maximum, p.TotalSeconds);
        // Shows a total of zero when the duration is unknown.
        var total = _media.NaturalDuration.HasTimeSpan ? _media.NaturalDuration.TimeSpan : TimeSpan.Zero;
        _time.Text = Fmt.Clock(p.TotalSeconds) + " / " + Fmt.Clock(total.TotalSeconds);
    }

    /// <summary>Stop playback (call before tearing the UI down).</summary>
    public void Stop()
    {
        // Stopping the timer comes first so it also halts when no media was ever created.
        _tick.Stop();
        if (_media is null) return;
        _media.Stop();
        _media.Close();
        SetPlaying(false);
    }
}
