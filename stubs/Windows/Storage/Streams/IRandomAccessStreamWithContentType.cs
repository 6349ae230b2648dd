// Stand-in for Windows.Storage.Streams.IRandomAccessStreamWithContentType (Windows Runtime): what
// StorageFile.OpenReadAsync returns.
namespace Windows.Storage.Streams;

public interface IRandomAccessStreamWithContentType : IRandomAccessStream
{
}
