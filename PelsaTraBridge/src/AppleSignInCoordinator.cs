/*
 * Runs the two-step sign-in: a browser dialog yields an intermediate token and request secret, and
 * the exchange dialog turns them into a saved access token. It returns true only when both dialogs
 * end with OK and a result; cancelling either returns false.
 */
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter
{
    /// <summary>
    /// What the browser step hands on; State may be null.
    /// </summary>
    internal sealed class AppleSignInResult
    {
        public AppleSignInResult(string intermediateToken, string requestSecret, string? state)
        {
            IntermediateToken = intermediateToken;
            RequestSecret = requestSecret;
            State = state;
        }

        public string IntermediateToken { get; }
        public string RequestSecret { get; }
        public string? State { get; }
    }

    internal static class AppleSignInCoordinator
    {
        public static bool SignInAndAcquireAccessToken(IWin32Window owner)
        {
            using var browser = new AppleSignInBrowserForm(owner);
            if (browser.ShowDialog(owner) != DialogResult.OK || browser.Result is null)
            {
                return false;
            }

            using var exchange = new AccessTokenExchangeForm(
                browser.Result.IntermediateToken,
                browser.Result.RequestSecret);
            return exchange.ShowDialog(owner) == DialogResult.OK && exchange.Result is not null;
        }
    }
}
