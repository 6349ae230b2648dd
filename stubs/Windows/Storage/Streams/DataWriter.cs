// Stand-in for Windows.Storage.Streams.DataWriter (Windows Runtime): buffers bytes and writes them
// to an output stream on StoreAsync.
namespace Windows.Storage.Streams;

public sealed class DataWriter(IOutputStream outputStream) : IDisposable
{
    private readonly MemoryStream _buffer = new();
    private IOutputStream? _stream = outputStream;

    public void WriteBytes(byte[] value) => _buffer.Write(value, 0, value.Length);

    /// <summary>Writes the buffered bytes to the stream and returns their count.</summary>
    public async Task<uint> StoreAsync()
    {
        uint count = (uint)_buffer.Length;
        await _stream!.AsStreamForWrite().WriteAsync(_buffer.GetBuffer(), 0, (int)_buffer.Length);
        _buffer.SetLength(0);
        return count;
    }

    public IOutputStream? DetachStream()
    {
        IOutputStream? stream = _stream;
        _stream = null;
        return stream;
    }

    /// <summary>Closes the stream too, unless it was detached.</summary>
    public void Dispose() => _stream?.Dispose();
}
