/*
 * Lists the user's support tickets and offers a form for opening a new one. Load first checks the
 * cached session: signed-out users and known non-subscribers get a gate card that navigates to
 * login or plans, and no fetch is made. Otherwise Render rebuilds the panel with the form, when
 * the server allows it, and the tickets ordered by latest activity. The subject, message and error
 * controls are fields that outlive each render and are detached before they are re-added, so typed
 * text survives a refresh. Load and Create share the _busy flag, so neither starts while the other
 * is waiting.
 */
using System.Windows;
using System.Windows.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>تیکت‌های پشتیبانی: فهرست + ثبت تیکت جدید (موضوع + پیام). جزئیات/جواب
/// در <see cref="TicketView"/>. فقط کاربر اشتراک‌دار.</summary>
public sealed class TicketsView : UserControl, IView
{
    private readonly MainWindow _w;
    private readonly StackPanel _root = new();

    private readonly TextBox _subject = Form.Field();
    /// <summary>
    /// MaxLength 4000 matches the upper bound that Create checks.
    /// </summary>
    private readonly TextBox _message = new()
    {
        Style = Build.StyleOf("Field"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 130,
        VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(12, 10, 12, 10), MaxLength = 4000,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    private readonly TextBlock _err = Form.Err();
    private bool _busy;

    public TicketsView(MainWindow w)
    {
        _w = w;
        // 120 matches the subject limit that Create checks.
        _subject.MaxLength = 120;
        Content = _root;
    }

    public string Title => "پشتیبانی (تیکت)";

    public IReadOnlyList<TopAction> Actions =>
    [
        new("refresh", "به‌روزرسانی", () => _ = Load(), false),
    ];

    public async void OnShown() => await Load();

    private async Task Load()
    {
        // Shared with Create, so a refresh during a send, or the reverse, is skipped.
        if (_busy)
        {
            return;
        }
        // These gates read only cached state and run before _busy is set; a null session skips
        // both of them and goes on to fetch.
        if (_w.S is { SignedIn: false })
        {
            Gate("برای ثبت تیکت اول وارد حسابت شو.", "ورود به حساب", "login");
            return;
        }
        // Applies only when the account is loaded and states it has no subscription; a missing
        // subscription record still fetches, and the server may then answer subscription_required.
        if (_w.S?.Account?.Subscription is { Subscriber: false } && _w.S.Account is not null)
        {
            NotSubscriber(null);
            return;
        }
        _busy = true;
        try
        {
            // The placeholder appears only while the panel is empty, so a refresh keeps the old
            // list on screen meanwhile.
            if (_root.Children.Count == 0)
            {
                _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "در حال گرفتن تیکت‌ها…", HorizontalAlignment = HorizontalAlignment.Center });
            }
            var (list, err) = await _w.Svc.Tickets();
            if (list is null)
            {
                // The server's subscription refusal leads to the same gate as the local check, but
                // shows the server's message.
                if (err?.Code == "subscription_required")
                {
                    NotSubscriber(err.Message);
                    return;
                }
                _root.Children.Clear();
                _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = err?.Message ?? "تیکت‌ها گرفته نشد", Foreground = Build.Res("ErrText") });
                return;
            }
            Render(list);
        }
        finally
        {
            _busy = false;
        }
    }

    private void Gate(string text, string button, string view)
    {
        _root.Children.Clear();
        var stack = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };
        stack.Children.Add(Build.Title("پشتیبانی"));
        stack.Children.Add(new TextBlock { Text = text, Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 4, 0, 12) });
        var act = new Button { Style = Build.StyleOf("BtnPrimary"), Content = button, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 };
        // Navigates with push set to false, for example to "login" or "plans".
        act.Click += (_, _) => _w.Go(view, push: false);
        stack.Children.Add(act);
        _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = stack });
    }

    private void NotSubscriber(string? message) => Gate(message ?? "ثبت تیکت مخصوص کاربرانی است که اشتراک خریده‌اند. با خرید هر کدام از اشتراک‌ها، پشتیبانی تیکتی هم فعال می‌شود.", "مشاهده‌ی اشتراک‌ها", "plans");

    private void Render(TicketList list)
    {
        _root.Children.Clear();

        _root.Children.Add(new TextBlock { Text = "تیکت جدید", Style = Build.StyleOf("Section"), Margin = new Thickness(6, 0, 6, 8) });
        if (list.CanCreate)
        {
            var card = new StackPanel { Margin = new Thickness(16) };
            // Detach takes each reused control off its previous parent, since a WPF element can
            // have only one logical parent and re-adding it would otherwise throw.
            card.Children.Add(Form.Labeled("موضوع", Form.Detach(_subject)!, null, "مثلاً وصل نمی‌شود"));
            card.Children.Add(Form.Labeled("پیام", Form.Detach(_message)!, Form.Detach(_err), null));
            var send = new Button { Style = Build.StyleOf("BtnPrimary"), Content = Build.IconText("send", "ثبت تیکت", 20) };
            send.Click += async (_, _) => await Create();
            card.Children.Add(send);
            _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = card });
        }
        else
        {
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"), Text = "الان نمی‌توانی تیکت تازه ثبت کنی (حداکثر ۵ تیکت باز). اول جواب تیکت‌های بازت را بگیر یا ببندشان.",
                Margin = new Thickness(6, 0, 6, 0),
            });
        }

        _root.Children.Add(new TextBlock { Text = $"تیکت‌های من ({list.Tickets.Count})", Style = Build.StyleOf("Section") });
        if (list.Tickets.Count == 0)
        {
            _root.Children.Add(Build.Empty("message", "هنوز تیکتی ثبت نکرده‌ای."));
            return;
        }
        var rows = new StackPanel();
        var first = true;
        // Sorted by the last message, or by creation time when there is none, so a ticket created
        // yesterday and answered today sits above one created this morning with no reply.
        foreach (var t in list.Tickets.OrderByDescending(t => t.LastMessageAt ?? t.CreatedAt))
        {
            var head = new WrapPanel();
            head.Children.Add(Build.Title(t.Subject));
            var chip = Tickets.StatusChip(t.Status);
            chip.Margin = new Thickness(6, 0, 0, 0);
            head.Children.Add(chip);
            var body = new StackPanel();
            body.Children.Add(head);
            body.Children.Add(Build.Sub("آخرین پیام " + Fmt.WhenIso(t.LastMessageAt ?? t.CreatedAt)));
            // Copied into a local for the click handler to capture.
            var id = t.Id;
            // Answered tickets get the message icon and the "On" style; only the first row is
            // passed true.
            rows.Children.Add(Build.RowButton(Build.Row(t.Status == "answered" ? "message" : "inbox", body, Build.Chevron(), first, t.Status == "answered" ? "On" : "Muted"), () => _w.OpenTicket(id)));
            first = false;
        }
        _root.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = rows });
    }

    private async Task Create()
    {
        if (_busy)
        {
            return;
        }
        Form.ShowErr(_err);
        var subject = _subject.Text.Trim();
        var message = _message.Text.Trim();
        // Lengths are measured after trimming, so "  ab " counts as 2 characters and is rejected
        // as a subject.
        if (subject.Length is < 3 or > 120)
        {
            Form.ShowErr(_err, "موضوع باید بین ۳ تا ۱۲۰ حرف باشد");
            return;
        }
        if (message.Length is < 2 or > 4000)
        {
            Form.ShowErr(_err, "پیام را بنویس (حداکثر ۴۰۰۰ حرف)");
            return;
        }
        _busy = true;
        try
        {
            // On success the result carries the new ticket, whose Id is used to open it.
            var (th, err) = await _w.Svc.CreateTicket(subject, message);
            if (th is null)
            {
                if (err?.Code == "subscription_required")
                {
                    NotSubscriber(err.Message);
                    return;
                }
                Form.ShowErr(_err, err?.Message ?? "ثبت تیکت ناموفق بود");
                return;
            }
            // The fields are cleared only after a successful send, so text typed before a failed
            // attempt is kept.
            _subject.Text = "";
            _message.Text = "";
            _w.Toast("تیکت ثبت شد؛ جواب پشتیبانی همین‌جا می‌آید", "ok");
            // Opens the new ticket straight away instead of reloading this list.
            _w.OpenTicket(th.Ticket.Id);
        }
        finally
        {
            _busy = false;
        }
    }
}
