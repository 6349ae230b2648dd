// Stand-in for Windows.Storage.Streams.RandomAccessStream (Windows Runtime): copies between streams.
namespace Windows.Storage.Streams;

public static class RandomAccessStream
{
    /// <summary>Copies the rest of source into destination, then closes both; returns the bytes copied.</summary>
    public static async Task<ulong> CopyAndCloseAsync(IInputStream source, IOutputStream destination)
    {
        Stream output = destination.AsStreamForWrite();
        long start = output.Position;
        await source.AsStreamForRead().CopyToAsync(output);
        await destination.FlushAsync();
        ulong copied = (ulong)(output.Position - start);
        source.Dispose();
        destination.Dispose();
        return copied;
    }
}
