// The Windows Runtime's random-access streams (FileRandomAccessStream, InMemoryRandomAccessStream,
// ...) over a .NET stream: the stream returned by StorageFile.OpenAsync/OpenReadAsync, and the base
// of the other stand-in streams. Streams from GetInputStreamAt/GetOutputStreamAt share the .NET
// stream, starting at their position, and closing them leaves it open.
namespace Windows.Storage.Streams;

public class StreamRandomAccessStream : IRandomAccessStreamWithContentType
{
    private readonly Stream _stream;

    public StreamRandomAccessStream(Stream stream)
    {
        _stream = stream;
    }

    public ulong Size => (ulong)_stream.Length;

    public Stream AsStream() => _stream;

    public Stream AsStreamForRead() => _stream;

    public Stream AsStreamForWrite() => _stream;

    public void Seek(ulong position) => _stream.Position = (long)position;

    public IInputStream GetInputStreamAt(ulong position) => new View(_stream, position);

    public IOutputStream GetOutputStreamAt(ulong position) => new View(_stream, position);

    public async Task<bool> FlushAsync()
    {
        await _stream.FlushAsync();
        return true;
    }

    public void Dispose() => _stream.Dispose();

    private sealed class View(Stream stream, ulong position) : IInputStream, IOutputStream
    {
        public Stream AsStreamForRead() => Seek();

        public Stream AsStreamForWrite() => Seek();

        public async Task<bool> FlushAsync()
        {
            await stream.FlushAsync();
            return true;
        }

        public void Dispose()
        {
        }

        private Stream Seek()
        {
            stream.Position = (long)position;
            return stream;
        }
    }
}
