/*
 * Exercises the listing lifecycle against the Kogan backend held by the test host. It covers
 * queueing and uploading products, refreshing them to Active, polling tasks, delisting, category
 * overrides, and linking rows to offers already on Kogan. It also checks that the licence check
 * refuses every manager entry point. Listed repeats the queue-then-process steps and reads a
 * product back from the backend by SKU, so tests can check what Kogan holds as well as the row.
 * The extern alias keeps the backend's Api types (StubApi) apart from the plug-in's own Api
 * namespace of the same name.
 */
extern alias KoganApiStub;
using KoganApiStub::KoganApi;
using StubApi = KoganApiStub::MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Logger;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Hosting;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

/// <summary>Steps the listing tests share: queue and upload as the run does, read the stand-in's copy</summary>
internal static class Listed
{
    /// <summary>
    /// Message every refused entry point is expected to return.
    /// </summary>
    public const string Refused = "The licence could not be confirmed.";

    /// <summary>Queues the products and uploads them as the run does: they are created on Kogan</summary>
    public static async Task<List<KoganListing>> UploadAsync(TestHost host, KoganAccount account, params Product[] products)
    {
        var manager = host.Manager();
        await manager.EnqueueProductsAsync(account.Id, products.Select(product => product.Id).ToList());
        // Reads back the rows due now, at most 100, so the helper handles at most 100 products per
        // call.
        var listings = (await host.Get<KoganListingService>().GetListingsToUploadAsync(account.Id, DateTime.UtcNow, 100)).ToList();
        // Processing updates these same row instances, which lets callers assert on the returned
        // list.
        await manager.ProcessListingsAsync(account, listings, new KoganRunResult());
        return listings;
    }


    /// <summary>
    /// Asks the backend for this one SKU. Returns null when Kogan holds no product with it.
    /// </summary>
    public static StubApi.ProductReadDetail OnKogan(TestHost host, string sku) =>
        host.Kogan.Backend.ReadProducts(host.Seller(), "http://kogan.test", 200, true, [sku], 0).Results.SingleOrDefault();
}

public class ListingTests
{
    [Fact]
    public async Task UploadListings_QueuedProductIsCreatedOnKoganThenActiveAfterRefresh()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var listing = (await Listed.UploadAsync(host, account, await host.AddProductAsync("U-1", 20m, 10))).Single();

        // After upload the row is Submitted, marked as existing, and remembers the price and stock
        // it sent. Kogan holds the title, the price as a two-decimal string under the account's
        // currency code, the stock and the category.
        Assert.Equal((KoganListingStatus.Submitted, true, 20m, 10), (listing.Status, listing.Exists, listing.LastPrice, listing.LastStock));
        var onKogan = Listed.OnKogan(host, "U-1");
        Assert.Equal(("Product U-1", "20.00", 10, "K101"),
            (onKogan.ProductTitle, onKogan.OfferData[account.CurrencyCode].Price, onKogan.Stock, onKogan.Category));

        // The refresh promotes the row to Active and stores its product URL, which ends in the SKU
        // in lower case.
        await host.Manager().RefreshListingRowsAsync(account, [listing], new KoganRunResult());

