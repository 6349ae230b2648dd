namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The last print status that the bridge writes and the toast monitor reads.
/// </summary>
public sealed class PrintToastStatus
{
    public string? UpdateId { get; set; }

    public DateTimeOffset UpdatedAtUtc { get; set; }

    public string? JobId { get; set; }

    public string? JobTitle { get; set; }

    public string? SourceApplicationName { get; set; }

    public string Stage { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public int? ProgressPercent { get; set; }

    public int? CurrentPage { get; set; }

    public int? TotalPages { get; set; }

    public bool IsCompleted { get; set; }

    public bool IsError { get; set; }
}
