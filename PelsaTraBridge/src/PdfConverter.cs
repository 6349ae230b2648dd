using System.IO;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// PDF 轉換結果。呼叫端必須先檢查 <see cref="Succeeded"/>，再使用結果路徑。
/// </summary>
/// <param name="Succeeded">轉換或透傳是否完成。</param>
/// <param name="PdfPath">成功時的 editor-ready PDF 路徑；失敗時為 `null`。</param>
/// <param name="Message">供診斷与日誌使用的說明。</param>
/// <remarks>
/// 此 record 是內部轉換契約：呼叫端不應只看檔案是否存在，也不應假設
/// `.oxps`、`.ps` 已支持；應以這個 result 的成功標記與訊息判斷。
/// </remarks>
internal sealed record PdfConversionResult(bool Succeeded, string? PdfPath, string Message)
{
    /// <summary>建立成功結果；`path` 必須是 editor-ready PDF 的完整路徑。</summary>
    public static PdfConversionResult Success(string path, string message = "ok") => new(true, path, message);

    /// <summary>建立略過結果；`message` 應說明格式不支持或發生錯誤等原因。</summary>
    public static PdfConversionResult Skip(string message) => new(false, null, message);
}

/// <summary>
/// Every outcome, including errors, is reported through PdfConversionResult.
/// </summary>
internal static class PdfConverter
{
    /// <summary>
    /// 嘗試把已落盤的輸入檔轉為 PDF。
    /// <para>
    /// 目前的行為契約是：PDF 透傳；Oxps/PS 的轉換尚未實作，不會產出殘缺 PDF。回傳的
    /// <see cref="PdfConversionResult"/> 是呼叫端判斷 job 後處理是否完成的唯一公開契約。
    /// </para>
    /// </summary>
    /// <param name="inputPath">RAW spool 已完成後的來源檔（PDL 原始碼）。</param>
    /// <param name="format">已由 <see cref="PdlFormat"/> 判定的格式。</param>
    /// <param name="outputPdfPath">預期輸出的一般化 PDF 路徑。</param>
    /// <returns>轉換結果；失敗時 `PdfPath` 一定為空，呼叫端不應猜測輸出檔存在。</returns>
    public static PdfConversionResult TryCreatePdf(string inputPath, PdlFormat format, string outputPdfPath)
    {
        try
        {
            // Only PDF input is passed through unchanged.
            if (format == PdlFormat.Pdf)
            {
                // The overwrite flag lets a stale output from an earlier attempt at the same path
                // be replaced instead of failing the copy.
                File.Copy(inputPath, outputPdfPath, overwrite: true);
                return PdfConversionResult.Success(outputPdfPath, LocalizedText.Get("PdfConverter_PdfPassThrough"));
            }

            // Every non-PDF format returns Skip before any file is written, so no partial PDF is
            // ever left at outputPdfPath for these formats.
            return format switch
            {
                _ when format == PdlFormat.Oxps => PdfConversionResult.Skip(LocalizedText.Get("PdfConverter_OxpsMissing")),
                _ when format == PdlFormat.PostScript => PdfConversionResult.Skip(LocalizedText.Get("PdfConverter_PostScriptNotImplemented")),
                _ => PdfConversionResult.Skip(LocalizedText.Format("PdfConverter_FormatNotImplemented", format.DisplayName))
            };
        }
        catch (Exception ex)
        {
            // Any failure, such as a missing source, a locked target or a denied path, becomes a
            // Skip with a null PdfPath, so callers never see an exception from this method.
            return PdfConversionResult.Skip(ex.Message);
        }
    }
}
