/*
 * Shows the subscription plans fetched through the main window's service, headed by a card that
 * describes the current user's subscription. OnShown and the refresh action both call Load, which
 * hands the plan list, a staleness flag and an error text to Render. Render clears and rebuilds
 * the whole panel on every call. Each plan becomes a card with a tier tag, price, traffic and day
 * facts, an image that is fetched after the card is already on screen, and a button that opens the
 * site's purchase page. A terms card with a link always ends a successful list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Controls;
using TelroVia.Core;
using TelroVia.Ui;

namespace TelroVia.Views;

/// <summary>«خرید اشتراک»: لیست پلن‌ها از سایت، با همان تصویر و تگ رنگی‌ای که اونجا انتخاب شده.
/// خرید فعلاً تو اپ نیست؛ فعلاً می‌ره صفحهٔ خرید سایت.</summary>
public sealed class PlansView : UserControl, IView
{
    private readonly MainWindow _w;
    /// <summary>
    /// The view's only content; every Render clears and refills it, so no control survives between
    /// loads.
    /// </summary>
    private readonly StackPanel _root = new();
    /// <summary>
    /// True only while Load is awaiting the fetch, so a refresh pressed during a fetch is dropped
    /// rather than queued.
    /// </summary>
    private bool _loading;

    public PlansView(MainWindow w)
    {
        _w = w;
        Content = _root;
    }

    public string Title => "اشتراک‌ها";

    public IReadOnlyList<TopAction> Actions =>
    [
        new("refresh", "به‌روزرسانی", () => _ = Load(), false),
    ];

    public async void OnShown() => await Load();

    private async Task Load()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        try
        {
            // The placeholder appears only on the first load, while the panel is empty; on a
            // refresh the old list stays visible until Render replaces it.
            if (_root.Children.Count == 0)
            {
                _root.Children.Add(new TextBlock
                {
                    Style = Build.StyleOf("Hint"), Text = "در حال گرفتن اشتراک‌ها از سایت…", HorizontalAlignment = HorizontalAlignment.Center,
                });
            }

            // A null info means there is no list at all, and err may explain why; stale means info
            // is an earlier copy that is shown because the site could not be reached.
            var (info, stale, err) = await _w.Svc.LoadPlans();
            Render(info, stale, err);
        }
        finally
        {
            // Reset in finally so a thrown fetch still lets the next refresh run.
            _loading = false;
        }
    }

    private void Render(PlansInfo? info, bool stale, string? err)
    {
        // The current-subscription card is added first on every path, even when the plans failed
        // to load.
        _root.Children.Clear();
        _root.Children.Add(Current());

        if (info is null)
        {
            _root.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = err ?? "اشتراک‌ها گرفته نشد", Foreground = Build.Res("ErrText") });
            // Returning here also leaves out the terms card.
            return;
        }
        if (stale)
        {
            _root.Children.Add(new TextBlock
            {
                Style = Build.StyleOf("Hint"), Text = "سایت در دسترس نیست؛ آخرین فهرستی که دیده شده:", Margin = new Thickness(6, 0, 6, 8),
            });
        }
        // This is not an else: with zero plans the loop below adds nothing, and the terms card is
        // still appended.
        if (info.Plans.Count == 0)
        {
            _root.Children.Add(Build.Empty("package", "هنوز اشتراکی برای فروش تعریف نشده."));
        }
        foreach (var p in info.Plans)
        {
            _root.Children.Add(PlanCard(p, info.PurchaseEnabled));
        }
        _root.Children.Add(Terms(info.TermsUrl));
    }

    // --- بلوک «اشتراک فعلی» ---
    private Border Current()
    {
        // Null when there is no session, no account or no subscription, which leads to the last
        // branch below.
        var sub = _w.S?.Account?.Subscription;
        var stack = new StackPanel();
        string title, sub2;
        // The pattern fails when S is null, so a missing session is treated like a signed-in user
        // with no subscription.
        if (_w.S is { SignedIn: false })
        {
            title = "اشتراک"; sub2 = "برای خرید و دیدن اشتراکت وارد حسابت شو. حساب تازه ۲ گیگ ترافیک رایگان یک‌ماهه دارد.";
        }
        else if (sub is { Active: true })
        {
            // Falls back to the tier's display name when the plan has no name of its own.
            title = "اشتراک فعال: " + (sub.PlanName ?? Tiers.Name(sub.PlanTier));
            // With no expiry date the subtitle just says it is active.
            sub2 = sub.ExpiresAt is { } e ? "تا " + Fmt.WhenIso(e, withTime: false) : "فعال";
        }
        else if (sub is { Subscriber: true })
        {
            // Reached for someone who has subscribed before but whose plan is no longer active.
            title = "اشتراکت تمام شده"; sub2 = "برای ادامه یکی از اشتراک‌های زیر را بگیر.";
        }
        else
        {
            title = "هنوز اشتراکی نخریده‌ای"; sub2 = "با بسته‌ی رایگان ثبت‌نام کار می‌کنی؛ برای حجم بیشتر یکی از اشتراک‌ها را انتخاب کن.";
        }
        stack.Children.Add(Build.Title(title));
        stack.Children.Add(Build.Sub(sub2));

        // Only an active subscription tints the crown; otherwise it keeps the Muted colour given
        // to Build.Row.
        var crown = sub is { Active: true } ? sub.PlanTier : null;
        var wrap = Build.Row("crown", stack, null, true, "Muted", 64);
        // The casts below expect Build.Row to return a Border around a DockPanel whose first child
        // is the Icon; any other layout throws InvalidCastException here.
        if (crown is not null)
        {
            ((Icon)((DockPanel)((Border)wrap).Child).Children[0]).Foreground = Tiers.Brush(crown);
        }
        return new Border { Style = Build.StyleOf("Card"), Child = wrap, Margin = new Thickness(0, 0, 0, 14) };
    }

    // --- کارت یک پلن ---
    private Border PlanCard(PlanInfo p, bool purchaseEnabled)
    {
        var accent = Tiers.Brush(p.Tier);
        var card = new StackPanel { Margin = new Thickness(18, 16, 18, 18) };

        // تصویر
        var img = new Image
        {
            Stretch = Stretch.Uniform, MaxHeight = 190, HorizontalAlignment = HorizontalAlignment.Center,
            Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 14),
        };
        // The Image starts collapsed and is shown only after LoadImage succeeds, so a plan with no
        // image, or a failed fetch, leaves no empty space.
        var imgBorder = new Border { CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = img };
        card.Children.Add(imgBorder);
        if (p.ImageUrl is { } url)
        {
            // Not awaited, so the card is returned and displayed before the picture arrives.
            _ = LoadImage(img, url);
        }

        // سربرگ: تگ + نام
        var head = new DockPanel();
        var tag = new Border
        {
            Background = Tiers.Brush(p.Tier, 46), BorderBrush = Tiers.Brush(p.Tier, 128), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999), Padding = new Thickness(10, 2, 10, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = Tiers.Name(p.Tier), Foreground = accent, FontSize = 12, FontWeight = FontWeights.Bold },
        };
        // The tag is docked right before it is added, so the name added after it fills the
        // remaining width as the DockPanel's last child.
        DockPanel.SetDock(tag, Dock.Right);
        head.Children.Add(tag);
        head.Children.Add(new TextBlock { Text = p.Name, FontSize = 19, FontWeight = FontWeights.ExtraBold, VerticalAlignment = VerticalAlignment.Center });
        card.Children.Add(head);

        // قیمت + مشخصات
        card.Children.Add(new TextBlock
        {
            Text = Fmt.Toman(p.PriceToman), FontSize = 24, FontWeight = FontWeights.ExtraBold, Foreground = accent, Margin = new Thickness(0, 10, 0, 2),
        });
        var facts = new WrapPanel { Margin = new Thickness(0, 4, 0, 10) };
        facts.Children.Add(Fact("traffic", Fmt.Traffic(p.TrafficBytes)));
        facts.Children.Add(Fact("calendar", Fmt.PersianDigits(p.Days.ToString()) + " روز"));
        card.Children.Add(facts);

        // توضیحات
        if (p.Description.Length > 0)
        {
            card.Children.Add(new TextBlock
            {
                Text = p.Description, TextWrapping = TextWrapping.Wrap, Foreground = Build.Res("Muted"), FontSize = 13.5, LineHeight = 22,
                Margin = new Thickness(0, 0, 0, 14),
            });
        }

        // دکمه خرید: فعلاً می‌رود صفحهٔ خرید سایت
        var buy = new Button { Style = Build.StyleOf("BtnPrimary"), Content = purchaseEnabled ? "خرید از سایت" : "خرید", IsEnabled = purchaseEnabled, MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Left };
        // The slug is URL-escaped before it goes into the query, so a slug "pro plus" becomes
        // "/dashboard?plan=pro%20plus".
        buy.Click += (_, _) => AppService.OpenUrl(_w.Svc.SiteUrl("/dashboard?plan=" + Uri.EscapeDataString(p.Slug)));
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal };
        btnRow.Children.Add(buy);
        // When purchase is off the button stays disabled, and a chip beside it explains the
        // reason.
        if (!purchaseEnabled)
        {
            var soon = Build.Chip("به‌زودی", "warn");
            soon.Margin = new Thickness(10, 0, 0, 0);
            btnRow.Children.Add(soon);
        }
        card.Children.Add(btnRow);

        return new Border { Style = Build.StyleOf("Card"), Margin = new Thickness(0, 0, 0, 14), Child = card, BorderBrush = Tiers.Brush(p.Tier, 102) };
    }

    private static StackPanel Fact(string icon, string text)
    {
        var f = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 0) };
        f.Children.Add(new Icon { Kind = icon, Width = 17, Height = 17, Foreground = Build.Res("Accent"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        f.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return f;
    }

    /// <summary>تصویر پشت یک پلن از سایت.</summary>
    private async Task LoadImage(Image image, string url)
    {
        // A null result or an image that cannot be decoded returns quietly, and the image stays
        // collapsed.
        var bytes = await _w.Svc.Image(url);
        if (bytes is null)
        {
            return;
        }
        var src = Images.FromBytes(bytes, 900);
        if (src is null)
        {
            return;
        }
        image.Source = src;
        image.Visibility = Visibility.Visible;
    }

    // --- قوانین خرید (خلاصه) ---
    private Border Terms(string? termsUrl)
    {
        var stack = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
        stack.Children.Add(new TextBlock { Text = "قوانین خرید اشتراک (خلاصه)", FontWeight = FontWeights.Bold, FontSize = 14.5, Margin = new Thickness(0, 0, 0, 8) });
        // Three fixed rules, each rendered as a bullet and a wrapping line.
        foreach (var line in new[]
        {
            "TelroVia یک بوستر برای بازی eFootball است، نه اینترنت عمومی. با هر نوع سوءاستفاده، حساب کاربری مسدود می‌شود.",
            "اگر اینترنت کشور قطعی سراسری داشته باشد، سرویس ما هم قطع می‌شود؛ به‌محض بازگشت شرایط عادی، ادامه‌ی اشتراکت را داری.",
            "خرید فعلاً ممکن نیست (به‌زودی).",
        })
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var bullet = new TextBlock { Text = "•", Foreground = Build.Res("Accent"), FontSize = 15, Margin = new Thickness(0, 0, 8, 0) };
            // The bullet is docked left so the text beside it takes the rest of the row and wraps
            // under itself.
            DockPanel.SetDock(bullet, Dock.Left);
            row.Children.Add(bullet);
            row.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Foreground = Build.Res("Muted"), FontSize = 13.5, LineHeight = 22 });
            stack.Children.Add(row);
        }
        var full = new Button
        {
            Style = Build.StyleOf("BtnSm"), Content = Build.IconText("external", "قوانین و مقررات خرید اشتراک", 16),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0),
        };
        // If MediaUrl yields null, the subscription section of the site's terms page is opened
        // instead.
        full.Click += (_, _) => AppService.OpenUrl(_w.Svc.MediaUrl(termsUrl) ?? _w.Svc.SiteUrl("/terms#subscription"));
        stack.Children.Add(full);
        return new Border { Style = Build.StyleOf("Card"), Child = stack };
    }
}
