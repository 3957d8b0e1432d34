/*
 * Ticket parts: the status chip of a ticket and the chat bubble of one message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelroVia.Core;

namespace TelroVia.Ui;

public static class Tickets
{
    public static Border StatusChip(string status) =>
        Build.Chip(TicketInfo.StatusText(status), status switch { "answered" => "ok", "open" => "warn", _ => "muted" });

    /// <summary>One message: the user's own on the reading side, support's on the other, with author and time.</summary>
    public static Border Bubble(TicketMessage m, bool isMine, string supportName)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = (isMine ? L.T("شما") : supportName) + " · " + Fmt.WhenIso(m.CreatedAt, true),
            Style = Build.StyleOf("RowSub"), Margin = new Thickness(0, 0, 0, 4),
        });
        stack.Children.Add(new TextBox
        {
            Text = m.Body, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), FontSize = 14, FlowDirection = L.FlowOf(m.Body),
        });
        return new Border
        {
            Child = stack, CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 10, 14, 12),
            Margin = isMine ? new Thickness(0, 0, 60, 10) : new Thickness(60, 0, 0, 10),
            Background = isMine ? Build.Res("Surface") : Tiers.Brush("", 40),
            BorderBrush = Build.Res("Line"), BorderThickness = new Thickness(1),
            HorizontalAlignment = isMine ? HorizontalAlignment.Left : HorizontalAlignment.Right,
        };
    }
}
