// Stand-in for Windows.Storage.CreationCollisionOption (Windows Runtime).
namespace Windows.Storage;

public enum CreationCollisionOption
{
    ReplaceExisting = 1,
}
