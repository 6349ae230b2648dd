/*
 * Builds a modal window that lists each bundled component with its licence, using the shared
 * control-panel theme. One card holds a heading and a muted licence line per entry, then a close
 * button, all inside a scrolling viewer. The constructor is private, so Show is the only entry
 * point, and it blocks until the window closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Lists the open-source libraries shipped beside the executable and their licences.
/// </summary>
internal sealed class OpenSourceLicensesDialog : Window
{
    /// <summary>
    /// Each tuple becomes a bold heading followed by a muted licence line, in array order.
    /// </summary>
    private static readonly (string Name, string License)[] Components =
    {
        ("BouncyCastle.Cryptography", "MIT License"),
        ("PDFsharp", "MIT License"),
        ("PolySharp", "MIT License"),
        ("System.Text.Json, System.Collections.Immutable, System.Memory, Microsoft.Bcl.AsyncInterfaces", "MIT License (.NET Foundation)"),
    };

    private OpenSourceLicensesDialog(Window owner)
    {
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = LocalizedText.Get("OpenSourceLicensesDialog_OpenButton");
        Width = 600;
        Height = 480;
        ShowInTaskbar = false;
        Background = WpfControlPanelTheme.Window;

        // CardStack returns the stack under the card's title, so everything added later appears
        // below it.
        var card = WpfControlPanelTheme.CardPanel(LocalizedText.Get("OpenSourceLicensesDialog_OpenButton"), null);
        var stack = WpfControlPanelTheme.CardStack(card);
        foreach (var (name, license) in Components)
        {
            stack.Children.Add(WpfControlPanelTheme.SmallHeading(name));
            stack.Children.Add(WpfControlPanelTheme.Paragraph(license, color: WpfControlPanelTheme.Muted, margin: 2));
        }

        var close = WpfControlPanelTheme.Button(LocalizedText.Close, true, width: 120);
        // IsCancel lets Escape press this button as well as a mouse click.
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        stack.Children.Add(close);
        // The whole card, not just its stack, is scrolled, so its border and padding move with the
        // list.
        Content = new ScrollViewer
        {
            Content = card,
            Padding = new Thickness(20),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    public static void Show(Window owner) => new OpenSourceLicensesDialog(owner).ShowDialog();
}
