// Stand-in for Windows.Foundation.Deferral (Windows Runtime): tells the one who raised an event that
// its handler has finished.
namespace Windows.Foundation;

public sealed class Deferral(Action completed)
{
    public void Complete() => completed();
}
