/*
 * Runs a modal dialog that trades the intermediate token and request secret from the browser
 * sign-in step for a server access token, stores it, then makes sure a current user exists on the
 * server before reporting success. Showing the form starts the exchange, and each successful
 * callback starts the next call in the single held _operation: exchange, then user lookup, then
 * user creation if the lookup returns 404. The _completed flag lets only the first final outcome
 * act. _serverTokenSaved tracks a token saved locally but not yet backed by a user, so cancel,
 * close or a later failure calls AccessTokenStore.RequireReauthentication.
 */
using System.Net;
using System.Drawing;
using System.Windows.Forms;
using PelsaTra.VirtualPrinter.Shared;

namespace PelsaTra.VirtualPrinter
{
    /// <summary>
    /// Pairs the token response with the protection info that AccessTokenStore.Save returned for
    /// it; the dialog exposes this as Result.
    /// </summary>
    internal sealed class SavedAppleAccessTokenResult
    {
        public SavedAppleAccessTokenResult(AppleAccessTokenResponse response, AccessTokenProtectionInfo protection)
        {
            Response = response;
            Protection = protection;
        }

        public AppleAccessTokenResponse Response { get; }
        public AccessTokenProtectionInfo Protection { get; }
    }

    internal sealed class AccessTokenExchangeForm : Form
    {
        private readonly string _intermediateToken;
        private readonly string _requestSecret;
        private readonly Label _statusLabel;
        private readonly Label _descriptionLabel;
        private readonly ProgressBar _progressBar;
        private readonly Button _cancelButton;
        /// <summary>
        /// The API call now in flight; it is disposed and replaced at each step and disposed again
        /// when the form closes.
        /// </summary>
        private SelromexApiOperation? _operation;
        /// <summary>
        /// Set once a final outcome (success, failure or expired intermediate token) is handled;
        /// every callback checks it first, so late or repeated callbacks do nothing.
        /// </summary>
        private bool _completed;
        /// <summary>
        /// True from a successful save until provisioning completes; while it is set, giving up on
        /// the sign-in must ask for reauthentication.
        /// </summary>
        private bool _serverTokenSaved;

        public AccessTokenExchangeForm(string intermediateToken, string requestSecret)
        {
            _intermediateToken = intermediateToken;
            _requestSecret = requestSecret;
            Text = LocalizedText.Get("AppleAccessTokenUi_86BC45D4F1");
            Icon = AppIconLoader.Load();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            Font = SystemFonts.MessageBoxFont;
            ModernWinFormsDialogStyle.Apply(this);

            _statusLabel = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = LocalizedText.Get("AppleAccessTokenUi_86D8DEE52F"),
                Padding = Padding.Empty,
                Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold)
            };

