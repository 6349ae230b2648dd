using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SelromexLicenseKeyFormatTests
{
    [Theory]
    [InlineData("", false, "")]
    [InlineData("abcd", false, "ABCD-")]                                  // typing on at a group boundary opens the next group
    [InlineData("ABCD-", true, "ABCD")]                                   // backspacing leaves no stray delimiter
    [InlineData("abcd-efgh-ijkl-mnop-qrst", false, "ABCD-EFGH-IJKL-MNOP")] // past sixteen characters is cut off
    public void FormatGroupsWhatWasTyped(string typed, bool isDeleting, string shown)
    {
        Assert.Equal(shown, SelromexLicenseKeyFormat.Format(typed, isDeleting));
    }

    [Theory]
    [InlineData("abcdefghijklmnop", "ABCD-EFGH-IJKL-MNOP", true)]
    [InlineData("abcd efgh ijkl", "ABCD-EFGH-IJKL", false)]
    public void ServerFormHasNoOpenGroup(string typed, string normalized, bool complete)
    {
        Assert.Equal(normalized, SelromexLicenseKeyFormat.NormalizeForServer(typed));
        Assert.Equal(complete, SelromexLicenseKeyFormat.IsComplete(typed));
    }
}
