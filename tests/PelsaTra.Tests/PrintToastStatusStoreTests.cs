using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class PrintToastStatusStoreTests
{
    [Fact]
    public async Task WrittenStatusReadsBack()
    {
        PrintToastStatus status = new() { JobId = "job-1", Stage = "uploading", Message = "m", ProgressPercent = 40, CurrentPage = 2, TotalPages = 5 };
        Assert.True(await PrintToastStatusStore.TryWriteAsync(status));

        PrintToastStatus read = PrintToastStatusStore.TryRead()!;
        Assert.NotNull(status.UpdateId);
        Assert.Equal(status.UpdateId, read.UpdateId);
        Assert.Equal(status.UpdatedAtUtc, read.UpdatedAtUtc);
        Assert.Equal("job-1", read.JobId);
        Assert.Equal("uploading", read.Stage);
        Assert.Equal(40, read.ProgressPercent);
        Assert.Equal(2, read.CurrentPage);
        Assert.Equal(5, read.TotalPages);
    }

    [Fact]
    public void DamagedStatusFileReadsAsNull()
    {
        File.WriteAllText(Path.Combine(PublisherCache.Get().Path, "print-toast-status.json"), "{\"stage\":");

        Assert.Null(PrintToastStatusStore.TryRead());
    }
}
