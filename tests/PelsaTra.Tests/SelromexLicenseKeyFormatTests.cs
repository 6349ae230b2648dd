using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SelromexLicenseKeyFormatTests
{
    [Fact]
    public void Placeholder() => Assert.Equal("Ok", LocalizedText.Ok);
}
