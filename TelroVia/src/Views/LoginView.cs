/*
 * Shows the account sign-in form plus links that open the site's register and forgot-password
 * pages or switch to the import view. `Submit` disables the button to block re-entry. It then
 * sends the identifier, passed through `Form.LatinDigits`, and the password to `_w.Svc.Login` on a
 * worker thread. A null result means success, which clears the password, polls the window and goes
 * home. Any other string is shown as the error.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelroVia.Core;
using TelroVia.Ui;
using TelroVia.Views;

namespace TelroVia.Views;

public sealed class LoginView : UserControl, IView
{
    public string Title => "ورود به حساب";
    readonly MainWindow _w;
    readonly TextBox _id = Form.Field(true);
    readonly PasswordBox _pass = Form.Password();
    readonly TextBlock _err = Form.Err();
    readonly Button _submit;

    public LoginView(MainWindow w)
    {
        _w = w;
        var col = new StackPanel();
        var head = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 10, 0, 18) };
        head.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/TelroVia.Shared;component/Assets/logo.png")), Width = 96, Height = 96, Margin = new(0, 0, 0, 10) });
        head.Children.Add(new TextBlock { Text = "ورود به حساب TelroVia", FontSize = 20, FontWeight = FontWeights.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center });
        head.Children.Add(new TextBlock { Text = "با همان ایمیل یا شماره موبایل و رمزی که در سایت ثبت‌نام کردی", Style = Build.StyleOf("RowSub"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new(0, 6, 0, 0) });
        col.Children.Add(head);

        var inner = new StackPanel { Margin = new Thickness(16) };
        inner.Children.Add(Form.Labeled("ایمیل یا شماره موبایل", _id, null, "user@mail.example  /  09120000000"));
        inner.Children.Add(Form.Labeled("رمز عبور", _pass, _err));
        // IsDefault makes Enter anywhere in the window click this button.
        _submit = new Button { Style = Build.StyleOf("BtnPrimary"), Content = "ورود", IsDefault = true, Margin = new(0, 4, 0, 0) };
        _submit.Click += async (_, _) => await Submit();
        inner.Children.Add(_submit);
        col.Children.Add(new Border { Style = Build.StyleOf("Card"), Child = inner });

        var links = new WrapPanel { Margin = new(4, 14, 4, 0) };
        links.Children.Add(Form.Link("ثبت‌نام در سایت (۲ گیگ رایگان)", () => AppService.OpenUrl(_w.Svc.SiteUrl("/register"))));
        links.Children.Add(Form.Link("فراموشی رمز", () => AppService.OpenUrl(_w.Svc.SiteUrl("/forgot-password"))));
        links.Children.Add(Form.Link("ورود با کانفیگ", () => _w.Go("import", true, true)));
        col.Children.Add(links);

        col.Children.Add(new TextBlock { Style = Build.StyleOf("Hint"), Text = "رمزت فقط برای ورود به سایت فرستاده می‌شود و روی این کامپیوتر ذخیره نمی‌شود. هر حساب حداکثر روی ۲ دستگاه هم‌زمان فعال است؛ دستگاه‌ها را از داشبورد سایت مدیریت کن." });
        Content = col;
        // Enter in the password box also calls Submit without awaiting it. The IsEnabled guard in
        // Submit drops the second call if the default button fires as well.
        _pass.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Submit(); };
    }

    public void OnShown()
    {
        Form.ShowErr(_err, null);
        // The password is cleared on every show while the identifier is kept.
        _pass.Password = "";
        // Focus is queued at Input priority so it runs after the view is in place. An empty
        // identifier gets focus; otherwise the password box does.
        Dispatcher.BeginInvoke(() => (_id.Text.Length == 0 ? (UIElement)_id : _pass).Focus(), DispatcherPriority.Input);
    }

    async Task Submit()
    {
        // Ignores calls while an earlier submit is still running.
        if (!_submit.IsEnabled) return;
        Form.ShowErr(_err, null);
        _submit.IsEnabled = false;
        _submit.Content = "در حال ورود…";
        try
        {
            // Both values are read on the UI thread before the worker starts, since controls
            // cannot be read from it.
            var id = Form.LatinDigits(_id.Text);
            var pass = _pass.Password;
            var err = await Task.Run(() => _w.Svc.Login(id, pass));
            // A failed login keeps the identifier, refocuses the password box and returns through
            // the finally block.
            if (err is not null) { Form.ShowErr(_err, err); _pass.Focus(); return; }
            _pass.Password = "";
            _w.Toast("وارد حسابت شدی");
            await _w.Poll();
            _w.GoHome();
        }
        finally
        {
            // Runs on success, on failure and on an exception, so the button is always re-enabled
            // with its original label.
            _submit.IsEnabled = true;
            _submit.Content = "ورود";
        }
    }
}
