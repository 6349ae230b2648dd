// Stand-in for Windows.Storage.Streams.IOutputStream (Windows Runtime): a sink of bytes, written here
// through the .NET stream behind it.
namespace Windows.Storage.Streams;

public interface IOutputStream : IDisposable
{
    /// <summary>The .NET stream to write to (System.IO.WindowsRuntimeStreamExtensions.AsStreamForWrite on Windows).</summary>
    Stream AsStreamForWrite();

    Task<bool> FlushAsync();
}
