/*
 * Builds and shows a modal WinForms dialog with an icon, a bold title, an optional message and one
 * or two flat buttons, sized by measuring the text. The public overloads differ only in icon,
 * button texts and top-most mode. All of them reach Show, which returns whether the primary (OK)
 * button closed the dialog. A zero owner handle gives a screen-centred dialog that shows in the
 * taskbar. A nonzero handle centres the dialog on that window and makes it the owner.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter.Shared;

/// <summary>
/// Message and confirmation dialogs drawn with WinForms in the light palette of the print prompts
/// (Segoe UI, flat buttons), for WinForms and WPF owners alike. The WPF overloads hand on the
/// window's handle; the handle overloads name no WPF type, so a WinForms-only caller never loads
/// WPF.
/// </summary>
public static class ModernDialog
{
    /// <summary>
    /// These set the form's colours; the labels are transparent, so this background shows through
    /// them.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(248, 250, 253);
    private static readonly Color Foreground = Color.FromArgb(28, 34, 43);

    public static void Warning(IntPtr owner, string title, string? message = null, string? buttonText = null)
        => Show(owner, SystemIcons.Warning, title, message, buttonText, null, false, false);

    public static void WarningTopMost(IntPtr owner, string title, string? message = null, string? buttonText = null)
        => Show(owner, SystemIcons.Warning, title, message, buttonText, null, false, true);

    public static void Error(IntPtr owner, string title, string? message = null)
        => Show(owner, SystemIcons.Error, title, message, null, null, false, false);

    public static void Warning(System.Windows.Window? owner, string title, string? message = null, string? buttonText = null)
        => Warning(HandleOf(owner), title, message, buttonText);

    public static void Error(System.Windows.Window? owner, string title, string? message = null)
        => Error(HandleOf(owner), title, message);

    public static void Information(System.Windows.Window? owner, string title, string? message = null)
        => Show(HandleOf(owner), SystemIcons.Information, title, message, null, null, false, false);

    public static void Success(System.Windows.Window? owner, string title, string? message = null)
        => Show(HandleOf(owner), SystemIcons.Information, title, message, null, null, false, false);

    /// <summary>
    /// True only when the primary button was pressed; cancel, Esc and the close box give false.
    /// </summary>
    public static bool Confirm(
        System.Windows.Window? owner,
        string title,
        string? message = null,
        string? primaryText = null,
        string? cancelText = null,
        bool isDestructive = false)
        => Show(HandleOf(owner), SystemIcons.Question, title, message, primaryText, cancelText ?? LocalizedText.Cancel, isDestructive, false);

    /// <summary>
    /// A null window gives a zero handle, which Show treats as no owner.
    /// </summary>
    private static IntPtr HandleOf(System.Windows.Window? owner)
        => owner is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle;

    private static bool Show(
        IntPtr owner,
        Icon icon,
        string title,
        string? message,
        string? primaryText,
        string? cancelText,
        bool isDestructive,
        bool topMost)
    {
        const int padding = 20;
        const int iconSize = 32;
        const int textWidth = 360;
        const int buttonHeight = 32;
        // AutoScaleMode.None keeps the pixel sizes computed below as they are. The using disposes
        // the form and its controls once ShowDialog returns.
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = owner == IntPtr.Zero,
            StartPosition = owner == IntPtr.Zero ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            TopMost = topMost,
            AutoScaleMode = AutoScaleMode.None,
            BackColor = Background,
            ForeColor = Foreground,
            Font = new Font("Segoe UI", 9.5f)
        };
        var iconBox = new PictureBox
        {
            Image = icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Bounds = new Rectangle(padding, padding, iconSize, iconSize)
        };
        // Text starts 14 pixels right of the icon: 20 + 32 + 14 = 66.
        var left = iconBox.Right + 14;
        var titleLabel = new Label { Text = title, Font = new Font("Segoe UI", 12f, FontStyle.Bold), BackColor = Color.Transparent };
        // The title is measured wrapped at 360 pixels, so a long title takes several lines and
        // pushes the message down.
        titleLabel.SetBounds(left, padding, textWidth, TextRenderer.MeasureText(title, titleLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height);
        var messageLabel = new Label { Text = message ?? string.Empty, ForeColor = Color.FromArgb(43, 49, 59), BackColor = Color.Transparent };
        // With no message the label has zero height, so the buttons follow the title or the icon
        // directly.
        messageLabel.SetBounds(
            left,
            titleLabel.Bottom + 8,
            textWidth,
            string.IsNullOrEmpty(message) ? 0 : TextRenderer.MeasureText(message, form.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak).Height);
        // Buttons sit 20 pixels below whichever is lower, the icon's bottom at 52 or the message.
        // The button row is therefore never higher than 52 + 20 = 72.
        var buttonTop = Math.Max(iconBox.Bottom, messageLabel.Bottom) + padding;
        // Client width is 66 + 360 + 20 = 446 pixels. The height adds the 32-pixel button row and
        // the bottom padding.
        form.ClientSize = new Size(left + textWidth + padding, buttonTop + buttonHeight + padding);

        var primary = CreateButton(primaryText ?? LocalizedText.Ok, DialogResult.OK, buttonHeight);
        primary.FlatAppearance.BorderSize = 0;
        // Destructive confirmations get a red primary button, all others blue.
        primary.BackColor = isDestructive ? Color.FromArgb(196, 43, 28) : Color.FromArgb(15, 108, 189);
        primary.ForeColor = Color.White;
        primary.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        // The primary button is right-aligned inside the padding.
        primary.Location = new Point(form.ClientSize.Width - padding - primary.Width, buttonTop);
        form.Controls.AddRange(new Control[] { iconBox, titleLabel, messageLabel, primary });
        form.AcceptButton = primary;
        // With no cancel button, Esc presses the single button, so it closes the dialog as Enter
        // does. A cancel button added below takes Esc over.
        form.CancelButton = primary;
        if (cancelText is not null)
        {
            var cancel = CreateButton(cancelText, DialogResult.Cancel, buttonHeight);
            cancel.FlatAppearance.BorderColor = Color.FromArgb(210, 216, 225);
            cancel.BackColor = Color.FromArgb(241, 243, 247);
            cancel.ForeColor = Color.FromArgb(31, 37, 45);
            // The cancel button sits 8 pixels left of the primary button.
            cancel.Location = new Point(primary.Left - 8 - cancel.Width, buttonTop);
            form.Controls.Add(cancel);
            form.CancelButton = cancel;
        }

        // Centred on a small owner near a screen edge, the dialog is kept inside the working area,
        // as Windows keeps a dialog centred on its parent.
        form.Shown += (_, _) =>
        {
            // Example: a 446-wide dialog placed at left 1700 on a working area ending at 1920
            // moves to 1474. The outer Max keeps the left and top edges on screen when the dialog
            // is larger than the area.
            var area = Screen.FromControl(form).WorkingArea;
            form.Location = new Point(
                Math.Max(area.Left, Math.Min(form.Left, area.Right - form.Width)),
                Math.Max(area.Top, Math.Min(form.Top, area.Bottom - form.Height)));
        };

        // A handle of this process's WinForms window is passed as that window; any other handle
        // (a WPF window) is wrapped as it is.
        IWin32Window? ownerWindow = owner == IntPtr.Zero ? null : Control.FromHandle(owner) ?? (IWin32Window)new OwnerHandle(owner);
        // Only DialogResult.OK gives true; the cancel button and the close box give another
        // result.
        return form.ShowDialog(ownerWindow) == DialogResult.OK;
    }

    private static Button CreateButton(string text, DialogResult result, int height)
    {
        var button = new Button
        {
            Text = text,
            DialogResult = result,
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 9.5f)
        };
        // Buttons are at least 96 pixels wide; otherwise they take the text width plus 16 pixels
        // on each side.
        button.Size = new Size(Math.Max(96, TextRenderer.MeasureText(text, button.Font).Width + 32), height);
        return button;
    }

    /// <summary>
    /// Wraps a raw window handle, such as a WPF window's, as an IWin32Window owner for ShowDialog.
    /// </summary>
    private sealed class OwnerHandle(IntPtr handle) : IWin32Window
    {
        public IntPtr Handle => handle;
    }
}
