/*
 * Plan tiers on screen: the tier's colour (from Metal.TierColor) as a brush, and its name.
 */
using System.Windows.Media;

namespace TelroVia.Ui;

public static class Tiers
{
    public static Brush Brush(string? tier, byte alpha = 255)
    {
        var c = Metal.TierColor(tier ?? "");
        var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    public static string Name(string? tier) => tier switch
    {
        "bronze" => L.T("برنزی"),
        "silver" => L.T("نقره‌ای"),
        "gold" => L.T("طلایی"),
        "diamond" => L.T("الماسی"),
        _ => L.T("پایه"),
    };
}
