/*
 * Checks the Kogan panel that the admin product page shows for each account: its listing rows, the
 * Kogan category the product would get, and why an unlisted product can't be listed. Each test
 * renders the view component through PanelAsync and reads the one account entry from its model.
 */
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class ProductPanelTests
{
    /// <summary>
    /// Builds the view component from the scope's services as MVC would, invokes it for the
    /// product-details widget zone and unwraps the view result. Assert.Single fails unless the
    /// panel has exactly one account entry, which each test ensures by creating a single account.
    /// </summary>
    private static async Task<ProductPanelAccountModel> PanelAsync(TestHost host, int productId)
    {
        var component = ActivatorUtilities.CreateInstance<KoganProductPanelViewComponent>(host.Services);
        var result = await component.InvokeAsync(AdminWidgetZones.ProductDetailsBlock, new ProductModel { Id = productId });
        return Assert.Single(((ProductPanelModel)((ViewViewComponentResult)result).ViewData.Model).Accounts);
    }

    [Fact]
    public async Task ProductPanel_ShowsListingRowsAndEffectiveCategory()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.DefaultCategoryName = "Electronics");
        var product = await host.AddProductAsync("SKU-RED");
        // The product now sits in Shirts (id 2, under Apparel id 1) and in Sale (id 3). Sale is
        // ordered first through DisplayOrder −1 but is never mapped.
        await host.Repo<Category>().InsertAsync(new Category { Id = 3, Name = "Sale", Published = true });
        await host.Repo<ProductCategory>().InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = 3, DisplayOrder = -1 });
        var service = host.Get<KoganListingService>();
        var unmapped = await PanelAsync(host, product.Id);
        // With no category mapped, the panel falls back to the account's default category K101 and
        // its configured name.
        Assert.Equal(("K101", "Electronics"), (unmapped.MappedCategory, unmapped.MappedCategoryName));
        await service.SaveCategoryMapAsync(account.Id, 1, "K102", "Headphones");
        // The second row carries the skipped-product marker prefix, and the panel lists only the
        // plain row.
        foreach (var sku in new[] { "SKU-RED", KoganDefaults.SkippedProductMarkerPrefix + "SKU-RED" })
            await host.Repo<KoganListing>().InsertAsync(new KoganListing
                { AccountId = account.Id, ProductId = product.Id, Sku = sku, Status = KoganListingStatus.Active });

        var panel = await PanelAsync(host, product.Id);

        var listing = Assert.Single(panel.Listings);
        Assert.Equal(("SKU-RED", "Active"), (listing.Sku, listing.Status));
        // Mapping the parent Apparel is enough to set the product's category, and the unmapped
        // Sale is passed over even though it sorts first.
        Assert.Equal(("K102", "Headphones", null), (panel.MappedCategory, panel.MappedCategoryName, panel.IneligibilityReason));
        // A mapping on Shirts itself then takes precedence over the parent's mapping.
        await service.SaveCategoryMapAsync(account.Id, 2, "K103", "Kitchen");
        Assert.Equal("K103", (await PanelAsync(host, product.Id)).MappedCategory);
    }

    [Theory]
    [InlineData("grouped", "Not a published physical product.")]
    [InlineData("limited", "Not assigned to a limited store.")]
    [InlineData("no sku", "No default variant.")]
    [InlineData("eligible", null)]
    public async Task ProductPanel_GivesIneligibilityReasonOfUnlistedProduct(string kind, string reason)
    {
        await using var host = await TestHost.StartAsync();
        await host.CreateAccountAsync();
        // An empty SKU gives the "no sku" case, and LimitedToStores without any store mapping
        // gives the "limited" case.
        var product = await host.AddProductAsync(kind == "no sku" ? "" : "SKU-1", configure: p =>
        {
            p.ProductType = kind == "grouped" ? ProductType.GroupedProduct : ProductType.SimpleProduct;
            p.LimitedToStores = kind == "limited";
        });

        var panel = await PanelAsync(host, product.Id);

        Assert.Empty(panel.Listings);
        Assert.Equal(reason, panel.IneligibilityReason);
    }
}
