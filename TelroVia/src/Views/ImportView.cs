/*
 * Builds the page for bringing in a config by pasting it, opening a file, or typing it. The text
 * goes to `_w.Svc.ImportConfig` on a worker thread, where a null result means success and any
 * other string is shown as the error. A card at the top shows `Svc.ImportedName` whenever a config
 * is already stored. Its remove button asks for confirmation, runs `RemoveImported` off the UI
 * thread, polls the window and then refreshes the card. Every time the view is shown, `OnShown`
 * clears the error and the text box and re-reads the stored name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelroVia.Ui;
using TelroVia.Views;

namespace TelroVia.Views;

public sealed class ImportView : UserControl, IView
{
    public string Title => "ورود با کانفیگ";
    readonly MainWindow _w;
    readonly TextBox _text;
    readonly Border _current;
    /// <summary>
    /// Holds the stored config's name wrapped in «» by Refresh, or an empty string when there is
    /// none.
    /// </summary>
    readonly TextBlock _currentName = new() { Style = Build.StyleOf("RowTitle") };
    readonly TextBlock _err = Form.Err();

    public ImportView(MainWindow w)
    {
        _w = w;
        var col = new StackPanel();
        col.Children.Add(new TextBlock { Style = Build.StyleOf("Lead"), Text = $"کانفیگی که ادمین برایت ساخته (فایل {Fmt.Iso(".conf")}، یا متنی که با {Fmt.Iso("# TelroVia:")} یا {Fmt.Iso("[Interface]")} شروع می‌شود) را این‌جا بچسبان یا فایلش را باز کن. رمز داخلش است؛ به کسی نده." });

        // Starts collapsed; only Refresh makes it visible, and only when `ImportedName` is not
        // null.
        _current = new Border { Style = Build.StyleOf("Card"), Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
        var rm = new Button { Style = Build.StyleOf("BtnSm"), Content = "حذف کانفیگ", VerticalAlignment = VerticalAlignment.Center };
        rm.Click += async (_, _) =>
        {
            // Declining the confirmation returns before anything is removed.
            if (!await _w.Confirm("کانفیگ واردشده حذف شود؟", "اگر با این کانفیگ وصل باشی، اتصال قطع می‌شود.", "حذف")) return;
            // Removal runs on the thread pool so the UI stays responsive, and `Poll` is awaited
            // before Refresh so the card is re-read only after both steps finish.
            await Task.Run(_w.Svc.RemoveImported);
            await _w.Poll();
            Refresh();
        };
        _current.Child = Build.Row("key",
            Build.TextPair(_currentName, "کانفیگ فعلی؛ کانفیگ تازه جایگزینش می‌شود"),
            rm, true, "Accent", 64);
        col.Children.Add(_current);

        // A monospaced font, left-to-right flow and NoWrap with scrollbars let config lines show
        // as written inside the otherwise right-to-left page.
        _text = new TextBox
        {
            Style = Build.StyleOf("Field"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Height = 220,
            VerticalContentAlignment = VerticalAlignment.Top,
            Padding = new Thickness(12, 10, 12, 10),
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("Mono"),
            FontSize = 12.5,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        var inner = new StackPanel { Margin = new Thickness(16) };
        inner.Children.Add(Form.Labeled("متن کانفیگ", _text, _err));

        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        var paste = new Button { Style = Build.StyleOf("Btn"), Content = Build.IconText("clipboard", "چسباندن"), Margin = new Thickness(0, 0, 4, 0) };
        // Clipboard access can throw COMException while another process holds the clipboard; that
        // case shows a warning toast. When the clipboard has no text, the box is left unchanged.
        paste.Click += (_, _) => { try { if (Clipboard.ContainsText()) _text.Text = Clipboard.GetText(); } catch (System.Runtime.InteropServices.COMException) { _w.Toast("کلیپ‌بورد در دسترس نبود؛ دوباره امتحان کن", "warn"); } };
        var open = new Button { Style = Build.StyleOf("Btn"), Content = Build.IconText("folder-open", "باز کردن فایل"), Margin = new Thickness(4, 0, 4, 0) };
        open.Click += (_, _) => OpenFile();
        var go = new Button { Style = Build.StyleOf("BtnPrimary"), Content = "وارد کردن", Margin = new Thickness(4, 0, 0, 0) };
        go.Click += async (_, _) => await Import();
        row.Children.Add(paste);
        row.Children.Add(open);
        row.Children.Add(go);
        inner.Children.Add(row);
        col.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = inner });

        col.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "با کانفیگ واردشده نیازی به حساب نیست و سقف حجمش را ادمین تعیین می‌کند. در تنظیمات صفحه‌ی اصلی می‌توانی انتخاب کنی همه‌ی ترافیک سیستم از تونل برود یا فقط بازی و Steam." });
        Content = col;
    }

    public void OnShown()
    {
        Form.ShowErr(_err, null);
        _text.Text = "";
        Refresh();
    }

    void Refresh()
    {
        var n = _w.Svc.ImportedName;
        _current.Visibility = n is null ? Visibility.Collapsed : Visibility.Visible;
        _currentName.Text = n is null ? "" : "«" + n + "»";
    }

    void OpenFile()
    {
        var dlg = new OpenFileDialog
        {
            Title = "فایل کانفیگ (AmneziaWG / TelroVia)",
            Filter = "Config (*.conf;*.txt)|*.conf;*.txt|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads"
        };
        // `ShowDialog` returns a nullable bool, so a cancel or a null result both return here.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Files over 64 × 1024 = 65,536 bytes are rejected before reading. A 70,000-byte file
            // shows the error and leaves the box untouched.
            if (new FileInfo(dlg.FileName).Length > 64 * 1024) { Form.ShowErr(_err, "این فایل کانفیگ نیست (خیلی بزرگ است)"); return; }
            _text.Text = File.ReadAllText(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Form.ShowErr(_err, "فایل خوانده نشد: " + ex.Message); }
    }

    async Task Import()
    {
        Form.ShowErr(_err, null);
        // The text is read on the UI thread before `Task.Run`, because the TextBox cannot be
        // touched from the worker.
        var text = _text.Text;
        var res = await Task.Run(() => _w.Svc.ImportConfig(text));
        // On failure the text is kept so the user can correct it and retry.
        if (res is not null) { Form.ShowErr(_err, res); return; }
        // On success the box is cleared and the window polled before navigating home.
        _text.Text = "";
        _w.Toast("کانفیگ وارد شد و انتخاب شد");
        await _w.Poll();
        _w.GoHome();
    }
}
