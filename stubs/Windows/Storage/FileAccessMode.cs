// Stand-in for Windows.Storage.FileAccessMode (Windows Runtime).
namespace Windows.Storage;

public enum FileAccessMode
{
    ReadWrite = 1,
}
