using System.Windows;

namespace PelsaTra.VirtualPrinter.Shared;

/// <summary>
/// Gives a borderless window (WindowStyle.None) back the move behaviour of the caption it lost: a
/// press on the top band of the given height drags the window.
/// </summary>
public static class ModernWindowChrome
{
    public static void Apply(Window window, double captionHeight)
    {
        // Buttons and text boxes in the band handle their own presses first, so only presses on
        // the band's background reach the window and move it.
        window.MouseLeftButtonDown += (_, e) =>
        {
            if (e.GetPosition(window).Y <= captionHeight)
            {
                window.DragMove();
            }
        };
    }
}
