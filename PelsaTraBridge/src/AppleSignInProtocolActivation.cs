/*
 * Handles a process started with a sign-in callback URI on its command line by forwarding that URI
 * to a sign-in that is already waiting. TryHandle returns true whenever the arguments were treated
 * as a callback, even after showing a warning or error, so the caller should not continue; false
 * means normal startup. TryGetActivationUri finds the URI, IsSelromexCallbackUri limits it to the
 * expected scheme and host, and RedactCallbackUri builds a form of the URI safe to log without
 * state or token values.
 */
namespace PelsaTra.VirtualPrinter
{
    internal static class AppleSignInProtocolActivation
    {
        public static bool TryHandle(string[] args)
        {
            if (!TryGetActivationUri(args, out var uri) || uri is null)
            {
                // The flag without a usable callback URI still counts as handled, after showing a
                // warning.
                if (HasProtocolCallbackFlag(args))
                {
                    System.Windows.Forms.MessageBox.Show(
                        LocalizedText.Get("AppleSignIn_328FE3503D") +
                            LocalizedText.Get("AppleSignIn_26376C7FD9"),
                        LocalizedText.Get("AppleSignIn_3C11A2CE84"),
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return true;
                }
                return false;
            }

            try
            {
                // Blocks on the forward with no cancellation; a false result means no waiting
                // sign-in accepted the URI.
                if (AppleSignInCallbackBroker.ForwardToWaitingSignInAsync(uri, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult())
                {
                    return true;
                }

                System.Windows.Forms.MessageBox.Show(
                    LocalizedText.Get("AppleSignIn_E0C6BCE0F3") +
                        LocalizedText.Get("AppleSignIn_42AC6891C2"),
                    LocalizedText.Get("AppleSignIn_3C11A2CE84"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                return true;
            }
            catch (Exception)
            {
                // Any exception while forwarding is shown as an error but still reported as
                // handled.
                System.Windows.Forms.MessageBox.Show(
                    LocalizedText.Get("AppleSignIn_3644587465") +
                        LocalizedText.Get("AppleSignIn_81EE08B5C5"),
                    LocalizedText.Get("AppleSignIn_3C11A2CE84"),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
                return true;
            }
        }

        private static bool HasProtocolCallbackFlag(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.Equals("--apple-signin-callback", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool TryGetActivationUri(string[] args, out Uri? uri)
        {
            uri = null;
            // The flag takes precedence: its next argument must be a valid callback URI, otherwise
            // the method returns false without scanning other arguments, e.g. flag followed by "x"
            // gives false.
            for (var i = 0; i < args.Length; i++)
            {
                if (!args[i].Equals("--apple-signin-callback", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (i + 1 >= args.Length ||
                    !Uri.TryCreate(args[i + 1], UriKind.Absolute, out var directUri) ||
                    !IsSelromexCallbackUri(directUri))
                {
                    return false;
                }
                uri = directUri;
                return true;
            }
            // With no flag present, the first argument that parses as an absolute callback URI is
            // used.
            foreach (var arg in args)
            {
                if (!Uri.TryCreate(arg, UriKind.Absolute, out var directUri) ||
                    !IsSelromexCallbackUri(directUri))
                {
                    continue;
                }
                uri = directUri;
                return true;
            }
            return false;
        }

        internal static bool IsSelromexCallbackUri(Uri? uri)
        {
            // Only scheme and host are compared, both case-insensitively; path and query are not
            // checked.
            return uri is not null &&
                   uri.Scheme.Equals("selromex", StringComparison.OrdinalIgnoreCase) &&
                   uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase);
        }

        internal static string RedactCallbackUri(Uri uri)
        {
            var parsed = AppleSignInQuery.Parse(uri.Query);
            // State appears only through DescribeShortLivedValue, the token is reduced to present
            // or missing (blank counts as missing), and the error value is copied unchanged.
            var state = parsed.TryGetValue("state", out var callbackState)
                ? AppleSignInDebug.DescribeShortLivedValue(callbackState)
                : "<missing>";
            var hasIntermediateToken =
                parsed.TryGetValue("t", out var token) && !string.IsNullOrWhiteSpace(token);
            var error = parsed.TryGetValue("error", out var callbackError)
                ? callbackError
                : "-";
            return $"{uri.Scheme}://{uri.Host}{uri.AbsolutePath}?state={state}&t={(hasIntermediateToken ? "<present>" : "<missing>")}&error={error}";
        }
    }
}
