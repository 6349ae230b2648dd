/*
 * Shows a dialog that asks for sign-in and starts the sign-in flow by itself as soon as it is
 * displayed. The layout follows the same steps as the agreement dialog: measure, cap to the
 * screen, centre. A fixed-size sign-in badge sits at the left and Cancel at the right, with both
 * buttons at the badge's height. SignIn hides the dialog while the sign-in coordinator runs, then
 * closes with OK on success or Cancel on a false result. _signInStarted stops the badge click and
 * the automatic start from running two attempts at once. An attempt that throws brings the dialog
 * back for another try.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

internal sealed class PrintSignInRequiredForm : Form
{
    private readonly AppleSignInBadgeButton _signInButton;
    private readonly Button _cancelButton;
    private readonly string? _traceJobId;
    private readonly IntPtr _preferredOwner;
    private readonly IntPtr _authUiOwner;
    /// <summary>
    /// This flag is true from the start of an attempt until the attempt ends with neither OK nor
    /// Cancel. It keeps SignIn from running twice.
    /// </summary>
    private bool _signInStarted;

    public PrintSignInRequiredForm(
        string? traceJobId = null,
        IntPtr preferredOwner = default,
        IntPtr authUiOwner = default)
    {
        _signInButton = new AppleSignInBadgeButton();
        _cancelButton = new Button();
        _traceJobId = traceJobId;
        _preferredOwner = preferredOwner;
        _authUiOwner = authUiOwner;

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

        Size signInButtonBaseSize = _signInButton.GetPreferredSize(Size.Empty);
        // The badge is scaled to 1.5 times its preferred size, rounded up and at least 1 pixel.
        // For example, 140×32 becomes 210×48. Its minimum and maximum sizes are pinned to that
        // value so the control cannot resize itself.
        Size signInButtonSize = new(
            Math.Max(1, (int)Math.Ceiling(signInButtonBaseSize.Width * 1.5)),
            Math.Max(1, (int)Math.Ceiling(signInButtonBaseSize.Height * 1.5)));
        _signInButton.Size = signInButtonSize;
        _signInButton.MinimumSize = signInButtonSize;
        _signInButton.MaximumSize = signInButtonSize;
        _signInButton.Click += (_, _) => SignIn();

        _cancelButton.Text = LocalizedText.Cancel;
        _cancelButton.AutoSize = false;
        _cancelButton.UseVisualStyleBackColor = false;
        _cancelButton.DialogResult = DialogResult.Cancel;
        ModernWinFormsDialogStyle.StyleSecondaryButton(_cancelButton);
        // Setting the result and calling Close also ends the form when it was reopened with Show,
        // where a button's DialogResult alone does not close it.
        _cancelButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Label titleLabel = new()
        {
            AutoSize = false,
            Text = LocalizedText.PrintSignInRequiredTitle,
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
            Text = LocalizedText.PrintSignInRequiredMessage,
            ForeColor = SystemColors.ControlText,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.TopLeft
        };

        int padding = WindowSizing.Characters(this, 1.8F);
        int verticalSpacing = WindowSizing.Lines(this, 1F);
        int textSpacing = WindowSizing.Lines(this, 0.65F);
        int buttonSpacing = WindowSizing.Characters(this, 1F);
        // Cancel gets the same width rule as the agreement dialog's buttons but takes the badge's
        // height, and it is then locked by its minimum and maximum sizes.
        Size cancelLabelSize = TextRenderer.MeasureText(_cancelButton.Text, Font, Size.Empty, TextFormatFlags.NoPadding);
        int cancelWidth = Math.Max(WindowSizing.Characters(this, 7F), cancelLabelSize.Width + WindowSizing.Characters(this, 2.4F));
        _cancelButton.Size = new Size(cancelWidth, signInButtonSize.Height);
        _cancelButton.MinimumSize = _cancelButton.Size;
        _cancelButton.MaximumSize = _cancelButton.Size;

        int minimumTextWidth = WindowSizing.Characters(this, 34F);
        int actionRowWidth = signInButtonSize.Width + buttonSpacing + cancelWidth;
        // The text width is at least 34 characters, and grows to fit the badge, the gap and Cancel
        // when that row is longer.
        int textWidth = Math.Max(minimumTextWidth, actionRowWidth);
        Size titleSize = TextRenderer.MeasureText(titleLabel.Text, titleLabel.Font, new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak);
        int titleHeight = Math.Max(WindowSizing.Lines(this, 1.5F), titleSize.Height);
        Size bodySize = TextRenderer.MeasureText(
            bodyLabel.Text,
            bodyLabel.Font,
            new Size(textWidth, int.MaxValue),
            TextFormatFlags.WordBreak);
        int bodyHeight = Math.Max(WindowSizing.Lines(this, 3F), bodySize.Height + WindowSizing.Lines(this, 1F));
        Size preferredContentSize = new(
            padding * 2 + textWidth,
            verticalSpacing + titleHeight + textSpacing + bodyHeight + textSpacing + signInButtonSize.Height + verticalSpacing);
        Screen screen = _preferredOwner != IntPtr.Zero
            ? Screen.FromHandle(_preferredOwner)
            : Screen.FromPoint(Cursor.Position);
        int preferredMargin = WindowSizing.Lines(this, 1F);
        ClientSize = new Size(
            Math.Min(preferredContentSize.Width, Math.Max(1, screen.WorkingArea.Width - (preferredMargin * 2))),
            Math.Min(preferredContentSize.Height, Math.Max(1, screen.WorkingArea.Height - (preferredMargin * 2))));
        WindowSizing.CenterCurrentSize(this, screen);

        int contentWidth = Math.Max(1, ClientSize.Width - (padding * 2));
        titleLabel.SetBounds(padding, verticalSpacing, contentWidth, titleHeight);
        bodyLabel.SetBounds(padding, titleLabel.Bottom + textSpacing, contentWidth, bodyHeight);
        int buttonY = bodyLabel.Bottom + textSpacing;
        // The badge is left-aligned and Cancel right-aligned on the same row, so any spare width
        // lies between them.
        _signInButton.Location = new Point(
            padding,
            buttonY);
        _cancelButton.Location = new Point(
            ClientSize.Width - padding - _cancelButton.Width,
            buttonY);

        Controls.Add(titleLabel);
        Controls.Add(bodyLabel);
        Controls.Add(_signInButton);
        Controls.Add(_cancelButton);
        CancelButton = _cancelButton;
        Shown += (_, _) =>
        {
            ForegroundDialogPlacement.EnsureVisibleOnForegroundVirtualDesktop(this, _preferredOwner, _traceJobId);
            _signInButton.Focus();
            // BeginInvoke queues SignIn behind the current message, so the Shown handler returns
            // before the attempt starts.
            BeginInvoke(new Action(SignIn));
        };
    }

    private void SignIn()
    {
        // Both the badge click and the queued call from Shown come through here. It returns early
        // when an attempt is already running or has ended with a result, or when the form is being
        // torn down.
        if (_signInStarted || IsDisposed || Disposing)
        {
            return;
        }

        _signInStarted = true;
        // Both buttons are disabled first, so no second click or cancel can land while the attempt
        // runs.
        _signInButton.Enabled = false;
        _cancelButton.Enabled = false;
        try
        {
            // The dialog is hidden and pending messages are pumped before the sign-in UI appears.
            // DoEvents can dispatch other queued input, which the disabled buttons and the flag
            // keep out of this flow.
            Hide();
            System.Windows.Forms.Application.DoEvents();

            // An explicit auth owner handle takes priority. Otherwise the form's Owner parents the
            // sign-in UI, or the form itself when it has no owner.
            IWin32Window authUiParent = _authUiOwner == IntPtr.Zero
                ? Owner ?? this
                : new ForegroundDialogPlacement.WindowHandle(_authUiOwner);

            // A false result ends the dialog with Cancel, and true ends it with OK.
            if (!AppleSignInCoordinator.SignInAndAcquireAccessToken(authUiParent))
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            // This block runs after success, after a false result and after an exception. The
            // buttons are re-enabled unless the dialog ended with OK, and any exception still
            // propagates once this block finishes.
            if (!IsDisposed && DialogResult != DialogResult.OK)
            {
                _signInButton.Enabled = true;
                _cancelButton.Enabled = true;
            }

            // A sign-in that failed with an error leaves the dialog open without a result: it is
            // shown again, and the badge starts a new attempt.
            if (!IsDisposed && DialogResult == DialogResult.None)
            {
                _signInStarted = false;
                Show();
            }
        }
    }
}
