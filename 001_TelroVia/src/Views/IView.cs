namespace TelroVia.Views;

/// <summary>یک دکمه‌ی بالای نما: آیکن، متن راهنما، کار و قرمز بودن.</summary>
public sealed record TopAction(string Icon, string Label, Action Run, bool Danger = false);

/// <summary>نمایی که MainWindow.Go نشانش می‌دهد.</summary>
public interface IView
{
    string Title { get; }
    IReadOnlyList<TopAction> Actions => [];
    void OnShown() { }
    void OnState() { }
}
