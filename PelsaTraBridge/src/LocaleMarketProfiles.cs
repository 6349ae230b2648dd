using System.Globalization;
using PelsaTra.VirtualPrinter;

namespace PelsaTra.Core;

/// <summary>
/// Prices and currency of one market: the plan prices, and the default print cost per page and
/// its step in the savings editor, all in the market's currency.
/// </summary>
internal sealed record LocaleMarketProfile(
    string RegionCode,
    string CurrencySymbol,
    int CurrencyDecimalDigits,
    decimal DefaultPrintCostPerPage,
    decimal PrintCostStep,
    decimal BasicMonthlyPrice,
    decimal StandardMonthlyPrice,
    decimal PremiumMonthlyPrice);

/// <summary>
/// The market follows the Windows region: Japan is priced in yen, every other region in US
/// dollars. The region is read again on each access, like WindowsRegionSettings.
/// </summary>
internal static class LocaleMarketProfiles
{
    private static readonly LocaleMarketProfile Japan = new("JP", "¥", 0, 10m, 1m, 300m, 500m, 1000m);
    private static readonly LocaleMarketProfile UnitedStates = new("US", "$", 2, 0.10m, 0.01m, 2.99m, 4.99m, 9.99m);

    public static LocaleMarketProfile Current => WindowsRegionSettings.IsJapan ? Japan : UnitedStates;

    public static string CurrencySymbol => Current.CurrencySymbol;

    /// <summary>
    /// Symbol first, grouped thousands and the market's decimals: 1234.5 gives "¥1,235" in Japan
    /// and "$1,234.50" elsewhere; a negative amount gets a leading minus.
    /// </summary>
    public static string FormatCurrency(decimal value)
    {
        var market = Current;
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.CurrencySymbol = market.CurrencySymbol;
        format.CurrencyDecimalDigits = market.CurrencyDecimalDigits;
        format.CurrencyPositivePattern = 0;
        format.CurrencyNegativePattern = 1;
        return value.ToString("C", format);
    }

    /// <summary>
    /// The plain number for the price editor, with the market's decimals and no symbol or
    /// grouping: 10 in Japan, 0.10 elsewhere.
    /// </summary>
    public static string FormatPrintCostNumber(decimal value) =>
        value.ToString("F" + Current.CurrencyDecimalDigits, CultureInfo.InvariantCulture);
}
