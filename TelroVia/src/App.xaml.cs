using System.Windows;
using TelroVia.Core;

namespace TelroVia;

/// <summary>شروع برنامه: یک AppService ساخته و راه‌اندازی می‌شود و پنجره‌ی اصلی آن را نشان می‌دهد.</summary>
public partial class App : Application
{
    AppService? _svc;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _svc = new AppService();
        _svc.Start();
        new MainWindow(_svc).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _svc?.Shutdown();
        _svc?.Log.Dispose();
        base.OnExit(e);
    }
}
