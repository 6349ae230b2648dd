namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Brings the sign-in back before the library talks to the server: a stored session is refreshed
/// and saved, and a lost one sends the user to the control panel to sign in again.
/// </summary>
internal static class AuthenticationRecovery
{
    /// <summary>
    /// False only when the session is gone; a server that cannot be reached leaves the decision to
    /// the calls that follow.
    /// </summary>
    public static bool EnsureSignedIn()
    {
        try
        {
            // An authorized call renews an access token that is about to lapse and saves the
            // rotated refresh token before it returns.
            SelromexApiClient.Shared.GetSubscriptionAsync().GetAwaiter().GetResult();
            return true;
        }
        catch (SelromexAuthenticationRequiredException)
        {
            ControlPanelInteractiveLauncher.TryLaunch("document-downloader-sign-in");
            return false;
        }
        catch (Exception)
        {
            return true;
        }
    }
}
