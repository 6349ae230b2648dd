/*
 * Writes the progress of one print job to PrintToastStatusStore and calls
 * PrintToastMonitorLauncher.EnsureRunning after successful writes. Every record carries the job
 * id, title and source application from the metadata given at construction. Report limits routine
 * updates to one per 140 ms and relaunches the monitor at most every 10 s. Complete and Fail write
 * a final record without throttling. Timing and stage state live in this instance, so one reporter
 * serves one job.
 */
namespace PelsaTra.VirtualPrinter;

internal sealed class PrintToastProgressReporter
{
    private static readonly TimeSpan MinimumWriteInterval = TimeSpan.FromMilliseconds(140);
    private static readonly TimeSpan MonitorRestartInterval = TimeSpan.FromSeconds(10);

    private readonly PrintJobMetadata _metadata;
    /// <summary>
    /// MinValue means nothing has been written yet, so the first Report always passes the interval
    /// test.
    /// </summary>
    private DateTimeOffset _lastWriteAtUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastMonitorLaunchAtUtc = DateTimeOffset.MinValue;
    private string _lastStage = string.Empty;

    public PrintToastProgressReporter(PrintJobMetadata metadata)
    {
        _metadata = metadata;
    }

    public void Report(
        string stage,
        string message,
        int progressPercent,
        int? currentPage = null,
        int? totalPages = null,
        bool force = false)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool stageChanged = !string.Equals(stage, _lastStage, StringComparison.Ordinal);
        // Reaching the last page, for example page 10 of 10, bypasses throttling so the final
        // count is not dropped.
        bool lastPage = currentPage is > 0
                        && totalPages is > 0
                        && currentPage.Value >= totalPages.Value;
        // For example, after a write at 0 ms, the same stage at 50 ms is skipped and at 150 ms is
        // written. A new stage, force, or the last page is written at once.
        if (!force && !stageChanged && !lastPage && now - _lastWriteAtUtc < MinimumWriteInterval)
        {
            return;
        }

        // The percentage is clamped to 0–100, and page numbers of zero or below are sent as null.
        PrintToastStatus status = new()
        {
            JobId = _metadata.JobId,
            JobTitle = _metadata.JobTitle,
            SourceApplicationName = _metadata.SourceApplicationName,
            Stage = stage,
            Message = message,
            ProgressPercent = Math.Clamp(progressPercent, 0, 100),
            CurrentPage = currentPage is > 0 ? currentPage : null,
            TotalPages = totalPages is > 0 ? totalPages : null
        };

        // The write is waited on synchronously. On failure the timestamp and stage stay unchanged,
        // so the next call is timed from the last successful write and still sees the stage as
        // changed.
        if (!PrintToastStatusStore.TryWriteAsync(status).GetAwaiter().GetResult())
        {
            return;
        }

        _lastWriteAtUtc = now;
        _lastStage = stage;
        // The monitor is launched on each stage change, on the first successful write, and after
        // that at most every 10 seconds.
        if (stageChanged
            || _lastMonitorLaunchAtUtc == DateTimeOffset.MinValue
            || now - _lastMonitorLaunchAtUtc >= MonitorRestartInterval)
        {
            PrintToastMonitorLauncher.EnsureRunning();
            _lastMonitorLaunchAtUtc = now;
        }
    }

    public void Complete()
    {
        PrintToastStatus status = new()
        {
            JobId = _metadata.JobId,
            JobTitle = _metadata.JobTitle,
            SourceApplicationName = _metadata.SourceApplicationName,
            Stage = "completed",
            Message = LocalizedText.PrintCompletedMessage,
            ProgressPercent = 100,
            IsCompleted = true
        };

        // Unlike Report, no throttling applies here, and the monitor launch depends only on the
        // write succeeding.
        if (PrintToastStatusStore.TryWriteAsync(status).GetAwaiter().GetResult())
        {
            PrintToastMonitorLauncher.EnsureRunning();
        }
    }

    public void Fail(string message)
    {
        // Works like Complete but carries the caller's message and sets IsError, still at 100
        // percent and marked completed.
        PrintToastStatus status = new()
        {
            JobId = _metadata.JobId,
            JobTitle = _metadata.JobTitle,
            SourceApplicationName = _metadata.SourceApplicationName,
            Stage = "failed",
            Message = message,
            ProgressPercent = 100,
            IsCompleted = true,
            IsError = true
        };

        if (PrintToastStatusStore.TryWriteAsync(status).GetAwaiter().GetResult())
        {
            PrintToastMonitorLauncher.EnsureRunning();
        }
    }
}
