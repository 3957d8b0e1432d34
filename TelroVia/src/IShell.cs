/*
 * Declares what views need from the main window: the app service, state and log, a log sequence
 * that LogView compares to skip redraws, navigation, scrolling, toasts and an awaitable
 * confirmation.
 */
using TelroVia.Core;

namespace TelroVia;

/// <summary>آنچه نماها از پنجره‌ی اصلی می‌خواهند (MainWindow پیاده‌اش می‌کند).</summary>
public interface IShell
{
    AppService Svc { get; }
    AppState S { get; }
    Log Log { get; }
    long LogSeq { get; }
    void Go(string name, bool push = true, bool replace = false);
    void Back();
    void GoHome();
    void ScrollToTop();
    void ScrollToEnd();
    bool IsScrolledToEnd();
    void Toast(string text, string kind = "info");
    Task<bool> Confirm(string title, string body, string ok = "حذف");
}
