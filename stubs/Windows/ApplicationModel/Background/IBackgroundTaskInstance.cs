// Stand-in for Windows.ApplicationModel.Background.IBackgroundTaskInstance (Windows Runtime): the
// system's side of a running background task, implemented by whoever plays the system.
namespace Windows.ApplicationModel.Background;

public interface IBackgroundTaskInstance
{
    object TriggerDetails { get; }

    event BackgroundTaskCanceledEventHandler Canceled;

    BackgroundTaskDeferral GetDeferral();
}
