namespace TelroVia.Views;

/// <summary>یک دکمه‌ی بالای نما: آیکن، متن راهنما، کار و قرمز بودن.</summary>
public sealed class TopAction(string icon, string label, Action run, bool danger = false)
{
    public string Icon { get; } = icon;
    public string Label { get; } = label;
    public Action Run { get; } = run;
    public bool Danger { get; } = danger;
}

/// <summary>نمایی که MainWindow.Go نشانش می‌دهد.</summary>
public interface IView
{
    string Title { get; }
    IReadOnlyList<TopAction> Actions => [];
    void OnShown() { }
    void OnState() { }
}
