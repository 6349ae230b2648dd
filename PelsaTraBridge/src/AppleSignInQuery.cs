namespace PelsaTra.VirtualPrinter
{
    internal static class AppleSignInQuery
    {
        /// <summary>
        /// Reads a query string, with or without its leading '?', into unescaped names and values;
        /// a repeated name keeps its first value.
        /// </summary>
        public static Dictionary<string, string> Parse(string? query)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in (query ?? string.Empty).TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = Uri.UnescapeDataString((separator < 0 ? pair : pair.Substring(0, separator)).Replace('+', ' '));
                var value = separator < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(separator + 1).Replace('+', ' '));
                values.TryAdd(name, value);
            }
            return values;
        }
    }
}
