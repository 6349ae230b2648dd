using System.Globalization;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The product's texts are named by keys; their string table is not part of this project, so the
/// key itself is the text, and Format appends the values it is given.
/// </summary>
public static class LocalizedText
{
    public static CultureInfo CurrentUiCulture => CultureInfo.CurrentUICulture;

    public static string Get(string key) => key;

    /// <summary>
    /// The text in a given language, such as the setup guide's sample page in the app language.
    /// </summary>
    public static string Get(string key, CultureInfo culture) => Get(key);

    public static string Format(string key, params object?[] args) =>
        args.Length == 0
            ? Get(key)
            : Get(key) + " " + string.Join(" ", args.Select(arg => Convert.ToString(arg, CurrentUiCulture)));

    public static string Ok => Get(nameof(Ok));
    public static string Cancel => Get(nameof(Cancel));
    public static string Close => Get(nameof(Close));
    public static string PrinterName => Get(nameof(PrinterName));
    public static string PinToast => Get(nameof(PinToast));
    public static string UnpinToast => Get(nameof(UnpinToast));
    public static string PageProcessingText(int currentPage, int totalPages) => Format(nameof(PageProcessingText), currentPage, totalPages);
    public static string PrintAgreementRequiredMessage => Get(nameof(PrintAgreementRequiredMessage));
    public static string PrintAgreementRequiredTitle => Get(nameof(PrintAgreementRequiredTitle));
    public static string PrintCompletedMessage => Get(nameof(PrintCompletedMessage));
    public static string PrintConvertingMessage => Get(nameof(PrintConvertingMessage));
    public static string PrintFailedMessage => Get(nameof(PrintFailedMessage));
    public static string PrintFromApplication(string applicationName) => Format(nameof(PrintFromApplication), applicationName);
    public static string PrintNormalizingMessage => Get(nameof(PrintNormalizingMessage));
    public static string PrintPackagingMessage => Get(nameof(PrintPackagingMessage));
    public static string PrintPreparingStatus => Get(nameof(PrintPreparingStatus));
    public static string PrintPreparingTitle => Get(nameof(PrintPreparingTitle));
    public static string PrintReceivingMessage => Get(nameof(PrintReceivingMessage));
    public static string PrintSignInRequiredMessage => Get(nameof(PrintSignInRequiredMessage));
    public static string PrintSignInRequiredTitle => Get(nameof(PrintSignInRequiredTitle));
    public static string PrintThumbnailMessage => Get(nameof(PrintThumbnailMessage));
    public static string PrintUploadFailedDiscardedMessage => Get(nameof(PrintUploadFailedDiscardedMessage));
    public static string PrintUploadingMessage => Get(nameof(PrintUploadingMessage));
}
