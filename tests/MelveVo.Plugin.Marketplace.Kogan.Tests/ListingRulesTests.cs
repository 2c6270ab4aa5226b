/*
 * Tests the listing rules of KoganListingBuilder and of the manager reached through the test host.
 * These cover how a SKU is built from the account's product key and prefix, which products
 * enqueueing refuses, and how a Kogan SKU is matched back to a product or attribute combination.
 * They also cover the retry schedule for failed listings, the text clean-up for titles and
 * descriptions, and how the errors and warnings of a finished Kogan task are written onto listing
 * rows.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class ListingRulesTests
{
    [Fact]
    public async Task Sku_IsThePrefixedProductKeyOrTheCombinationsOwn()
    {
        await using var host = await TestHost.StartAsync();
        var builder = host.Get<KoganListingBuilder>();
        var product = new Product { Id = 7, Sku = " S1 ", Gtin = "G1", ManufacturerPartNumber = "M1" };
        var withSku = new ProductAttributeCombination { Id = 3, Sku = "CS", Gtin = "CG" };
        var without = new ProductAttributeCombination { Id = 4 };
        // Local helper that builds the SKU for one product key. The prefix " P-" has a leading
        // space and the product SKU " S1 " is padded; the expectations show both are trimmed.
        string sku(ProductKey key, Product p, ProductAttributeCombination c = null) =>
            builder.GetSku(new KoganAccount { ProductKey = key, SkuPrefix = " P-" }, p, c);

        // Without a combination, the SKU is the prefix plus the field the key selects. Sku gives
        // P-S1, Id gives P-7, Gtin gives P-G1 and ManufacturerPartNumber gives P-M1.
        Assert.Equal(["P-S1", "P-7", "P-G1", "P-M1"],
            new[] { ProductKey.Sku, ProductKey.Id, ProductKey.Gtin, ProductKey.ManufacturerPartNumber }.Select(key => sku(key, product)));
        // A combination's own Sku or Gtin wins when it is set. For the Id key, the product and
        // combination ids are joined (P-7-3). A combination without a SKU appends its id to the
        // product's key (P-S1-4).
        Assert.Equal(["P-CS", "P-CG", "P-7-3", "P-S1-4"],
            new[] { sku(ProductKey.Sku, product, withSku), sku(ProductKey.Gtin, product, withSku), sku(ProductKey.Id, product, withSku), sku(ProductKey.Sku, product, without) });
        // A product with no value for the key gives an empty string, without the prefix, whether
        // or not a combination is passed.
        Assert.Equal(["", ""], new[] { sku(ProductKey.Sku, new Product()), sku(ProductKey.Sku, new Product(), without) });
        // The group SKU uses only the product's own key, here its Gtin.
        Assert.Equal("P-G1", builder.GetGroupSku(new KoganAccount { ProductKey = ProductKey.Gtin, SkuPrefix = "P-" }, product));
    }

    [Fact]
    public async Task EnqueueProduct_ReportsAMissingTooLongOrTakenSku()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var blank = await host.AddProductAsync(" ");
        // 46 characters is one more than the 45 the error message allows.
        var tooLong = await host.AddProductAsync(new string('X', 46));
        var first = await host.AddProductAsync("DUP");
        var second = await host.AddProductAsync("DUP");

        var (queued, errors) = await host.Manager().EnqueueProductsAsync(account.Id, [blank.Id, tooLong.Id, first.Id, second.Id]);

        // Only the first DUP product is queued. The blank, over-long and duplicate products each
        // give one error, in input order.
        Assert.Equal(1, queued);
        // The blank product's SKU " " is printed as it stands, which leaves three spaces after
        // Product. The duplicate error names the product that already holds the SKU.
        Assert.Equal([
            $"Product   (ID {blank.Id}): No SKU is available for 'Sku'.",
            $"Product {tooLong.Sku} (ID {tooLong.Id}): SKU '{tooLong.Sku}' is too long; Kogan allows at most 45 characters.",
            $"Product DUP (ID {second.Id}): SKU 'DUP' is already used by product {first.Id}"], errors);
    }

    [Fact]
    public async Task GetProduct_FindsTheProductOrItsCombinationByKey()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.SkuPrefix = "P-");
        var simple = await host.AddProductAsync("A1");
        var varied = await host.AddProductAsync("B1");
        var red = new ProductAttributeCombination { ProductId = varied.Id, Sku = "B1-RED" };
        var blue = new ProductAttributeCombination { ProductId = varied.Id };
        await host.Repo<ProductAttributeCombination>().InsertAsync(red);
        await host.Repo<ProductAttributeCombination>().InsertAsync(blue);
        var manager = host.Manager();

        // The lookup trims the input and ignores case, so " p-A1 " finds A1 once the prefix is
        // removed. A combination is matched either by its own SKU (B1-RED) or by the product key
        // plus the combination id (B1-{id}).
        Assert.Equal((simple, null), await manager.GetProductAsync(account, " p-A1 "));
        Assert.Equal((varied, red), await manager.GetProductAsync(account, "P-B1-RED"));
        Assert.Equal((varied, blue), await manager.GetProductAsync(account, $"P-B1-{blue.Id}"));
        // No match is expected for P-B1, the bare key of a product that has combinations, nor for
        // A1 given without the prefix.
        Assert.Equal(default, await manager.GetProductAsync(account, "P-B1"));
        Assert.Equal(default, await manager.GetProductAsync(account, "A1"));
        // Switching ProductKey to Id makes the same lookup match on the numeric product id
        // instead.
        account.ProductKey = ProductKey.Id;
        Assert.Equal((simple, null), await manager.GetProductAsync(account, $"P-{simple.Id}"));
    }

    [Fact]
    public async Task FailListing_RetriesAfterTheDelaysThenAbandons()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var manager = host.Manager();
        var settings = await manager.LoadSettingsAsync();
        // With MaxAttempts set to 3, the first two failures schedule retries after the first two
        // RetryDelays, and the third failure abandons the listing.
        settings.MaxAttempts = 3;
        await host.Get<ISettingService>().SaveSettingAsync(settings);
        var listing = new KoganListing { AccountId = account.Id, Sku = "F-1", TaskId = "t" };
        await host.Repo<KoganListing>().InsertAsync(listing);

        foreach (var delay in KoganDefaults.RetryDelays.Take(2))
        {
            await manager.FailListingAsync(account, listing, "Boom");
            // Each failure keeps the listing in Error with the message and clears TaskId.
            Assert.Equal((KoganListingStatus.Error, "Boom", null), (listing.Status, listing.LastError, listing.TaskId));
            // NextAttemptOnUtc must lie at most the delay ahead of now and less than a minute
            // short of it, which allows for the time between the call and this check.
            Assert.InRange(listing.NextAttemptOnUtc.Value - DateTime.UtcNow, delay - TimeSpan.FromMinutes(1), delay);
        }

        await manager.FailListingAsync(account, listing, "Boom");
        // On the third failure Attempts reaches 3, the status becomes Abandoned and no next
        // attempt is set.
        Assert.Equal((KoganListingStatus.Abandoned, 3, null), (listing.Status, listing.Attempts, listing.NextAttemptOnUtc));
    }

    [Fact]
    public void Text_IsCleanedForKogan()
    {
        // The expected title shows trimming, accents folded to ASCII, ß becoming ss, and
        // typographic dashes, quotes and the ellipsis turned into plain characters. It also shows
        // the non-breaking space becoming a space, the backslash becoming a slash and the emoji
        // dropped.
        Assert.Equal("Cafe - \"Grosse\" 50' ... a/b", KoganListingBuilder.SanitizeTitle(" Café – “Große” 50’ …\u00A0a\\b 😀 "));
        // Titles longer than 255 characters are cut to 255.
        Assert.Equal(255, KoganListingBuilder.SanitizeTitle(new string('a', 300)).Length);
        // Script and style elements are removed with their content, whatever the tag case. Links
        // are unwrapped but keep their inner markup.
        Assert.Equal("<p>Hi <b>there</b></p>", KoganListingBuilder.CleanDescription(
            "<script>x()</script><p>Hi <A href='http://x'><b>there</b></a></p><STYLE>p{}</style>"));
        // StripHtml drops tags, decodes &amp; and collapses the newline and spaces between words
        // into one space.
        Assert.Equal("Fish & chips", KoganListingBuilder.StripHtml("<p>Fish &amp;\n <i>chips</i></p>"));
    }

    [Fact]
    public async Task TaskResult_FailsTheListingWithAnErrorAndKeepsWarningsOfTheSubmittedOne()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var failed = new KoganListing { AccountId = account.Id, Sku = "T-1", Status = KoganListingStatus.Processing, DataHash = "h" };
        var warned = new KoganListing { AccountId = account.Id, Sku = "T-2", Status = KoganListingStatus.Processing };
        await host.Repo<KoganListing>().InsertAsync(failed);
        await host.Repo<KoganListing>().InsertAsync(warned);
        var body = new ProductEditResponse
        {
            Errors = [new ProductError { ProductSku = "t-1", Errors = new() { ["category"] = new JArray("Unknown.", "Again."), ["stock"] = "Missing." } }],
            Warnings = [new ProductError { ProductSku = "T-2", Warnings = new() { ["brand"] = new JArray("Brand was ignored.") } }]
        };
        var task = new KoganResponse<KoganEnvelope<ProductEditResponse>> { IsSuccess = true, StatusCode = 200, Data = new() { Status = "COMPLETE_WITH_ERRORS", Body = body } };
        var result = new KoganRunResult();

        await host.Manager().ApplyTaskResultAsync(account, [failed, warned], task, result);

        // The status COMPLETE_WITH_ERRORS still lets the row without errors count as succeeded.
        Assert.Equal((1, 1), (result.Failed, result.Succeeded));
        // Errors are written as "field: messages" with the messages joined by spaces and the
        // fields by "; ". DataHash is cleared.
        Assert.Equal((KoganListingStatus.Error, "category: Unknown. Again.; stock: Missing.", null), (failed.Status, failed.LastError, failed.DataHash));
        // The warned row becomes Submitted and marked as existing, with no LastError. Its warnings
        // go to LastIssues.
        Assert.Equal((KoganListingStatus.Submitted, true, null), (warned.Status, warned.Exists, warned.LastError));
        Assert.Contains("Brand was ignored.", warned.LastIssues);
    }
}
