/*
 * Checks file id encoding, where "/" becomes "_2F" and "_" becomes "_5F" while letters, digits and
 * dots stay, so "thumbnail/page_1.png" becomes "thumbnail_2Fpage_5F1.png".
 */
using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SelromexFileIdCodecTests
{
    [Theory]
    [InlineData("content/content.pdf", "content_2Fcontent.pdf")]
    [InlineData("thumbnail/page_1.png", "thumbnail_2Fpage_5F1.png")]
    public void EncodesSlashAndUnderscore(string relativePath, string fileId)
    {
        Assert.Equal(fileId, SelromexFileIdCodec.Encode(relativePath));
    }
}
