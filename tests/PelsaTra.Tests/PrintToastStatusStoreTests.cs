/*
 * Checks that a truncated JSON status file in the publisher cache folder makes TryRead return null
 * instead of throwing.
 */
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class PrintToastStatusStoreTests
{
    [Fact]
    public void DamagedStatusFileReadsAsNull()
    {
        File.WriteAllText(Path.Combine(PublisherCache.Get().Path, "print-toast-status.json"), "{\"stage\":");

        Assert.Null(PrintToastStatusStore.TryRead());
    }
}
