/*
 * Names the page-description formats a print job can arrive in, each with its MIME type, file
 * extension and display label. Unknown uses the generic binary MIME type.
 */
namespace PelsaTra.VirtualPrinter;

internal sealed record PdlFormat(
    string ContentType,
    string Extension,
    string DisplayName)
{
    public static readonly PdlFormat PostScript = new(
        "application/postscript",
        ".ps",
        "PostScript"
    );

    public static readonly PdlFormat Pdf = new(
        "application/pdf",
        ".pdf",
        "PDF"
    );

    public static readonly PdlFormat Oxps = new(
        "application/oxps",
        ".oxps",
        "OXPS"
    );

    public static readonly PdlFormat Unknown = new(
        "application/octet-stream",
        ".pdl",
        "PDL"
    );
}
