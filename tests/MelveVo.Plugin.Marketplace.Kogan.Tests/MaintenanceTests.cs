/*
 * Checks the manager's housekeeping. Log records older than the retention period are deleted,
 * personal data on old imported orders is blanked while recent orders keep theirs, and clearing
 * the cache removes only keys under the plug-in's prefix.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class MaintenanceTests
{
    [Fact]
    public async Task DeleteOldLogRecords_KeepsTheRetentionDays()
    {
        await using var host = await TestHost.StartAsync();
        var settings = await host.Get<KoganManager>().LoadSettingsAsync();
        settings.LogRetentionDays = 10;
        await host.Get<ISettingService>().SaveSettingAsync(settings);
        // One record 11 days old and one 9 days old, against a retention of 10 days. Only the
        // 9-day record may remain.
        foreach (var days in new[] { 11, 9 })
            await host.Repo<KoganLog>().InsertAsync(new KoganLog { Message = $"{days}", CreatedOnUtc = DateTime.UtcNow.AddDays(-days) });

        await host.Get<KoganManager>().DeleteOldLogRecordsAsync();

        Assert.Equal("9", Assert.Single(host.Repo<KoganLog>().Table).Message);
    }

    [Fact]
    public async Task DeletePersonalData_RemovesAddressesOfOldOrders()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        await OrderFlow.AddSampleProductsAsync(host);
        await OrderFlow.ImportAsync(host, account);
        // KO-1003 is made one day old so it counts as recent. KO-1001 keeps the placed date it was
        // imported with.
        OrderFlow.Record(host, "KO-1003").OrderPlacedUtc = DateTime.UtcNow.AddDays(-1);

        await host.Get<KoganManager>().DeletePersonalDataAsync();

        var old = await OrderFlow.OrderAsync(host, "KO-1001");
        foreach (var id in new[] { old.BillingAddressId, old.ShippingAddressId.Value })
        {
            var address = await host.Repo<Address>().GetByIdAsync(id);
            // On both the billing and the shipping address, the names and street become [removed]
            // and the phone and email become null. The Kogan record gets PiiDeletedOnUtc.
            Assert.Equal(("[removed]", "[removed]", "[removed]", null, null), (address.FirstName, address.LastName, address.Address1, address.PhoneNumber, address.Email));
        }
        Assert.NotNull(OrderFlow.Record(host, "KO-1001").PiiDeletedOnUtc);
        var recent = await OrderFlow.OrderAsync(host, "KO-1003");
        Assert.Equal("Jo", (await host.Repo<Address>().GetByIdAsync(recent.ShippingAddressId)).FirstName);
        Assert.Null(OrderFlow.Record(host, "KO-1003").PiiDeletedOnUtc);
    }

    [Fact]
    public async Task ClearCache_RemovesOnlyThePluginKeys()
    {
        await using var host = await TestHost.StartAsync();
        // The cast relies on the host registering MemoryStaticCacheManager, whose Keys the test
        // inspects.
        var cache = (MemoryStaticCacheManager)host.Get<IStaticCacheManager>();
        // Loading categories puts at least one entry under the plug-in's cache key prefix.
        await host.Get<KoganManager>().GetCategoriesAsync(await host.CreateAccountAsync());
        await cache.SetAsync(new CacheKey("Nop.other.key"), "kept");
        Assert.Contains(cache.Keys, key => key.StartsWith(KoganDefaults.CacheKeyPrefix));

        await host.Get<KoganManager>().ClearCacheAsync();

        // Only the key from outside the plug-in is left.
        Assert.Equal("Nop.other.key", Assert.Single(cache.Keys));
    }
}
