/*
 * Checks that ToastXml adds the right-to-left mark U+200F only to text in a right-to-left script.
 */
namespace TelroVia.Tests;

public class NotifyTests
{
    [Fact]
    public void Toast_marks_only_right_to_left_text()
    {
        Assert.DoesNotContain("\u200F", Notify.ToastXml(new InboxItem("1", "reply", "Ticket answered", "See the reply")), StringComparison.Ordinal);
        Assert.Contains("<text>\u200Fپاسخ تیکت</text>", Notify.ToastXml(new InboxItem("2", "reply", "پاسخ تیکت", "")), StringComparison.Ordinal);
    }
}
