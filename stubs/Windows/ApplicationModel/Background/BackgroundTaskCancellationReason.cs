// Stand-in for Windows.ApplicationModel.Background.BackgroundTaskCancellationReason (Windows Runtime).
namespace Windows.ApplicationModel.Background;

public enum BackgroundTaskCancellationReason
{
    Abort = 0,
}
