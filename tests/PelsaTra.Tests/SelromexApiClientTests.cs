using PelsaTra.VirtualPrinter;
using Xunit;

namespace PelsaTra.Tests;

public class SelromexApiClientTests
{
    [Fact]
    public async Task AppleExchangeSavesTokensThatLoadBack()
    {
        string sub = await TestEnvironment.SignInNewAccountAsync();

        AccessTokenLoadResult loaded = AccessTokenStore.Load();
        Assert.Equal(AccessTokenLoadStatus.Available, loaded.Status);
        Assert.Equal(sub, TestEnvironment.SubjectOf(loaded.Token!.Token));
        Assert.True(loaded.Token.HasRefreshToken);
    }
}
