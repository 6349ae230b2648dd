namespace PelsaTra.VirtualPrinter;

// 記錄頁面旋轉異常的決策，只保留是否期望修正、是否實際套用等欄位。
internal sealed class PdfOrientationNormalizationResult
{
    // 是否計畫修正頁面方向。
    public bool Applied { get; init; }

    // 方向修正實際落地的結果。
    public bool OrientationApplied { get; init; }

    // 對應頁是否被裁切到正確比例。
    public bool LogicalPageCropApplied { get; init; }

    // 旋轉角度，讓後製流程知道要回轉多少度。
    public int RotateDegrees { get; init; }

    // 供日誌與後製顯示用的文字訊息。
    public string Message { get; init; } = string.Empty;

    // 被判定方向異常的頁碼集合。
    public IReadOnlyList<int> PageIndexes { get; init; } = Array.Empty<int>();

    // 實際更動 CropBox 的頁碼。
    public IReadOnlyList<int> LogicalPageCropPageIndexes { get; init; } = Array.Empty<int>();

    // 套用方向修正的模式標識，方便日誌分辨判斷來源。
    public string Mode { get; init; } = string.Empty;

    // 對應頁處理所使用的模式標識。
    public string LogicalPageCropMode { get; init; } = string.Empty;
}
