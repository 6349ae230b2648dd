// Stand-in for Windows.Storage.Streams.IInputStream (Windows Runtime): a source of bytes, read here
// through the .NET stream behind it.
namespace Windows.Storage.Streams;

public interface IInputStream : IDisposable
{
    /// <summary>The .NET stream to read from (System.IO.WindowsRuntimeStreamExtensions.AsStreamForRead on Windows).</summary>
    Stream AsStreamForRead();
}
