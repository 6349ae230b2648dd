// Stand-in for Windows.Storage.Streams.InMemoryRandomAccessStream (Windows Runtime): a random-access
// stream held in memory.
namespace Windows.Storage.Streams;

public sealed class InMemoryRandomAccessStream() : StreamRandomAccessStream(new MemoryStream());
