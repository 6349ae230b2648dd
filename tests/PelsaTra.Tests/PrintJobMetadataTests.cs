using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class PrintJobMetadataTests
{
    [Fact]
    public async Task SavedMetadataLoadsBackAndAMissingFileIsNull()
    {
        string path = Path.Combine(TestEnvironment.PackageData, "metadata-" + Guid.NewGuid().ToString("N") + ".json");
        Assert.Null(await PrintJobMetadata.LoadAsync(path));

        PrintJobMetadata saved = new()
        {
            JobTitle = "Report",
            Status = "captured",
            CapturedAtUtc = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero),
            PageCount = 3,
            PdfLogicalPageCropPageIndexes = [0, 2]
        };
        await saved.SaveAsync(path);

        PrintJobMetadata loaded = (await PrintJobMetadata.LoadAsync(path))!;
        Assert.Equal(saved.JobId, loaded.JobId);
        Assert.Equal("Report", loaded.JobTitle);
        Assert.Equal("captured", loaded.Status);
        Assert.Equal(saved.CapturedAtUtc, loaded.CapturedAtUtc);
        Assert.Equal(3, loaded.PageCount);
        Assert.Equal(new[] { 0, 2 }, loaded.PdfLogicalPageCropPageIndexes);
        Assert.Null(loaded.PdfPath);
    }
}
