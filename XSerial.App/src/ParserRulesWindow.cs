/*
 * Shows the given guide text in a separate, non-modal window as a read-only, wrapping, scrollable
 * text box; callers go through ShowFor, since the constructor is private.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace XSerial.App;

/// <summary>Shows the summary panel's log format guide.</summary>
public sealed class ParserRulesWindow : Window
{
    private ParserRulesWindow(string text)
    {
        Title = "요약 패널 로그 형식";
        Width = 760;
        Height = 680;
        Content = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas, Malgun Gothic"),
            Padding = new Thickness(8),
            BorderThickness = new Thickness(0),
        };
    }

    public static void ShowFor(Window owner, string text)
    {
        new ParserRulesWindow(text)
        {
            // With no owner the window centres on the screen instead of on its owner, and Show
            // rather than ShowDialog keeps the owner usable while the guide is open.
            Owner = owner,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        }.Show();
    }
}
