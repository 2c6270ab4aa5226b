/*
 * Checks how the Kogan sync turns shop prices and stock into listing values. It covers a run that
 * sends only what changed since the last upload, the price rule with the account's markup,
 * currency rate and RRP, and the stock rule driven by the inventory method, reserve and cap. Each
 * test starts its own TestHost, whose seeded currencies and local Kogan server back the checks.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Nop.Core.Domain.Catalog;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class PriceStockTests
{
    [Fact]
    public async Task SyncPriceStock_SendsTheChangedPriceAndStockOnly()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        // All three products start at price 20 and stock 10. After the upload only P-1's price and
        // P-2's stock change, so P-3 has nothing to send.
        var (priced, stocked, same) = (await host.AddProductAsync("P-1", 20m, 10), await host.AddProductAsync("P-2", 20m, 10), await host.AddProductAsync("P-3", 20m, 10));
        var listings = await Listed.UploadAsync(host, account, priced, stocked, same);
        priced.Price = 25m;
        stocked.StockQuantity = 4;
        await host.Repo<Product>().UpdateAsync(priced);
        await host.Repo<Product>().UpdateAsync(stocked);
        var result = new KoganRunResult();

        await host.Manager().SyncPriceStockAsync(account, result);

        // Processed counts only the two changed listings; the unchanged one is skipped and not
        // counted.
        Assert.Equal((2, 2, 0), (result.Processed, result.Succeeded, result.Failed));
        // Kogan holds the price as a two-decimal string per currency, and P-1's stock there stays
        // 10 because only its price changed.
        Assert.Equal(("25.00", 10), (Listed.OnKogan(host, "P-1").OfferData[account.CurrencyCode].Price, Listed.OnKogan(host, "P-1").Stock));
        Assert.Equal(("20.00", 4), (Listed.OnKogan(host, "P-2").OfferData[account.CurrencyCode].Price, Listed.OnKogan(host, "P-2").Stock));
        // LastPrice and LastStock on each listing, in upload order, now hold the values last sent,
        // so the next run compares against 25/10, 20/4 and 20/10.
        Assert.Equal([(25m, 10), (20m, 4), (20m, 10)], listings.Select(listing => (listing.LastPrice.Value, listing.LastStock.Value)));
        Assert.Contains(host.Repo<KoganLog>().Table, log => log.Message == "Price/stock run complete: 1 prices and 1 stock levels updated.");
    }

    [Fact]
    public async Task Price_HasTheMarkupInTheAccountCurrencyAndRrpOnlyAboveIt()
    {
        await using var host = await TestHost.StartAsync();
        var builder = host.Get<KoganListingBuilder>();
        var account = new KoganAccount { CurrencyCode = "STORE_2_VALUE_2", PriceMarkupPercent = 10m };
        var product = new Product { Price = 20m, OldPrice = 30m };

        // The expected 11 matches a rate of 0.5, as TestHost seeds for its second currency: 20 ×
        // 0.5 = 10, plus the 10% markup gives 11. With the combination's overridden price of 40 it
        // is 40 × 0.5 × 1.1 = 22.
        Assert.Equal((11m, null), await builder.GetPriceAsync(account, product, null));
        Assert.Equal((22m, null), await builder.GetPriceAsync(account, product, new ProductAttributeCombination { OverriddenPrice = 40m }));
        // The old price 30 becomes 30 × 0.5 × 1.1 = 16.5, which is above the price of 11, so it is
        // sent as RRP. An old price of 20 gives 11, which is not above it, so no RRP is sent.
        Assert.Equal(16.5m, await builder.GetRrpAsync(account, product, 11m));
        Assert.Null(await builder.GetRrpAsync(account, new Product { Price = 20m, OldPrice = 20m }, 11m));
        // Failures come back as a null price with a reason rather than as an exception.
        Assert.Equal((null, "The price is zero"), await builder.GetPriceAsync(account, new Product(), null));
        account.CurrencyCode = "ZZZ";
        Assert.Equal((null, "Currency 'ZZZ' was not found in nopCommerce"), await builder.GetPriceAsync(account, product, null));
    }

    [Fact]
    public async Task Stock_FollowsTheInventoryMethodLessTheReserveUpToTheMaximum()
    {
        await using var host = await TestHost.StartAsync();
        var builder = host.Get<KoganListingBuilder>();
        var account = new KoganAccount { StockReserve = 2, MaxStock = 5, DefaultStock = 50 };
        Product product(ManageInventoryMethod method, int stock = 10, bool published = true) =>
            new() { ManageInventoryMethod = method, StockQuantity = stock, Published = published };
        var combination = new ProductAttributeCombination { StockQuantity = 6 };

        // Stock 10 less the reserve of 2 is 8, capped at MaxStock 5. Stock 1 less 2 floors at 0.
        // An unpublished product, or a by-attributes product without a combination, also gives 0.
        Assert.Equal(5, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStock), null, false));
        Assert.Equal(0, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStock, 1), null, false));
        Assert.Equal(0, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStock, published: false), null, false));
        Assert.Equal(0, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStockByAttributes), null, true));
        account.MaxStock = 0;
        // MaxStock 0 removes the cap, so 10 − 2 = 8. The combination's own stock gives 6 − 2 = 4,
        // and with inventory not managed, DefaultStock 50 less 2 gives 48.
        Assert.Equal(8, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStock), null, false));
        Assert.Equal(4, await builder.GetStockAsync(account, product(ManageInventoryMethod.ManageStockByAttributes), combination, true));
        Assert.Equal(48, await builder.GetStockAsync(account, product(ManageInventoryMethod.DontManageStock), null, false));
    }
}
