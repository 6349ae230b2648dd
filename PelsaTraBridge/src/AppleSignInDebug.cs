namespace PelsaTra.VirtualPrinter
{
    internal static class AppleSignInDebug
    {
        /// <summary>
        /// Describes a short-lived secret for a log without copying it: only whether it is there
        /// and its length, for example &lt;present:32&gt;.
        /// </summary>
        public static string DescribeShortLivedValue(string? value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : $"<present:{value!.Length}>";
        }
    }
}