            _descriptionLabel = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = LocalizedText.Get("AppleAccessTokenUi_5F49C4738B"),
                Padding = Padding.Empty,
                ForeColor = Color.DimGray
            };

            _progressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 24,
                Margin = Padding.Empty
            };

            _cancelButton = new Button
            {
                AutoSize = true,
                Text = LocalizedText.Get("Common_Cancel"),
                Margin = Padding.Empty
            };

            // Scaled through the form after creation, replacing the Padding.Empty values set in
            // the initializers.
            _statusLabel.Padding = WindowSizing.ScalePadding(this, 12, 0, 12, 0);
            _descriptionLabel.Padding = WindowSizing.ScalePadding(this, 12, 0, 12, 0);
            _progressBar.Margin = WindowSizing.ScalePadding(this, 12, 4, 12, 4);
            _cancelButton.Margin = WindowSizing.ScalePadding(this, 8, 8, 8, 8);
            WindowSizing.ApplyClientSize(this, WindowSizing.Kind.AccessTokenExchange, null, applyMinimumSize: false);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            buttonPanel.Controls.Add(_cancelButton);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = WindowSizing.ScalePadding(this, 12),
                Margin = Padding.Empty
            };
            // Status, description and progress rows get fixed scaled heights; the button row takes
            // whatever height is left.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, WindowSizing.ScaleY(this, 48)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, WindowSizing.ScaleY(this, 34)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, WindowSizing.ScaleY(this, 38)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(_statusLabel, 0, 0);
            root.Controls.Add(_descriptionLabel, 0, 1);
            root.Controls.Add(_progressBar, 0, 2);
            root.Controls.Add(buttonPanel, 0, 3);
            Controls.Add(root);
            ModernWinFormsDialogStyle.Apply(this);
            ModernWinFormsDialogStyle.StyleSecondaryButton(_cancelButton);
            // Stops the in-flight call and undoes any saved but unprovisioned token before
            // closing, so FormClosed then finds _serverTokenSaved already false.
            _cancelButton.Click += (_, _) =>
            {
                _operation?.Cancel();
                AbandonIncompleteServerSignIn();
                Close();
            };
            // The exchange starts only once the dialog is visible, so its callbacks always update
            // and close a form that is already shown.
            Shown += (_, _) => BeginExchange();
            // Covers closing by any other route, such as the window's close button: if no outcome
            // was reached, an already saved token is marked as needing reauthentication.
            FormClosed += (_, _) =>
            {
                if (!_completed)
                {
                    AbandonIncompleteServerSignIn();
                }
                _operation?.Dispose();
                _operation = null;
            };
        }

        /// <summary>
        /// Set only by CompleteSignIn; it stays null after cancel, failure or an expired
        /// intermediate token.
        /// </summary>
        public SavedAppleAccessTokenResult? Result { get; private set; }

        private void BeginExchange()
        {
            // Success continues with provisioning, failure shows an error, and the third callback
            // handles an expired intermediate token.
            _operation = SelromexApiClient.Shared.ExchangeAppleIntermediateToken(
                _intermediateToken,
                _requestSecret,
                HandleSuccess,
                HandleFailure,
                HandleAppleTokenExpired);
        }

        private void HandleSuccess(AppleAccessTokenResponse response)
        {
            if (_completed || IsDisposed)
            {
                return;
            }
            try
            {
                _statusLabel.Text = LocalizedText.Get("AppleAccessTokenUi_3FABD8DF11");
                _descriptionLabel.Text = LocalizedText.Get("AppleAccessTokenUi_6C8416B857");
                // Once Save returns, _serverTokenSaved is set, so any later abandonment routes
                // through RequireReauthentication.
                var protection = AccessTokenStore.Save(
                    response.AccessToken,
                    response.ExpiresAt,
                    response.RefreshToken,
                    response.RefreshExpiresAt);
                _serverTokenSaved = true;
                _statusLabel.Text = LocalizedText.Get("AppleAccessTokenUi_F7A9D1AFF5");
                _descriptionLabel.Text = LocalizedText.Get("AppleAccessTokenUi_5FE33F8A9B");
                StartCurrentUserLookup(response, protection);
            }
            catch (Exception exception)
            {
                // If Save itself threw, the flag is still false and this does nothing; if a later
                // step threw after saving, the token is marked for reauthentication.
                AbandonIncompleteServerSignIn();
                HandleFailure(new SelromexApiFailure(
                    LocalizedText.Get("AppleAccessTokenUi_2BC5D145C1"),
                    InnerException: exception));
            }
        }

        private void StartCurrentUserLookup(
            AppleAccessTokenResponse response,
            AccessTokenProtectionInfo protection)
        {
            // The finished exchange operation is disposed first, so only one operation is ever
            // held.
            _operation?.Dispose();
            _operation = SelromexApiClient.Shared.GetCurrentUser(
                _ => CompleteSignIn(response, protection),
                failure => HandleUserLookupFailure(response, protection, failure),
                HandleUserProvisioningTokenExpired);
        }

        private void HandleUserLookupFailure(
            AppleAccessTokenResponse response,
            AccessTokenProtectionInfo protection,
            SelromexApiFailure failure)
        {
            if (_completed || IsDisposed)
            {
                return;
            }
            // A 404 from the lookup means no user exists yet, so creation is tried; any other
            // status fails the sign-in.
            if (failure.StatusCode == HttpStatusCode.NotFound)
            {
                StartCurrentUserCreation(response, protection);
                return;
            }

            AbandonIncompleteServerSignIn();
            // Rewraps the failure with a step-specific message but keeps status code, body, inner
            // exception and timeout flag, which HandleFailure uses to choose the shown text.
            HandleFailure(new SelromexApiFailure(
                LocalizedText.Get("AppleAccessTokenUi_267458274B"),
                failure.StatusCode,
                failure.ResponseBody,
                failure.InnerException,
                failure.IsTimeout));
        }

        private void StartCurrentUserCreation(
            AppleAccessTokenResponse response,
            AccessTokenProtectionInfo protection)
        {
            if (_completed || IsDisposed)
            {
                return;
            }

            _statusLabel.Text = LocalizedText.Get("AppleAccessTokenUi_F05550B31E");
            _descriptionLabel.Text = LocalizedText.Get("AppleAccessTokenUi_C65D3268D3");
            _operation?.Dispose();
            _operation = SelromexApiClient.Shared.CreateCurrentUser(
                _ => CompleteSignIn(response, protection),
                HandleUserCreationFailure,
                HandleUserProvisioningTokenExpired);
        }

        private void CompleteSignIn(
            AppleAccessTokenResponse response,
            AccessTokenProtectionInfo protection)
        {
            if (_completed || IsDisposed)
            {
                return;
            }

            // Cleared before _completed is set, so neither FormClosed nor any later abandon call
            // asks for reauthentication of the now valid token.
            _serverTokenSaved = false;
            _completed = true;
            Result = new SavedAppleAccessTokenResult(response, protection);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void HandleUserCreationFailure(SelromexApiFailure failure)
        {
            if (_completed || IsDisposed)
            {
                return;
            }
            AbandonIncompleteServerSignIn();
            HandleFailure(new SelromexApiFailure(
                LocalizedText.Get("AppleAccessTokenUi_0AFDFBD355"),
                failure.StatusCode,
                failure.ResponseBody,
                failure.InnerException,
                failure.IsTimeout));
        }

        /// <summary>
        /// Shared by lookup and creation: an expired token during provisioning abandons the saved
        /// token and then fails like any other error.
        /// </summary>
        private void HandleUserProvisioningTokenExpired()
        {
            if (_completed || IsDisposed)
            {
                return;
            }

            AbandonIncompleteServerSignIn();
            HandleFailure(new SelromexApiFailure(LocalizedText.Get("AppleAccessTokenUi_59CD206721")));
        }

        /// <summary>
        /// Acts only while a saved token is unconfirmed and clears the flag afterwards, so cancel
        /// followed by FormClosed calls RequireReauthentication at most once.
        /// </summary>
        private void AbandonIncompleteServerSignIn()
        {
            if (!_serverTokenSaved)
            {
                return;
            }

            AccessTokenStore.RequireReauthentication();
            _serverTokenSaved = false;
        }

        private void HandleFailure(SelromexApiFailure failure)
        {
            if (_completed || IsDisposed)
            {
                return;
            }

            // Set before the modal error box, so callbacks that arrive while it is open are
            // ignored.
            _completed = true;
            _progressBar.Style = ProgressBarStyle.Blocks;
            _progressBar.Value = 0;
            _statusLabel.Text = LocalizedText.Get("AppleAccessTokenUi_E8A76D53D7");
            _descriptionLabel.Text = LocalizedText.Get("AppleAccessTokenUi_C03462E4E9");
            // The failure's own message is shown only if it contains one of three localized
            // fragments; otherwise a generic timeout text or a generic error text replaces it.
            var message = failure.Message.Contains(LocalizedText.Get("AppleAccessTokenUi_58A670AF6A"), StringComparison.Ordinal) ||
                          failure.Message.Contains(LocalizedText.Get("AppleAccessTokenUi_1D0EA3D3E7"), StringComparison.Ordinal) ||
                          failure.Message.Contains(LocalizedText.Get("AppleAccessTokenUi_63CAE2898C"), StringComparison.Ordinal)
                              ? failure.Message
                              : failure.IsTimeout
                                  ? LocalizedText.Get("AppleAccessTokenUi_0CA8E80E5D")
                                  : LocalizedText.Get("AppleAccessTokenUi_5724A0A559");
            // The form's handle owns the error box, which is dismissed before the dialog closes
            // with Cancel.
            ModernDialog.Error(Handle, LocalizedText.Get("AppleAccessTokenUi_86BC45D4F1"), message);
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Wired only to the exchange call, before any token is saved, so it shows a warning and
        /// closes without calling AbandonIncompleteServerSignIn.
        /// </summary>
        private void HandleAppleTokenExpired()
        {
            if (_completed || IsDisposed)
            {
                return;
            }

            _completed = true;
            _progressBar.Style = ProgressBarStyle.Blocks;
            _progressBar.Value = 0;
            _statusLabel.Text = LocalizedText.Get("AppleAccessTokenUi_3DF368EA3B");
            _descriptionLabel.Text = LocalizedText.Get("AppleAccessTokenUi_2383A6645B");
            ModernDialog.Warning(
                Handle,
                LocalizedText.Get("AppleAccessTokenUi_95E776DB04"),
                LocalizedText.Get("AppleAccessTokenUi_B19BD4A37F") +
                LocalizedText.Get("AppleAccessTokenUi_05C03F0BF0"));
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
