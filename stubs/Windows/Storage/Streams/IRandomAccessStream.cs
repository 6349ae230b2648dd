// Stand-in for Windows.Storage.Streams.IRandomAccessStream (Windows Runtime): a seekable stream of
// bytes over a .NET stream.
namespace Windows.Storage.Streams;

public interface IRandomAccessStream : IInputStream, IOutputStream
{
    ulong Size { get; }

    /// <summary>The .NET stream behind it (System.IO.WindowsRuntimeStreamExtensions.AsStream on Windows).</summary>
    Stream AsStream();

    void Seek(ulong position);

    IInputStream GetInputStreamAt(ulong position);

    IOutputStream GetOutputStreamAt(ulong position);
}
