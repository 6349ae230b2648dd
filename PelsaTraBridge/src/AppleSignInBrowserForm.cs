using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter
{
    /// <summary>
    /// Opens the server's Apple sign-in page in the user's browser and waits for the selromex://auth
    /// callback that the browser hands to a new process of the app (AppleSignInCallbackBroker).
    /// Result is set only when the callback carries this sign-in's state and an intermediate token;
    /// Cancel or closing the window stops waiting.
    /// </summary>
    internal sealed class AppleSignInBrowserForm : Form
    {
        private readonly string _state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        private readonly string _requestSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        private readonly CancellationTokenSource _cancellation = new();

        /// <param name="owner">The window the dialog is shown over; ShowDialog takes it.</param>
        public AppleSignInBrowserForm(IWin32Window owner)
        {
            Text = LocalizedText.Get("AppleSignIn_3C11A2CE84");
            Icon = AppIconLoader.Load();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            Font = SystemFonts.MessageBoxFont;

            var statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = LocalizedText.Get("AppleSignInBrowser_WaitingForBrowser")
            };
            var cancelButton = new Button
            {
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                Text = LocalizedText.Get("Common_Cancel"),
                Margin = WindowSizing.ScalePadding(this, 8)
            };
            cancelButton.Click += (_, _) => Close();
            WindowSizing.ApplyClientSize(this, WindowSizing.Kind.AppleSignIn);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = WindowSizing.ScalePadding(this, 12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(statusLabel, 0, 0);
            root.Controls.Add(cancelButton, 0, 1);
            Controls.Add(root);
            CancelButton = cancelButton;
            ModernWinFormsDialogStyle.Apply(this);

            // Starting on Shown lets the callback close a window that is already up.
            Shown += async (_, _) => await SignInAsync();
            FormClosed += (_, _) => _cancellation.Cancel();
        }

        public AppleSignInResult? Result { get; private set; }

        private async Task SignInAsync()
        {
            try
            {
                // Listening starts before the browser opens, so a fast callback is not missed.
                using var waiting = AppleSignInCallbackBroker.StartWaiting();
                var signInUri = new Uri(
                    SelromexApiConfiguration.AppleLoginBaseUri,
                    $"login/apple?state={Uri.EscapeDataString(_state)}&r={Uri.EscapeDataString(_requestSecret)}");
                if (!await Windows.System.Launcher.LaunchUriAsync(signInUri))
                {
                    ModernDialog.Warning(Handle, Text, LocalizedText.Get("AppleSignInBrowser_BrowserFailed"));
                    Close();
                    return;
                }

                var callback = AppleSignInQuery.Parse((await waiting.WaitAsync(_cancellation.Token)).Query);
                // A callback of another sign-in (other state), or one reporting an error, ends this
                // one as cancelled.
                if (callback.TryGetValue("state", out var state) && state == _state &&
                    callback.TryGetValue("t", out var token) && !string.IsNullOrWhiteSpace(token) &&
                    !callback.ContainsKey("error"))
                {
                    Result = new AppleSignInResult(token, _requestSecret, state);
                    DialogResult = DialogResult.OK;
                }
                Close();
            }
            catch (OperationCanceledException)
            {
                // Closed by the user while waiting.
            }
        }
    }
}
