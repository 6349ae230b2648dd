// Stand-in for Windows.Storage.Streams.DataReader (Windows Runtime): loads bytes from an input stream
// into its buffer, then hands them out.
namespace Windows.Storage.Streams;

public sealed class DataReader(IInputStream inputStream) : IDisposable
{
    private readonly MemoryStream _buffer = new();
    private IInputStream? _stream = inputStream;

    /// <summary>Reads up to count bytes into the buffer and returns how many were read.</summary>
    public async Task<uint> LoadAsync(uint count)
    {
        Stream source = _stream!.AsStreamForRead();
        long position = _buffer.Position;
        _buffer.Seek(0, SeekOrigin.End);
        byte[] chunk = new byte[81920];
        uint loaded = 0;
        int read;
        while (loaded < count && (read = await source.ReadAsync(chunk, 0, (int)Math.Min(chunk.Length, count - loaded))) > 0)
        {
            _buffer.Write(chunk, 0, read);
            loaded += (uint)read;
        }

        _buffer.Position = position;
        return loaded;
    }

    /// <summary>Fills value from the loaded bytes.</summary>
    public void ReadBytes(byte[] value)
    {
        if (_buffer.Read(value, 0, value.Length) != value.Length)
        {
            throw new InvalidOperationException("Fewer bytes were loaded than requested.");
        }
    }

    public IInputStream? DetachStream()
    {
        IInputStream? stream = _stream;
        _stream = null;
        return stream;
    }

    /// <summary>Closes the stream too, unless it was detached.</summary>
    public void Dispose() => _stream?.Dispose();
}
