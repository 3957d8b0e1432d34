/*
 * Shows one support ticket: a header card with subject, status chip and creation time, the message
 * bubbles, and a reply box. Open picks the ticket id and clears old content when the id changes,
 * and OnShown then calls Load, which fetches the thread from the service and rebuilds everything
 * through Render. Send and Close post to the service and then reload. A single _busy flag keeps
 * Load, Send and Close from overlapping, and Actions offer the close button only while the loaded
 * ticket's status is not "closed".
 */
using System.Windows;
using System.Windows.Controls;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

// گفتگوهای پشتیبانی: با هر باز کردن از سایت (همهٔ پیام‌ها) و بعد از هر ارسال با نسخهٔ سرور به‌روز می‌شود. تیکت بسته با پیام تازه دوباره باز می‌شود.
public sealed class TicketView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly StackPanel _root = new();
    /// <summary>
    /// The reply box and error text are created once and kept across renders, so a typed draft
    /// survives a reload; each Render places them into new panels.
    /// </summary>
    private readonly TextBox _reply;
    private readonly TextBlock _err = Form.Err();
    /// <summary>
    /// An empty id means no ticket is chosen yet, and Load does nothing until Open sets one.
    /// </summary>
    private string _id = "";
    private TicketThread? _thread;
    private bool _busy;

    public TicketView(MainWindow w)
    {
        _w = w;
        _reply = new TextBox
        {
            Style = Build.StyleOf("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Height = 110, VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 10, 12, 10),
            MaxLength = 4000, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Content = _root;
    }

    public string Title => "تیکت";
    /// <summary>
    /// The pattern fails while _thread is null, so before the first successful load only refresh is
    /// offered.
    /// </summary>
    public IReadOnlyList<TopAction> Actions => _thread is { Ticket.Status: not "closed" }
        ? new[] { new TopAction("refresh", "به‌روزرسانی", () => _ = Load()), new TopAction("lock", "بستن تیکت", () => _ = Close(), true) }
        : new[] { new TopAction("refresh", "به‌روزرسانی", () => _ = Load()) };

    public void Open(string id)
    {
        // Switching to a different id drops the old thread, content and draft so they never appear
        // under the new ticket; reopening the same id keeps them.
        if (_id != id) { _thread = null; _root.Children.Clear(); _reply.Text = ""; }
        _id = id;
    }

    public async void OnShown() => await Load();

    private async Task Load()
    {
        if (_id == "" || _busy) return;
        // The id is captured so the result can be checked against the ticket that is open when the
        // await returns; if another was opened meanwhile, the finally block starts a fresh Load
        // for it once _busy is cleared.
        var id = _id;
        _busy = true;
        try
        {
            // The placeholder appears only on the first load; a refresh keeps the current thread
            // visible until it is replaced.
            if (_thread == null) _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "در حال گرفتن تیکت…", HorizontalAlignment = HorizontalAlignment.Center });
            var (t, err) = await _w.Svc.Ticket(id);
            if (id != _id) return; // تیکت دیگری باز شده؛ finally آن را می‌گیرد
            // On failure with nothing shown yet, the placeholder is removed; with a thread already
            // shown, that view stays and only a toast appears.
            if (t == null) { if (_thread == null) _root.Children.Clear(); _w.Toast(err?.Message ?? "تیکت گرفته نشد", "error"); return; }
            _thread = t;
            Render();
        }
        finally { _busy = false; if (id != _id) _ = Load(); }
    }

    private void Render()
    {
        // Render is only reached after Load has stored a non-null thread.
        var t = _thread!;
        _root.Children.Clear();

        // سرایند تیکت
        var head = new StackPanel { Margin = new Thickness(18, 14, 18, 14) };
        var title = new WrapPanel();
        title.Children.Add(new TextBlock { Text = t.Ticket.Subject, FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        var chip = Tickets.StatusChip(t.Ticket.Status); chip.Margin = new Thickness(8, 0, 0, 0);
        title.Children.Add(chip);
        head.Children.Add(title);
        head.Children.Add(Build.Sub("ثبت " + Fmt.WhenIso(t.Ticket.CreatedAt, true)));
        _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = head, Margin = new Thickness(0, 0, 0, 10) });

        // پیام‌ها
        var log = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Any message not from an admin is drawn as the user's own.
        foreach (var m in t.Messages) log.Children.Add(Tickets.Bubble(m, isMine: !m.FromAdmin, supportName: "پشتیبانی"));
        _root.Children.Add(log);

        // پاسخ
        var reply = new StackPanel { Margin = new Thickness(16) };
        // For a closed ticket the label warns that sending reopens it.
        reply.Children.Add(Form.Labeled(t.Ticket.Status == "closed" ? "پیام تازه (تیکت دوباره باز می‌شود)" : "پاسخ",
            Form.Detach(_reply), Form.Detach(_err)));
        var send = new Button { Style = Build.StyleOf("BtnPrimary"), Content = Build.IconText("send", "ارسال", 20) };
        send.Click += async (_, _) => await Send();
        reply.Children.Add(send);
        _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = reply });

        // The window re-reads Actions here because they depend on the status just loaded.
        _w.RefreshActions(this);
    }

    private async Task Send()
    {
        if (_busy || _thread == null) return;
        Form.ShowErr(_err, null);
        var body = _reply.Text.Trim();
        // The check runs on the trimmed text, so "a" padded with spaces (length 1) is rejected.
        if (body.Length is < 2 or > 4000) { Form.ShowErr(_err, "پیام را بنویس (حداکثر ۴۰۰۰ حرف)"); return; }
        _busy = true;
        try
        {
            var (ok, err) = await _w.Svc.ReplyTicket(_id, body);
            if (ok is null) { Form.ShowErr(_err, err?.Message ?? "ارسال نشد"); return; }
            // The draft is cleared only after success; on failure it stays for a retry.
            _reply.Text = "";
        }
        finally { _busy = false; }
        // Load runs after the finally has cleared _busy; called inside the try, its busy guard
        // would skip it.
        await Load();
        _w.ScrollToEnd();
    }

    private async Task Close()
    {
        if (_busy || _thread == null) return;
        if (!await _w.Confirm("تیکت بسته شود؟", "اگر بعداً پیام تازه‌ای بفرستی، دوباره باز می‌شود.", "بستن")) return;
        _busy = true;
        try
        {
            var (ok, err) = await _w.Svc.CloseTicket(_id);
            if (ok == null) _w.Toast(err?.Message ?? "بسته نشد", "error");
            else _w.Toast("تیکت بسته شد", "ok");
        }
        finally { _busy = false; }
        // Reloads whatever the result, so the status chip and Actions match the server.
        await Load();
    }
}
