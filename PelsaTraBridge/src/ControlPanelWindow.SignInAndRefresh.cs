/*
 * Builds the information-page cards and runs the window's authentication life cycle: sign-in,
 * sign-out, account withdrawal, re-authentication requests taken from
 * ControlPanelPrintReauthBroker, and recovery when the app returns to the foreground, the machine
 * resumes or the session unlocks. RefreshEnvironment is the hub. It resolves the current state and
 * merges in the last server subscription. When anything changed, it clears the page cache, redraws
 * the current page and starts the subscription and savings refreshes. Each background refresh owns
 * a CancellationTokenSource that the next start cancels, and cancelled results are dropped. Busy
 * flags and generation counters stop sign-in, re-authentication, dialogs and EULA checks from
 * overlapping or applying stale results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelsaTra.VirtualPrinter.Shared;
using WpfUserControl = System.Windows.Controls.UserControl;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;

namespace PelsaTra.VirtualPrinter
{
    internal sealed partial class ControlPanelWindow : Window
    {
        /// <summary>
        /// Compared against wParam in WindowMessageHook, together with PbtApmResumeAutomatic, to
        /// detect a resume from suspend.
        /// </summary>
        private const int PbtApmResumeSuspend = 7;
        /// <summary>
        /// Compared against wParam of a session-change message in WindowMessageHook to detect a
        /// session unlock.
        /// </summary>
        private const int WtsSessionUnlock = 8;
        /// <summary>
        /// Outcome codes let the refresh methods leave their catch blocks before retrying, because
        /// the retry has to await outside the try.
        /// </summary>
        private const int OutcomeNone = 0;
        private const int OutcomeReauthenticationRequired = 1;

        private Border CreateInformationListCard()
        {
            Border card = WpfControlPanelTheme.CardPanel(
                LocalizedText.Get("ControlPanelWindow_B24F198DBF"),
                LocalizedText.Get("ControlPanelWindow_3F06445400"),
                WpfCardLevel.H2);
            StackPanel stack = WpfControlPanelTheme.CardStack(card);
            stack.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Format("ControlPanelWindow_E22492775F", "1.0.0"),
                bold: true,
                margin: 10,
                fontSize: 12.3));
            stack.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Get("ControlPanelWindow_831EF79558"),
                margin: 10,
                fontSize: 12.3));
            // Driver update details are added only when the installed driver is unsupported or a
            // newer compatible version exists; otherwise the card shows just the two paragraphs.
            if (WindowsDriverUpdateService.IsUnsupported(_driverUpdate) ||
                WindowsDriverUpdateService.HasNewerCompatibleVersion(_driverUpdate))
                AppendDriverUpdateDetails(stack);
            return card;
        }

        private Border CreateTermsCard()
        {
            Border card = WpfControlPanelTheme.CardPanel(
                LocalizedText.Get("ControlPanelWindow_5978CBF78A"),
                LocalizedText.Get("ControlPanelWindow_D3DD2F7D3D"),
                WpfCardLevel.H2);
            StackPanel stack = WpfControlPanelTheme.CardStack(card);
            // The paragraph is kept in a field so SetInformationEulaStatus can change its text
            // later; it starts from the cached status so a rebuilt page shows the last known
            // value.
            _informationEulaStatusText = WpfControlPanelTheme.Paragraph(
                _informationEulaStatus,
                false,
                WpfControlPanelTheme.Muted,
                10,
                12.3);
            stack.Children.Add(_informationEulaStatusText);
            Button button = WpfControlPanelTheme.Button(
                LocalizedText.Get("ControlPanelWindow_7C98120A53"),
                width: 250);
            button.Click += (_, _) => EulaDialog.Show(this);
            stack.Children.Add(button);
            return card;
        }

        private Border CreatePrivacyCard()
        {
            return CreateExternalCard(
                LocalizedText.Get("ControlPanelWindow_9989A6846C"),
                LocalizedText.Get("ControlPanelWindow_B02CF9DC38"),
                LocalizedText.Get("ControlPanelWindow_929EA5F4C8"),
                SelromexUrls.Privacy);
        }

        private Border CreateCommercialTransactionsCard()
        {
            return CreateExternalCard(
                LocalizedText.Get("ControlPanelWindow_BE3AE097EE"),
                LocalizedText.Get("ControlPanelWindow_0B3C107AC3"),
                LocalizedText.Get("ControlPanelWindow_B71697D7D0"),
                "https://www.selromex.com/ja/specified-commercial-transactions-act");
        }

        private Border CreateOpenSourceLicenseCard()
        {
            Border card = WpfControlPanelTheme.CardPanel(
                LocalizedText.Get("ControlPanelWindow_3C4194CC46"),
                LocalizedText.Get("ControlPanelWindow_49AF1800DE"),
                WpfCardLevel.H2);
            StackPanel stack = WpfControlPanelTheme.CardStack(card);
            stack.Children.Add(WpfControlPanelTheme.Paragraph(
                LocalizedText.Get("ControlPanelWindow_4033A90D39"),
                margin: 10,
                fontSize: 12.3));
            Button button = WpfControlPanelTheme.Button(
                LocalizedText.Get("OpenSourceLicensesDialog_OpenButton"),
                width: 250);
            button.Click += (_, _) => OpenSourceLicensesDialog.Show(this);
            stack.Children.Add(button);
            return card;
        }

        /// <summary>
        /// Shared layout for cards whose only action opens a URL; the url is captured by the click
        /// handler and passed to OpenExternal on each click.
        /// </summary>
        private Border CreateExternalCard(string title, string description, string action, string url)
        {
            Border card = WpfControlPanelTheme.CardPanel(title, description, WpfCardLevel.H2);
            Button button = WpfControlPanelTheme.Button(action, width: 250);
            button.Click += (_, _) => OpenExternal(url);
            WpfControlPanelTheme.CardStack(card).Children.Add(button);
            return card;
        }

        private async Task PromptForPrintReauthenticationOnLoadAsync()
        {
            // Setting Topmost briefly and then clearing it after one second raises the window in
            // front of other apps without leaving it permanently on top.
            if (_foregroundBeforePromptSignIn)
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Topmost = true;
                Activate();
                Focus();
                await Task.Delay(TimeSpan.FromSeconds(1));
                // The window may have been closed during the delay, so it is not touched again
                // once unloaded.
                if (!IsLoaded)
                    return;
                Topmost = false;
                Activate();
            }
            // A usable stored token means no prompt is needed; only a missing or expired token
            // leads to sign-in.
            if (AccessTokenStore.Load().Status == AccessTokenLoadStatus.Available)
                return;
            // When sign-in fails or is refused and the window was opened only for this prompt, it
            // is closed instead of being left behind.
            if (!SignInWithApple() && _closeAfterPromptSignInFailure)
                Close();
        }

        private void HandlePendingActivationRequest()
        {
            // The broker hands out each activation request once; without one there is nothing to
            // do.
            if (!ControlPanelPrintReauthBroker.TryTakeActivationRequest())
                return;
            try
            {
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                if (!IsVisible)
                    Show();

                // Windowsのフォアグラウンド保護を回避するため、Win32の
                // SwitchToThisWindowと同様の一時的な最前面化を行う。
                Topmost = true;
                ShowActivated = true;
                Activate();
                Focus();
                Topmost = false;
                Activate();

                // forceServer makes the refresh bypass the throttle and query the server, so the
                // window shows fresh subscription data right after being activated.
                StartSubscriptionRefresh(forceServer: true);
            }
            catch (Exception)
            {
                // On failure, Topmost is only cleared so the window is not left stuck above other
                // windows.
                Topmost = false;
            }
        }

        private void HandlePendingPrintReauthenticationRequest()
        {
            // Only one re-authentication runs at a time; a request arriving meanwhile stays with
            // the broker until a later call takes it.
            if (_printReauthRequestInProgress)
                return;
            if (!ControlPanelPrintReauthBroker.TryTakeReauthenticationRequest())
                return;

            _printReauthRequestInProgress = true;
            // Fire-and-forget: the async method resets the flag and completes the broker request
            // itself in its finally block.
            _ = HandleExistingControlPanelPrintReauthenticationAsync();
        }

        private async Task HandleExistingControlPanelPrintReauthenticationAsync()
        {
            try
            {
                // Even this early return passes through the finally block, so the broker is always
                // told the request is complete.
                if (AccessTokenStore.Load().Status == AccessTokenLoadStatus.Available)
                    return;
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Topmost = true;
                ShowActivated = true;
                Activate();
                Focus();
                await Task.Delay(TimeSpan.FromSeconds(1));
                if (!IsLoaded)
                    return;
                Topmost = false;
                Activate();
                // The token is checked again after the delay because another flow may have signed
                // in while the window was being raised.
                if (AccessTokenStore.Load().Status != AccessTokenLoadStatus.Available)
                    SignInWithApple();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (IsLoaded)
                    Topmost = false;
                _printReauthRequestInProgress = false;
                // Runs on every path, success, failure or early return, so the requester waiting
                // on the broker is always released.
                ControlPanelPrintReauthBroker.CompleteReauthenticationRequest();
            }
        }

        /// <summary>
        /// At startup only an expired token triggers sign-in; a missing token leaves the user
        /// signed out without a prompt.
        /// </summary>
        private void RecoverAuthenticationAtStartup()
        {
            // Skipped while another sign-in or re-authentication is running, and before the window
            // is loaded, so two sign-in dialogs never stack.
            if (_appleSignInInProgress || _printReauthRequestInProgress || !IsLoaded)
                return;
            AccessTokenLoadResult token = AccessTokenStore.Load();
            if (token.Status != AccessTokenLoadStatus.Expired)
                return;
            if (SignInWithApple())
            {
                StartSubscriptionRefresh();
                StartSavingsRefresh();
            }
        }

        private void OnApplicationDeactivated(object? sender, EventArgs e)
        {
            // Records that the app lost focus, so the next activation can be recognized as a
            // return to the foreground.
            if (_foregroundActivationMonitoringEnabled)
                _wasApplicationDeactivated = true;
        }

        private void OnApplicationActivated(object? sender, EventArgs e)
        {
            // Recovery runs only on a real return after a deactivation, not on every activation
            // event while the window is already in front.
            if (!_foregroundActivationMonitoringEnabled || !_wasApplicationDeactivated || !IsLoaded)
                return;
            _wasApplicationDeactivated = false;
            // Deferred to ContextIdle so the check runs after the activation has been fully
            // processed, not in the middle of it.
            Dispatcher.BeginInvoke(
                RecoverAuthenticationAfterForeground,
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Shared by foreground return, resume and session unlock. An expired token triggers
        /// sign-in followed by both refreshes. A usable token triggers only a subscription refresh.
        /// Any other status does nothing.
        /// </summary>
        private void RecoverAuthenticationAfterForeground()
        {
            if (_foregroundAuthenticationRecoveryInProgress || _appleSignInInProgress ||
                _printReauthRequestInProgress || !IsLoaded)
                return;

            // Guards against re-entry while SignInWithApple shows its modal UI, which can itself
            // raise activation events.
            _foregroundAuthenticationRecoveryInProgress = true;
            try
            {
                AccessTokenLoadResult token = AccessTokenStore.Load();
                if (token.Status == AccessTokenLoadStatus.Expired)
                {
                    // The environment is refreshed before signing in so the page reflects the
                    // expired state while the sign-in dialog is open.
                    RefreshEnvironment(force: true);
                    if (SignInWithApple())
                    {
                        StartSubscriptionRefresh();
                        StartSavingsRefresh();
                    }
                }
                else if (token.Status == AccessTokenLoadStatus.Available)
                {
                    StartSubscriptionRefresh();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally so a failed recovery does not block later attempts.
                _foregroundAuthenticationRecoveryInProgress = false;
            }
        }

        /// <summary>
        /// Watches power-broadcast and session-change messages for a resume or unlock. It schedules
        /// the same recovery as a foreground return and always returns zero without setting
        /// handled, so other handlers still see every message.
        /// </summary>
        private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == WmPowerBroadcast &&
                 (wParam.ToInt32() == PbtApmResumeSuspend || wParam.ToInt32() == PbtApmResumeAutomatic)) ||
                (msg == WmWtsSessionChange && wParam.ToInt32() == WtsSessionUnlock))
            {
                if (IsLoaded)
                {
                    Dispatcher.BeginInvoke(
                        RecoverAuthenticationAfterForeground,
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }
            return IntPtr.Zero;
        }

        private void RefreshEnvironment(bool force = false)
        {
            // Captured before _state is replaced, so a sign-in or sign-out transition can be
            // detected below.
            bool wasSignedIn = _state.IsSignedIn;
            ControlPanelEnvironmentSnapshot environmentSnapshot = ControlPanelEnvironmentState.Resolve();
            SettingsMockState nextState = environmentSnapshot.State;
            // Signed out: the cached server subscription is dropped and any subscription refresh
            // is cancelled. Savings data is cleared only on the transition from signed-in, so
            // repeated refreshes while signed out do nothing more.
            if (!nextState.IsSignedIn)
            {
                _serverSubscriptionState = null;
                _subscriptionCancellation?.Cancel();
                if (wasSignedIn)
                {
                    _savingsCancellation?.Cancel();
                    _serverDocumentPageCounts = new Dictionary<long, int>();
                    _monthlySavingsPageCounts = new Dictionary<DateTime, long>();
                    _savingsDataLoaded = false;
                }
            }
            else if (_serverSubscriptionState != null)
            {
                nextState = nextState.WithServerSubscription(
                    _serverSubscriptionState,
                    DateTimeOffset.Now);
            }
            // Only the listed fields count as a change; with force every call redraws. For
            // example, if PlanDaysRemaining goes from 5 to 4 the page is redrawn; if nothing
            // listed changed it is not.
            bool changed = force ||
                           environmentSnapshot.Scenario != _scenario ||
                           nextState.IsPrinterInstalled != _state.IsPrinterInstalled ||
                           nextState.IsSignedIn != _state.IsSignedIn ||
                           nextState.HasCompletedFirstPrint != _state.HasCompletedFirstPrint ||
                           nextState.HasOpenedDocumentDownloader != _state.HasOpenedDocumentDownloader ||
                           nextState.LicenseTitle != _state.LicenseTitle ||
                           nextState.LicenseDetail != _state.LicenseDetail ||
                           nextState.PlanDaysRemaining != _state.PlanDaysRemaining ||
                           nextState.HasServerSubscriptionState != _state.HasServerSubscriptionState ||
                           nextState.IsFreeTrialExpired != _state.IsFreeTrialExpired ||
                           nextState.IsPaid != _state.IsPaid ||
                           nextState.IsVolumeLicense != _state.IsVolumeLicense ||
                           nextState.Plan != _state.Plan;
            // Scenario and state are stored even when nothing changed, so the next comparison uses
            // the latest snapshot.
            _scenario = environmentSnapshot.Scenario;
            _state = nextState;
            if (!changed)
                return;
            // The cache is cleared before navigating so the current page is rebuilt from the new
            // state rather than reused.
            _pageCache.Clear();
            NavigateTo(_currentPage, force: true);
            if (_state.IsSignedIn)
            {
                // Subscription refresh and the EULA check start only on the sign-in transition.
                // Because RefreshSubscriptionAsync calls this method with force, restarting the
                // subscription refresh on every call would loop.
                if (!wasSignedIn)
                {
                    StartSubscriptionRefresh();
                    // The EULA check is skipped during the setup guide and during SignInWithApple,
                    // which schedules its own check once sign-in completes.
                    if (_setupGuide == null && !_appleSignInInProgress)
                        _ = CheckEulaAfterSignInAsync();
                }
                // Savings data is reloaded on every change while signed in, including the forced
                // refresh that follows each subscription update.
                StartSavingsRefresh();
            }
        }

        private void StartSubscriptionRefresh(bool forceServer = false)
        {
            // The previous source is cancelled before being disposed so the older request sees
            // cancellation and discards its result; the new token then belongs only to this
            // refresh.
            if (!_state.IsSignedIn)
                return;
            _subscriptionCancellation?.Cancel();
            _subscriptionCancellation?.Dispose();
            _subscriptionCancellation = new CancellationTokenSource();
            _ = RefreshSubscriptionAsync(_subscriptionCancellation.Token, allowReauthentication: true, forceServer);
        }

        private async Task RefreshSubscriptionAsync(
            CancellationToken cancellationToken,
            bool allowReauthentication = true,
            bool forceServer = false)
        {
            int outcome = OutcomeNone;
            try
            {
                // ConfigureAwait(true) returns to the UI thread, which the following state and
                // dialog updates require. forceServer chooses a direct server fetch over the
                // throttled feature-gate value.
                SelromexSubscriptionState subscription = forceServer
                    ? await SubscriptionStateThrottle.RefreshFromServerAsync(cancellationToken).ConfigureAwait(true)
                    : await SubscriptionStateThrottle.GetForFeatureGateAsync(cancellationToken).ConfigureAwait(true);
                // A newer refresh or a sign-out may have cancelled this one while it awaited; its
                // result is then stale and is dropped.
                if (cancellationToken.IsCancellationRequested)
                    return;
                _serverSubscriptionState = subscription;
                // RefreshEnvironment merges _serverSubscriptionState into the state, so the field
                // must be set before the call.
                RefreshEnvironment(force: true);
                EvaluateSubscriptionCountdownNotifications(subscription);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (SelromexAuthenticationRequiredException) when (allowReauthentication)
            {
                outcome = OutcomeReauthenticationRequired;
            }
            catch (Exception)
            {
            }

            // Re-authentication is tried at most once: the retry passes allowReauthentication
            // false, so a second authentication failure is caught by the general catch and nothing
            // more happens.
            if (outcome == OutcomeReauthenticationRequired && TryReauthenticateForApiOperation())
            {
                RefreshEnvironment(force: true);
                await RefreshSubscriptionAsync(cancellationToken, allowReauthentication: false, forceServer);
            }
        }

        /// <summary>
        /// Shows at most one countdown warning at a time, and none while the window is unloaded or
        /// while a sign-in or re-authentication dialog is active.
        /// </summary>
        private void EvaluateSubscriptionCountdownNotifications(
            SelromexSubscriptionState subscription)
        {
            if (_subscriptionCountdownDialogInProgress ||
                !IsLoaded ||
                _appleSignInInProgress ||
                _printReauthRequestInProgress)
            {
                return;
            }

            // Nothing is shown unless the store hands back a notification for this subscription at
            // the current time.
            if (!SubscriptionCountdownNotificationStore.TryClaimNotification(
                    subscription,
                    DateTimeOffset.Now,
                    out SubscriptionCountdownNotification? notification) ||
                notification == null)
            {
                return;
            }

            // The flag stays set while the modal warning is open, so a refresh finishing meanwhile
            // cannot open a second warning.
            _subscriptionCountdownDialogInProgress = true;
            try
            {
                ModernDialog.Warning(
                    this,
                    notification.Title,
                    notification.Message,
                    LocalizedText.Ok);
            }
            finally
            {
                _subscriptionCountdownDialogInProgress = false;
            }
        }

        /// <summary>
        /// Same cancel, dispose and replace pattern as StartSubscriptionRefresh, so only the latest
        /// savings refresh can publish its result.
        /// </summary>
        private void StartSavingsRefresh()
        {
            if (!_state.IsSignedIn)
                return;
            _savingsCancellation?.Cancel();
            _savingsCancellation?.Dispose();
            _savingsCancellation = new CancellationTokenSource();
            _ = RefreshSavingsAsync(_savingsCancellation.Token, allowReauthentication: true);
        }

        private async Task RefreshSavingsAsync(
            CancellationToken cancellationToken,
            bool allowReauthentication = true)
        {
            int outcome = OutcomeNone;
            try
            {
                SavingsMetadataSnapshot snapshot =
                    await SelromexDocumentMetadataService.RefreshSavingsSnapshotAsync(cancellationToken);
                // A result that arrives after cancellation is discarded so it cannot overwrite the
                // counts cleared by sign-out.
                if (cancellationToken.IsCancellationRequested)
                    return;
                _serverDocumentPageCounts = snapshot.PageCounts;
                _monthlySavingsPageCounts = snapshot.MonthlyPageCounts;
                // Both dictionaries are replaced together and only then marked loaded, so the
                // presentation never sees half-updated data.
                _savingsDataLoaded = true;
                RefreshSavingsPresentation();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (SelromexAuthenticationRequiredException) when (allowReauthentication)
            {
                outcome = OutcomeReauthenticationRequired;
            }
            catch (Exception)
            {
            }
            // Same single retry as the subscription refresh: the second attempt cannot
            // re-authenticate again.
            if (outcome == OutcomeReauthenticationRequired && TryReauthenticateForApiOperation())
                await RefreshSavingsAsync(cancellationToken, allowReauthentication: false);
        }

        /// <summary>
        /// Raising the generation makes any in-flight request ignore its result even if it finishes
        /// before seeing the cancellation. The source is not disposed here; the request that
        /// created it disposes it in its finally block.
        /// </summary>
        private void CancelInformationEulaRefresh()
        {
            _informationEulaGeneration++;
            _informationEulaCancellation?.Cancel();
            _informationEulaCancellation = null;
        }

        /// <summary>
        /// The status is cached as well as displayed, so a terms card created later starts from the
        /// latest text.
        /// </summary>
        private void SetInformationEulaStatus(string status)
        {
            _informationEulaStatus = status;
            if (_informationEulaStatusText != null)
                _informationEulaStatusText.Text = status;
        }

        private void DisplayInformationEulaAgreement(SelromexEulaAgreement agreement)
        {
            // The agreement date is shown only when the agreement is confirmed and has a date;
            // otherwise the not-agreed text is used. "g" is the short date and time pattern of the
            // current culture.
            string status = agreement.IsConfirmed && agreement.AgreedAt is { } agreedAt
                ? LocalizedText.Format(
                    "Eula_InfoAgreedAt",
                    agreedAt.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))
                : LocalizedText.Get("Eula_InfoNotAgreed");
            SetInformationEulaStatus(status);
        }

        /// <summary>
        /// Loads the EULA status for the information page. A newer call cancels any older one, and
        /// a result is applied only while the generation and the account identity are both
        /// unchanged.
        /// </summary>
        private async Task RefreshInformationEulaAsync()
        {
            CancelInformationEulaRefresh();
            // The identity is captured before the signed-in check so a later result can be
            // compared with the account active when the request began.
            _informationEulaAccountIdentity = ControlPanelStateStore.CurrentEulaAccountIdentity;
            if (!_state.IsSignedIn)
            {
                SetInformationEulaStatus(LocalizedText.Get("Eula_InfoSignInRequired"));
                return;
            }

            string? identity = _informationEulaAccountIdentity;
            // Signed in but without an account identity, the status cannot be queried, so the
            // failure text is shown right away.
            if (identity == null)
            {
                SetInformationEulaStatus(LocalizedText.Get("Eula_InfoLoadFailed"));
                return;
            }

            CancellationTokenSource cancellation = new();
            _informationEulaCancellation = cancellation;
            int generation = _informationEulaGeneration;
            SetInformationEulaStatus(LocalizedText.Get("Eula_Checking"));

            // A local function so the same check, newest request and same account, guards both the
            // success and the failure paths.
            bool IsCurrentInformationEulaRequest() =>
                generation == _informationEulaGeneration &&
                string.Equals(identity, ControlPanelStateStore.CurrentEulaAccountIdentity, StringComparison.Ordinal);

            try
            {
                SelromexEulaAgreement agreement = await SelromexApiClient.Shared
                    .GetEulaAgreementAsync(cancellation.Token)
                    .ConfigureAwait(true);
                // A newer request or an account switch makes this result stale, so it is not
                // shown.
                if (!IsCurrentInformationEulaRequest())
                    return;
                DisplayInformationEulaAgreement(agreement);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // Failures of a stale request are ignored too, so a newer request's status is not
                // replaced by an error.
                if (!IsCurrentInformationEulaRequest())
                    return;
                SetInformationEulaStatus(LocalizedText.Get("Eula_InfoLoadFailed"));
            }
            finally
            {
                // Only clears the field if it still holds this request's source; a newer request's
                // source is left alone.
                if (ReferenceEquals(_informationEulaCancellation, cancellation))
                    _informationEulaCancellation = null;
                cancellation.Dispose();
            }
        }

        /// <summary>
        /// Lets the sign-in EULA check update the information page directly, but only while that
        /// page is open and the same account is signed in.
        /// </summary>
        private void UpdateInformationEulaAfterSignIn(
            SelromexEulaAgreement agreement,
            string identity)
        {
            if (_currentPage != SettingsPage.Information ||
                !string.Equals(identity, ControlPanelStateStore.CurrentEulaAccountIdentity, StringComparison.Ordinal))
                return;
            // A load still in flight is cancelled so it cannot overwrite the agreement just
            // received.
            CancelInformationEulaRefresh();
            DisplayInformationEulaAgreement(agreement);
        }

        /// <summary>
        /// After sign-in, confirms that the account has agreed to EULA version 1.0 or later,
        /// prompting and posting consent when it has not. Declining signs the user out. Each step
        /// after an await is dropped if InvalidateEulaCheck ran or the account changed in the
        /// meantime.
        /// </summary>
        private async Task CheckEulaAfterSignInAsync()
        {
            if (_eulaCheckInProgress || _setupGuide != null || !IsLoaded || !_state.IsSignedIn)
                return;
            string? identity = ControlPanelStateStore.CurrentEulaAccountIdentity;
            // Without an account identity the check cannot run, so the user is warned and no
            // prompt is shown.
            if (identity == null)
            {
                ModernDialog.Warning(
                    this,
                    LocalizedText.Get("Eula_StatusTitle"),
                    LocalizedText.Get("Eula_CheckFailed"));
                return;
            }

            bool IsCurrentEulaAuthorization(int expectedGeneration, string expectedIdentity) =>
                expectedGeneration == _eulaCheckGeneration &&
                string.Equals(expectedIdentity, ControlPanelStateStore.CurrentEulaAccountIdentity, StringComparison.Ordinal);

            // Each check takes a new generation; InvalidateEulaCheck raises the counter so results
            // of this check are then ignored.
            int generation = ++_eulaCheckGeneration;
            _eulaCheckInProgress = true;
            try
            {
                SelromexEulaAgreement agreement;
                try
                {
                    agreement = await SelromexApiClient.Shared.GetEulaAgreementAsync()
                        .ConfigureAwait(true);
                }
                catch (Exception)
                {
                    // A failed load is reported only if this check is still current.
                    if (!IsCurrentEulaAuthorization(generation, identity))
                        return;
                    ModernDialog.Warning(
                        this,
                        LocalizedText.Get("Eula_StatusTitle"),
                        LocalizedText.Get("Eula_CheckFailed"));
                    return;
                }

                if (!IsCurrentEulaAuthorization(generation, identity))
                    return;

                // Already agreed: for example, confirmed version 1.2 is stored and also triggers
                // the newer-version notice, while confirmed 1.0 is stored without a notice. An
                // unconfirmed agreement or version 0.9 falls through to the prompt.
                if (agreement.IsConfirmed && agreement.Version >= 1.0)
                {
                    ControlPanelStateStore.ConfirmCurrentAccountEula(agreement);
                    RefreshEnvironment(force: true);
                    UpdateInformationEulaAfterSignIn(agreement, identity);
                    if (agreement.Version > 1.0)
                        ShowNewerEulaNotice(agreement);
                    return;
                }

                // The prompt is modal, so the account may change while it is open and currency is
                // checked again afterwards.
                bool accepted = EulaDialog.PromptForAgreement(this);
                if (!IsCurrentEulaAuthorization(generation, identity))
                    return;
                if (!accepted)
                {
                    // Declining the EULA ends the session instead of leaving the user signed in
                    // without consent.
                    PerformSignOut();
                    return;
                }

                try
                {
                    // Posts consent for version 1.0, the revision this client presents.
                    agreement = await SelromexApiClient.Shared.PostEulaAgreementAsync(
                            1.0)
                        .ConfigureAwait(true);
                }
                catch (SelromexApiRequestException exception)
                    when (exception.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // A Conflict answer is accepted only if the server then reports consent to a
                    // version above 1.0. Otherwise the throw reaches the outer catch, which shows
                    // the save-failed warning.
                    agreement = await SelromexApiClient.Shared.GetEulaAgreementAsync()
                        .ConfigureAwait(true);
                    if (!agreement.IsConfirmed || agreement.Version <= 1.0)
                        throw new InvalidOperationException(
                            "EULA 409 was not followed by newer server consent.");
                }

                if (!IsCurrentEulaAuthorization(generation, identity))
                    return;
                // The result must be a confirmed agreement of at least version 1.0 before it is
                // stored; anything else is reported as a save failure.
                if (!agreement.IsConfirmed ||
                    agreement.Version < 1.0)
                    throw new InvalidOperationException(
                        "EULA registration did not confirm an accepted revision.");
                ControlPanelStateStore.ConfirmCurrentAccountEula(agreement);
                RefreshEnvironment(force: true);
                UpdateInformationEulaAfterSignIn(agreement, identity);
                if (agreement.Version > 1.0)
                    ShowNewerEulaNotice(agreement);
            }
            catch (Exception)
            {
                if (!IsCurrentEulaAuthorization(generation, identity))
                    return;
                ModernDialog.Warning(
                    this,
                    LocalizedText.Get("Eula_SaveTitle"),
                    LocalizedText.Get("Eula_SaveFailed"));
            }
            finally
            {
                // Only the current check clears the flag. After InvalidateEulaCheck a newer check
                // may already be running, and its flag must not be reset by this older one.
                if (generation == _eulaCheckGeneration)
                    _eulaCheckInProgress = false;
            }
        }

        private void ShowNewerEulaNotice(SelromexEulaAgreement agreement)
        {
            // A missing agreement date is shown as "-" in the message.
            string agreedAt = agreement.AgreedAt is { } date
                ? date.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
                : "-";
            string message = LocalizedText.Format(
                "Eula_NewerMessage",
                agreement.Version,
                agreedAt);
            ModernDialog.Information(
                this,
                LocalizedText.Get("Eula_NewerTitle"),
                message);
        }

        /// <summary>
        /// Discards any EULA check in progress and clears the stored confirmation, so the next
        /// sign-in checks again from scratch.
        /// </summary>
        private void InvalidateEulaCheck()
        {
            _eulaCheckGeneration++;
            _eulaCheckInProgress = false;
            ControlPanelStateStore.ClearConfirmedEula();
        }

        private bool SignInWithApple()
        {
            // A second call while a sign-in is running returns false at once instead of opening
            // another sign-in window.
            if (_appleSignInInProgress)
                return false;
            _appleSignInInProgress = true;
            try
            {
                if (!AppleSignInCoordinator.SignInAndAcquireAccessToken(new WpfWin32Window(this)))
                    return false;
                // Refreshing here runs the sign-in transition in RefreshEnvironment, but its EULA
                // check is skipped because _appleSignInInProgress is still set; the deferred call
                // below takes its place.
                RefreshEnvironment(force: true);
                // 初回セットアップガイド中は、同意チェックとガイド表示が同時にならない
                // よう、他の完了フローと同様にガイド完了後に委ねる。
                if (_setupGuide == null)
                    _ = Dispatcher.BeginInvoke(
                        new Action(() => _ = CheckEulaAfterSignInAsync()),
                        System.Windows.Threading.DispatcherPriority.ContextIdle);
                return true;
            }
            catch (Exception exception)
            {
                // A sign-in failure is reported with the exception's own message; false is
                // returned so callers do not start refreshes.
                ModernDialog.Warning(this, LocalizedText.Get("ControlPanelWindow_D4A9582C60"), exception.Message);
                return false;
            }
            finally
            {
                _appleSignInInProgress = false;
            }
        }

        private void SignOut()
        {
            // Asks for confirmation first; cancelling leaves the session untouched.
            if (!ModernDialog.Confirm(
                    this,
                    LocalizedText.Get("ControlPanelWindow_F966C9848F"),
                    LocalizedText.Get("ControlPanelWindow_E0C7583809"),
                    LocalizedText.Get("ControlPanelWindow_BF4046351A"),
                    LocalizedText.Get("Common_Cancel"),
                    isDestructive: false))
                return;
            PerformSignOut();
        }

        private void PerformSignOut()
        {
            // The EULA check is invalidated before the token is cleared, so a pending check cannot
            // act on the signed-out state. Clearing the token before RefreshEnvironment makes the
            // resolved state signed-out.
            InvalidateEulaCheck();
            AccessTokenStore.Clear();
            SubscriptionCountdownNotificationStore.ResetAllNotificationHistory();
            _savingsCancellation?.Cancel();
            // Savings data is cleared here as well, since RefreshEnvironment clears it only when
            // it sees a sign-in to sign-out transition.
            _serverDocumentPageCounts = new Dictionary<long, int>();
            _monthlySavingsPageCounts = new Dictionary<DateTime, long>();
            _savingsDataLoaded = false;
            RefreshEnvironment(force: true);
            NavigateTo(SettingsPage.Home, force: true);
        }

        /// <summary>
        /// Deletes the account after two destructive confirmations. While the request runs, the
        /// button is disabled and shows progress text, and both are restored in finally on every
        /// outcome.
        /// </summary>
        private async Task WithdrawAsync(Button source)
        {
            if (!ModernDialog.Confirm(
                    this,
                    LocalizedText.Get("ControlPanelWindow_F1F2DACF96"),
                    LocalizedText.Get("ControlPanelWindow_A494437AF4"),
                    LocalizedText.Get("ControlPanelWindow_AF9CEB93B4"),
                    LocalizedText.Get("Common_Cancel"),
                    isDestructive: true))
                return;

            // 退会は重大な操作のため、二度目の確認を行ってから
            // DELETE /user/を実行する。
            if (!ModernDialog.Confirm(
                    this,
                    LocalizedText.Get("ControlPanelWindow_F9304FB0FF"),
                    LocalizedText.Get("ControlPanelWindow_2B40A7A573"),
                    LocalizedText.Get("ControlPanelWindow_E793BBBD5C"),
                    LocalizedText.Get("Common_Cancel"),
                    isDestructive: true))
                return;

            source.IsEnabled = false;
            object original = source.Content;
            source.Content = LocalizedText.Get("ControlPanelWindow_E135315F3E");
            try
            {
                // Local sign-in state is cleared only after the server deletion succeeds; on
                // failure the user stays signed in and sees a warning.
                await SelromexApiClient.Shared.DeleteUserAsync();
                // 通常のサインアウトと同じく、保存済みのトークンと通知履歴を消去する。
                InvalidateEulaCheck();
                AccessTokenStore.Clear();
                SubscriptionCountdownNotificationStore.ResetAllNotificationHistory();
                _savingsCancellation?.Cancel();
                _serverDocumentPageCounts = new Dictionary<long, int>();
                _monthlySavingsPageCounts = new Dictionary<DateTime, long>();
                _savingsDataLoaded = false;
                ModernDialog.Success(
                    this,
                    LocalizedText.Get("ControlPanelWindow_EF31423617"),
                    LocalizedText.Get("ControlPanelWindow_345462E36C"));
                // The success dialog is modal, so the page switches to Home only after the user
                // closes it.
                RefreshEnvironment(force: true);
                NavigateTo(SettingsPage.Home, force: true);
            }
            catch (Exception)
            {
                ModernDialog.Warning(
                    this,
                    LocalizedText.Get("ControlPanelWindow_AF271D5EAA"),
                    LocalizedText.Get("ControlPanelWindow_A2566E8964"));
            }
            finally
            {
                source.Content = original;
                source.IsEnabled = true;
            }
        }

        private async Task RunTestPrintAsync()
        {
            // Without an installed printer or a signed-in user there is nothing to test, so the
            // user is sent to the Account page instead.
            if (!_state.IsPrinterInstalled || !_state.IsSignedIn)
            {
                NavigateTo(SettingsPage.Account, force: false);
                return;
            }

            try
            {
                // Runs the system rundll32 from the system directory with the printui entry point,
                // without a console window. The arguments are added one by one so the queue name
                // needs no manual quoting.
                var psi = new ProcessStartInfo
                {
                    FileName = Path.Combine(Environment.SystemDirectory, "rundll32.exe"),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // /k prints a test page, /q suppresses printui's own error dialogs, and /n names
                // the printer queue taken from the current state.
                psi.ArgumentList.Add("printui.dll,PrintUIEntry");
                psi.ArgumentList.Add("/k");
                psi.ArgumentList.Add("/q");
                psi.ArgumentList.Add("/n" + _state.PrinterQueueName);
                using Process process = Process.Start(psi) ??
                                        throw new InvalidOperationException("Windows test-print process could not be started.");
                await process.WaitForExitAsync();
                // A non-zero exit code is turned into an exception so it shares the warning path
                // with a failed start.
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"Windows test-print process exited with code {process.ExitCode}.");
            }
            catch (Exception)
            {
                ModernDialog.Warning(
                    this,
                    LocalizedText.Get("ControlPanelWindow_D416172827"),
                    LocalizedText.Get("ControlPanelWindow_F4CE95D1AB"));
            }
        }

        /// <summary>
        /// Only one setup guide can exist; later calls are ignored until _setupGuide is cleared.
        /// </summary>
        private void StartSetupGuide(SetupGuideStep step)
        {
            if (_setupGuide != null)
                return;
            _setupGuide = new WpfSetupGuideView(
                this,
                _state.IsSignedIn,
                ControlPanelStateStore.HasCompletedSetupGuide(),
                step,
                _closeAfterSetupGuideCompletion);
            _setupGuide.Completed += OnSetupGuideCompleted;
            _setupGuide.StepChanged += OnSetupGuideStepChanged;
            // Called before the guide is added so the starting step already holds a print session
            // if it needs one.
            UpdateInitialSetupPrintSession();
            // Spanning both columns with a high Z-index lays the guide over the whole window
            // content.
            Grid.SetColumnSpan(_setupGuide, 2);
            Panel.SetZIndex(_setupGuide, 100);
            _root.Children.Add(_setupGuide);
        }

        private void OnSetupGuideStepChanged(object? sender, EventArgs e)
        {
            UpdateInitialSetupPrintSession();
        }

        private void UpdateInitialSetupPrintSession()
        {
            // A print session is held only for the sign-in, first print and print result steps;
            // any other step, or no guide, ends it.
            bool needsSession = _setupGuide?.CurrentStep is
                SetupGuideStep.PcSignIn or
                SetupGuideStep.FirstPrint or
                SetupGuideStep.PrintResult;
            // The session is created once and kept while the guide moves between the three steps
            // that need it.
            if (needsSession)
            {
                if (_initialSetupPrintSession == null)
                {
                    try
                    {
                        // If this fails the field stays null, so the next step change tries again.
                        _initialSetupPrintSession = ControlPanelStateStore.BeginInitialSetupGuideSession();
                    }
                    catch (Exception)
                    {
                        // Windows印刷系の一時的な障害で初回ガイドを足止めしない。
                    }
                }
            }
            else
            {
                EndInitialSetupPrintSession();
            }
        }

        /// <summary>
        /// Disposes the session and clears the field; safe to call when no session is open.
        /// </summary>
        private void EndInitialSetupPrintSession()
        {
            if (_initialSetupPrintSession == null)
                return;
            _initialSetupPrintSession.Dispose();
            _initialSetupPrintSession = null;
        }
    }
}
