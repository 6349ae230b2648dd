/*
 * Reports the user's country or region as an upper-case code. It tries the Windows geo name first,
 * then .NET's current region, and returns an empty string when both fail. Both properties
 * recompute the value on every read.
 */
namespace PelsaTra.VirtualPrinter;

internal static class WindowsRegionSettings
{
    private const int GeoNameMaxLength = 85;

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        EntryPoint = "GetUserDefaultGeoName",
        SetLastError = true)]
    private static extern int GetUserDefaultGeoName(
        System.Text.StringBuilder geoName,
        int geoNameCount);

    public static string CountryOrRegionCode
    {
        get
        {
            try
            {
                var builder = new System.Text.StringBuilder(GeoNameMaxLength);

                var result = GetUserDefaultGeoName(
                    builder,
                    builder.Capacity);

                // A result of zero means the call failed, so control falls through to the .NET
                // region.
                if (result > 0)
                {
                    var value = builder.ToString().Trim();

                    // A blank name also falls through to the .NET region instead of being
                    // returned.
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.ToUpperInvariant();
                    }
                }
            }
            catch
            {
                // Fall back to .NET globalisation settings below.
            }

            try
            {
                return System.Globalization.RegionInfo.CurrentRegion
                    .TwoLetterISORegionName
                    .ToUpperInvariant();
            }
            catch
            {
                // An empty string means no region could be read, and IsJapan then reports false.
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// The code is read again here, so a region change in Windows shows on the next access.
    /// </summary>
    public static bool IsJapan =>
        string.Equals(
            CountryOrRegionCode,
            "JP",
            StringComparison.OrdinalIgnoreCase);
}