        Assert.Equal(KoganListingStatus.Active, listing.Status);
        Assert.EndsWith("/shop/STORE_1_VALUE_1/u-1", listing.ProductUrl);
    }

    [Fact]
    public async Task UploadListings_ProductWithoutDescriptionIsSkippedWithTheReason()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        // A null full description and a short description holding only an empty paragraph both
        // count as no description.
        var product = await host.AddProductAsync("U-1", configure: p => (p.FullDescription, p.ShortDescription) = (null, "<p> </p>"));

        await host.Manager().EnqueueProductsAsync(account.Id, [product.Id]);
        var listing = host.Repo<KoganListing>().Table.Single();

        await host.Manager().ProcessListingsAsync(account, [listing], new KoganRunResult());

        // The row is Skipped with the reason, and nothing is created on Kogan.
        Assert.Equal(KoganListingStatus.Skipped, listing.Status);
        Assert.Equal("The product doesn't have a description (Kogan listing requires one)", listing.LastError);
        Assert.Null(Listed.OnKogan(host, "U-1"));
    }

    [Fact]
    public async Task EnqueueProducts_ReportsTheIneligibleOnes()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var ok = await host.AddProductAsync("Q-1");
        var hidden = await host.AddProductAsync("Q-2", configure: p => p.Published = false);
        var grouped = await host.AddProductAsync("Q-3", configure: p => p.ProductType = ProductType.GroupedProduct);
        var download = await host.AddProductAsync("Q-4", configure: p => p.IsDownload = true);

        var (queued, errors) = await host.Manager().EnqueueProductsAsync(account.Id, [ok.Id, hidden.Id, grouped.Id, download.Id]);

        // Unpublished, grouped and downloadable products are refused, each with its own message,
        // and only the eligible product gets a row.
        Assert.Equal(1, queued);
        Assert.Equal([
            $"Product Q-2 (ID {hidden.Id}): The product is not published.",
            $"Product Q-3 (ID {grouped.Id}): Only simple products can be listed on Kogan.",
            $"Product Q-4 (ID {download.Id}): Downloadable products cannot be listed on Kogan."], errors);
        Assert.Equal(["Q-1"], host.Repo<KoganListing>().Table.Select(listing => listing.Sku));
    }

    [Fact]
    public async Task UploadListingsNow_ResetsTheRowsToPendingThenIsRefused()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var failed = new KoganListing { AccountId = account.Id, ProductId = 1, Sku = "N-1", Status = KoganListingStatus.Abandoned, Attempts = 9 };
        // A row whose SKU has the form KoganSkipped:<product id> stays Skipped and is counted in
        // result.Skipped.
        var marker = new KoganListing { AccountId = account.Id, ProductId = 2, Sku = "KoganSkipped:2", Status = KoganListingStatus.Skipped };
        await host.Repo<KoganListing>().InsertAsync(failed);
        await host.Repo<KoganListing>().InsertAsync(marker);

        var result = await host.Manager().UploadListingsNowAsync([failed.Id, marker.Id]);

        // The abandoned row is reset to Pending with zero attempts before the licence refuses the
        // upload, so the reset is kept despite the refusal.
        Assert.Equal([Listed.Refused], result.Errors);
        Assert.Equal(1, result.Skipped);
        Assert.Equal((KoganListingStatus.Pending, 0), (failed.Status, failed.Attempts));
        Assert.Equal(KoganListingStatus.Skipped, marker.Status);
    }

    /// <summary>
    /// Each manager entry point, and the order-import scheduled task run through
    /// ScheduleTaskRunner, must return the refusal message and nothing else.
    /// </summary>
    [Theory]
    [InlineData("UploadListings")]
    [InlineData("RefreshListingsNow")]
    [InlineData("RemoveListings")]
    [InlineData("SyncPriceStock")]
    [InlineData("SyncPriceStockNow")]
    [InlineData("LinkExistingProducts")]
    [InlineData("ImportOrders")]
    [InlineData("SendShipments")]
    [InlineData("SendShipmentsNow")]
    [InlineData("ImportOrdersTask")]
    public async Task Entry_IsRefusedByTheLicence(string entry)
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var manager = host.Manager();

        // Entry points that take row ids get [1]. The link call and the task run each return one
        // string, which is wrapped in a list for the common comparison. Every other name, here
        // ImportOrdersTask, falls to the task arm.
        var errors = entry switch
        {
            "UploadListings" => (await manager.UploadListingsAsync(waitForRun: true)).Errors,
            "RefreshListingsNow" => (await manager.RefreshListingsNowAsync([1])).Errors,
            "RemoveListings" => (await manager.RemoveListingsAsync([1])).Errors,
            "SyncPriceStock" => (await manager.SyncPriceStockAsync(waitForRun: true)).Errors,
            "SyncPriceStockNow" => (await manager.SyncPriceStockNowAsync([1])).Errors,
            "LinkExistingProducts" => [(await manager.LinkExistingProductsAsync(account.Id)).Error],
            "ImportOrders" => (await manager.ImportOrdersAsync(waitForRun: true)).Errors,
            "SendShipments" => (await manager.SendShipmentsAsync(waitForRun: true)).Errors,
            "SendShipmentsNow" => (await manager.SendShipmentsNowAsync([1])).Errors,
            _ => [await host.Get<ScheduleTaskRunner>().RunAsync(await host.Get<IScheduleTaskService>().GetTaskByTypeAsync(KoganDefaults.ImportOrdersTask.Type))],
        };

        Assert.Equal([Listed.Refused], errors);
    }

    [Fact]
    public async Task RefreshListings_PollsTasksAndMarksGoneProductsRemoved()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var listing = (await Listed.UploadAsync(host, account, await host.AddProductAsync("R-1"))).Single();
        // The uploaded row is put back into Processing with a new backend update task for R-1. R-2
        // is Processing but has no task id.
        listing.Status = KoganListingStatus.Processing;
        listing.TaskId = host.Kogan.Backend.Update(host.Seller(), [new StubApi.ProductCreate { ProductSku = "R-1", Stock = 3 }]);
        var untracked = new KoganListing { AccountId = account.Id, Sku = "R-2", Status = KoganListingStatus.Processing, Exists = true };
        var gone = new KoganListing { AccountId = account.Id, Sku = "R-3", Status = KoganListingStatus.Active, Exists = true };
        await host.Repo<KoganListing>().InsertAsync(untracked);
        await host.Repo<KoganListing>().InsertAsync(gone);

        // Polling completes R-1's task, so R-1 becomes Submitted. R-2 has no task to poll and goes
        // back to Pending.
        await host.Manager().PollProcessingListingsAsync(account, [listing, untracked]);
        // R-3 was never created on Kogan, so the refresh marks it Removed and no longer existing.
        await host.Manager().RefreshListingRowsAsync(account, [gone], new KoganRunResult());

        Assert.Equal(KoganListingStatus.Submitted, listing.Status);
        Assert.Equal(KoganListingStatus.Pending, untracked.Status);
        Assert.Equal((KoganListingStatus.Removed, false), (gone.Status, gone.Exists));
    }

    [Fact]
    public async Task RemoveListings_DelistsTheOfferOnKogan()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var listing = (await Listed.UploadAsync(host, account, await host.AddProductAsync("D-1"))).Single();
        var listedStatus = listing.Status;
        var result = new KoganRunResult();

        //Kogan still processing the delist task when the wait ends: the listing stays as it was for a later run
        var unfinished = new UnfinishedTaskClient(host.Get<FNSLogger>(), host.Get<IHttpClientFactory>().CreateClient(), host.Get<ISettingService>());
        // ActivatorUtilities fills the manager's other constructor arguments from the host's
        // services and uses the given client. The row is counted as skipped, not succeeded, and
        // keeps its status.
        await ActivatorUtilities.CreateInstance<TestKoganManager>(host.Services, unfinished).RemoveListingRowsAsync(account, [listing], result);
        Assert.Equal((0, 1, listedStatus), (result.Succeeded, result.Skipped, listing.Status));

        // The normal manager then delists the row. The same result object is reused, so Succeeded
        // goes from 0 to 1.
        await host.Manager().RemoveListingRowsAsync(account, [listing], result);

        Assert.Equal((1, KoganListingStatus.Removed, null), (result.Succeeded, listing.Status, listing.LastPrice));
        var onKogan = Listed.OnKogan(host, "D-1");
        // On Kogan the product remains, but with stock 0 and no offer in the account's currency.
        // The row's LastPrice is cleared.
        Assert.Equal(0, onKogan.Stock);
        Assert.False(onKogan.OfferData.ContainsKey(account.CurrencyCode));
    }

    /// <summary>Kogan's answer for a task still processing when the wait ends</summary>
    private sealed class UnfinishedTaskClient(FNSLogger logger, HttpClient httpClient, ISettingService settingService)
        : KoganHttpClient(logger, httpClient, settingService)
    {
        /// <summary>
        /// Answers at once with the pending status and a success code, without contacting Kogan, so
        /// the caller sees a task that has not finished.
        /// </summary>
        public override Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> WaitForTaskAsync(KoganAccount account, string taskId, TimeSpan? maxWait = null) =>
            Task.FromResult(new KoganResponse<KoganEnvelope<ProductEditResponse>> { IsSuccess = true, StatusCode = 200, Data = new() { Status = KoganDefaults.StatusPending } });
    }

    [Fact]
    public async Task SetCategory_OverridesTheCategoryAndBlankClearsIt()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var product = await host.AddProductAsync("C-1");
        var listing = (await Listed.UploadAsync(host, account, product)).Single();

        // One row is changed. The padded " 0102 " is stored as K102, and DataHash is cleared so
        // the next processing sends the new category to Kogan.
        Assert.Equal(1, await host.Manager().SetCategoryAsync(account.Id, product.Id, " 0102 "));
        Assert.Equal(("K102", true, null), (listing.Category, listing.CategoryOverride, listing.DataHash));
        await host.Manager().ProcessListingsAsync(account, [listing], new KoganRunResult());
        Assert.Equal("K102", Listed.OnKogan(host, "C-1").Category);

        // A blank value clears both the category and the override flag.
        await host.Manager().SetCategoryAsync(account.Id, product.Id, " ");
        Assert.Equal((null, false), (listing.Category, listing.CategoryOverride));
    }

    [Fact]
    public async Task LinkListingRow_AdoptsTheKoganOfferButKeepsAnOverriddenCategory()
    {
        // LinkListingRow is static and needs no host. The account's currency code alone selects
        // which offer price is read.
        var account = new KoganAccount { CurrencyCode = "STORE_1_VALUE_2" };
        var detail = new ProductReadDetail
        {
            ProductSku = "L-1", Category = "K102", Stock = 7, Enabled = true, ProductGtin = "0012-3456-7890",
            OfferData = new() { ["STORE_1_VALUE_2"] = new OfferDataField { Price = "12.50" } },
            StoreUrls = [new StoreUrlField { StoreCode = "STORE_1_VALUE_1", Url = "http://kogan.test/l-1" }]
        };
        var overridden = new KoganListing { Category = "K103", CategoryOverride = true, DataHash = "old", Attempts = 2 };
        var plain = new KoganListing();

        // Linking marks the row existing and Active, takes price and stock from Kogan, clears
        // DataHash and resets Attempts. It keeps an overridden category and otherwise takes
        // Kogan's.
        TestKoganManager.LinkListingRow(account, overridden, detail);
        TestKoganManager.LinkListingRow(account, plain, detail);

        Assert.Equal((true, KoganListingStatus.Active, 12.50m, 7, null, 0), (overridden.Exists, overridden.Status,
            overridden.LastPrice, overridden.LastStock, overridden.DataHash, overridden.Attempts));
        // The GTIN is stored without its dashes.
        Assert.Equal(("K103", "K102", "001234567890"), (overridden.Category, plain.Category, plain.Gtin));
    }
}
