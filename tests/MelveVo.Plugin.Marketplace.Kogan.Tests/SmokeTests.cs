using MelveVo.Plugin.Marketplace.Kogan.Services;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class SmokeTests
{
    [Fact]
    public async Task TestConnection_ReachesTheStandIn()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var (error, warning) = await host.Get<KoganManager>().TestConnectionAsync(account);
        Assert.Null(error);
        Assert.Contains("Categories loaded: 3", account.ConnectionInfo);
    }
}
