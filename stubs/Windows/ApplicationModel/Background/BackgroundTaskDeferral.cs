// Stand-in for Windows.ApplicationModel.Background.BackgroundTaskDeferral (Windows Runtime): tells
// the system that the background task has finished.
namespace Windows.ApplicationModel.Background;

public sealed class BackgroundTaskDeferral(Action completed)
{
    public void Complete() => completed();
}
