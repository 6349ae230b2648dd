/*
 * Builds a fixed-size topmost dialog with a title, a message and OK and Cancel buttons, and
 * returns the button's result. The constructor measures the wrapped title and body at a width that
 * fits both a minimum text width and the button row. It caps the resulting client size to the
 * working area of the owner's screen, or of the cursor's screen when no owner handle is given, and
 * centres the dialog. Only then does it place the controls against the final width. The owner
 * handle and job id are kept for the Shown handler, which passes them to ForegroundDialogPlacement
 * before focusing OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

internal sealed class PrintAgreementRequiredForm : Form
{
    private readonly Button _okButton;
    private readonly Button _cancelButton;
    private readonly string? _traceJobId;
    private readonly IntPtr _preferredOwner;

    public PrintAgreementRequiredForm(
        string? traceJobId = null,
        IntPtr preferredOwner = default)
    {
        _okButton = new Button();
        _cancelButton = new Button();
        _traceJobId = traceJobId;
        _preferredOwner = preferredOwner;

        Text = LocalizedText.PrinterName;
        Icon = AppIconLoader.Load();
        ShowIcon = true;
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        Font = SystemFonts.MessageBoxFont;
        BackColor = SystemColors.Control;
        ForeColor = SystemColors.ControlText;
        ModernWinFormsDialogStyle.Apply(this);

        _okButton.Text = LocalizedText.Ok;
        _okButton.AutoSize = false;
        _okButton.UseVisualStyleBackColor = false;
        // Each button has its DialogResult set, so a click closes a modal dialog with that result
        // and no click handler is needed.
        _okButton.DialogResult = DialogResult.OK;
        ModernWinFormsDialogStyle.StylePrimaryButton(_okButton);

        _cancelButton.Text = LocalizedText.Cancel;
        _cancelButton.AutoSize = false;
        _cancelButton.UseVisualStyleBackColor = false;
        _cancelButton.DialogResult = DialogResult.Cancel;
        ModernWinFormsDialogStyle.StyleSecondaryButton(_cancelButton);

        // The title uses a bold font 1.4 times the size of the message font, but never under 13
        // points. For example, a 9-point message font gives max(13, 12.6) = 13.
        Label titleLabel = new()
        {
            AutoSize = false,
            Text = LocalizedText.PrintAgreementRequiredTitle,
            Font = new Font(Font.FontFamily, Math.Max(13F, Font.SizeInPoints * 1.4F), FontStyle.Bold),
            ForeColor = SystemColors.ControlText,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleLeft
        };

        // A label does not dispose a font assigned to it, so the form does.
        Disposed += (_, _) => titleLabel.Font.Dispose();

        Label bodyLabel = new()
        {
            AutoSize = false,
            Text = LocalizedText.PrintAgreementRequiredMessage,
            ForeColor = SystemColors.ControlText,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopLeft
        };

        // Spacing is expressed in character and line units of the form font through WindowSizing,
        // so the layout follows the system message font size.
        int padding = WindowSizing.Characters(this, 1.8F);
        int verticalSpacing = WindowSizing.Lines(this, 1F);
        int textSpacing = WindowSizing.Lines(this, 0.65F);
        int buttonSpacing = WindowSizing.Characters(this, 1F);
        int buttonHeight = WindowSizing.Lines(this, 2.3F);
        int okButtonWidth = MeasureButtonWidth(this, _okButton);
        int cancelButtonWidth = MeasureButtonWidth(this, _cancelButton);
        _okButton.Size = new Size(okButtonWidth, buttonHeight);
        _cancelButton.Size = new Size(cancelButtonWidth, buttonHeight);

        int minimumTextWidth = WindowSizing.Characters(this, 38F);
        int actionRowWidth = okButtonWidth + buttonSpacing + cancelButtonWidth;
        // The text width is the larger of 38 characters and the button row, so both buttons fit
        // side by side under the text. For example, 266 px of text width against a 178 px row
        // gives 266.
        int textWidth = Math.Max(minimumTextWidth, actionRowWidth);
        Size titleSize = TextRenderer.MeasureText(titleLabel.Text, titleLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        int titleHeight = Math.Max(WindowSizing.Lines(this, 1.5F), titleSize.Height);
        Size bodySize = TextRenderer.MeasureText(bodyLabel.Text, bodyLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        // The body keeps one extra line below the measured text and is never shorter than three
        // lines.
        int bodyHeight = Math.Max(WindowSizing.Lines(this, 3F), bodySize.Height + WindowSizing.Lines(this, 1F));
        Size preferredContentSize = new(
            padding * 2 + textWidth,
            verticalSpacing + titleHeight + textSpacing + bodyHeight + textSpacing + buttonHeight + verticalSpacing);
        // A zero owner handle means there is no owner window, so the screen under the mouse
        // pointer is used.
        Screen screen = _preferredOwner != IntPtr.Zero
            ? Screen.FromHandle(_preferredOwner)
            : Screen.FromPoint(Cursor.Position);
        int preferredMargin = WindowSizing.Lines(this, 1F);
        // Each dimension is capped at the working area minus a one-line margin on each side, and
        // kept at least 1 pixel.
        ClientSize = new Size(
            Math.Min(preferredContentSize.Width, Math.Max(1, screen.WorkingArea.Width - (preferredMargin * 2))),
            Math.Min(preferredContentSize.Height, Math.Max(1, screen.WorkingArea.Height - (preferredMargin * 2))));
        WindowSizing.CenterCurrentSize(this, screen);

        // Controls are placed from the final, possibly capped, ClientSize rather than the
        // preferred size, so their positions match the window that is actually shown.
        int contentWidth = Math.Max(1, ClientSize.Width - (padding * 2));
        titleLabel.SetBounds(padding, verticalSpacing, contentWidth, titleHeight);
        bodyLabel.SetBounds(padding, titleLabel.Bottom + textSpacing, contentWidth, bodyHeight);
        int buttonY = bodyLabel.Bottom + textSpacing;
        // Cancel sits flush with the right padding, and OK sits directly to its left,
        // buttonSpacing apart.
        _cancelButton.Location = new Point(
            ClientSize.Width - padding - _cancelButton.Width,
            buttonY);
        _okButton.Location = new Point(
            _cancelButton.Left - buttonSpacing - _okButton.Width,
            buttonY);

        Controls.Add(titleLabel);
        Controls.Add(bodyLabel);
        Controls.Add(_okButton);
        Controls.Add(_cancelButton);
        // Enter triggers OK and Escape triggers Cancel.
        AcceptButton = _okButton;
        CancelButton = _cancelButton;
        // Placement and focus wait until the window is first displayed, so they act on a created,
        // visible window rather than during construction.
        Shown += (_, _) =>
        {
            ForegroundDialogPlacement.EnsureVisibleOnForegroundVirtualDesktop(this, _preferredOwner, _traceJobId);
            _okButton.Focus();
        };
    }

    private static int MeasureButtonWidth(Form owner, Button button)
    {
        // The width is the single-line caption width plus 2.4 characters of margin, and at least 7
        // characters, so a short caption such as OK still gets a normal-sized button.
        Size labelSize = TextRenderer.MeasureText(button.Text, owner.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        return Math.Max(WindowSizing.Characters(owner, 7F), labelSize.Width + WindowSizing.Characters(owner, 2.4F));
    }
}
