/*
 * Tests of the category-map admin controller and the category cache kept by KoganManager. Each
 * test starts a TestHost with one account and reads the controller's JSON answers, either through
 * the list models or as raw JSON elements.
 */
using System.Text.Json;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Controllers;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Mvc;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class CategoryMapTests
{
    /// <summary>
    /// Serializes the JsonResult's value so the properties of its answer (success, message,
    /// categories) can be read by name.
    /// </summary>
    private static JsonElement Json(IActionResult result) => JsonSerializer.SerializeToElement(((JsonResult)result).Value);

    [Fact]
    public async Task MapList_ShowsBreadcrumbsMappingsAndInheritance()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.DefaultCategoryName = "Electronics");
        await host.Repo<KoganCategoryMap>().InsertAsync(new KoganCategoryMap
            { AccountId = account.Id, CategoryId = 1, KoganCategory = "K102", KoganCategoryName = "Headphones" });

        // The same list is fetched twice: once with every category, and once with MappedOnly,
        // which must return just category 1.
        var all = await host.Controller<KoganCategoryMapController>().MapList(new CategoryMapSearchModel { AccountId = account.Id });
        var mapped = await host.Controller<KoganCategoryMapController>().MapList(new CategoryMapSearchModel { AccountId = account.Id, MappedOnly = true });

        var rows = ((CategoryMapListModel)((JsonResult)all).Value).Data.ToList();
        // Names are breadcrumbs joined by " >> ", so the child appears under its parent's path.
        Assert.Equal(new[] { "Apparel", "Apparel >> Shirts" }, rows.Select(row => row.CategoryName));
        // Apparel has its own mapping K102, yet the row still shows what it would inherit: the
        // account default K101.
        Assert.Equal(("K102", "K101", "Account default"), (rows[0].KoganCategory, rows[0].InheritedCategory, rows[0].InheritedFrom));
        // Shirts has no mapping of its own, so it inherits Apparel's K102 and that mapping's name
        // "Headphones".
        Assert.Equal((null, "K102", "Headphones", "Apparel"),
            (rows[1].KoganCategory, rows[1].InheritedCategory, rows[1].InheritedCategoryName, rows[1].InheritedFrom));
        Assert.Equal(1, Assert.Single(((CategoryMapListModel)((JsonResult)mapped).Value).Data).CategoryId);
    }

    [Fact]
    public async Task SaveMapping_NormalizesNamesFromCacheRefusesInvalidAndBlankRemoves()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        // Loads the categories first so that Save can fill in the category name from the cache.
        await host.Get<KoganManager>().GetCategoriesAsync(account);
        var maps = host.Repo<KoganCategoryMap>();

        // " k0103 " is trimmed, upper-cased and stripped of its leading zero to give "K103". Its
        // name "Home > Kitchen" comes from the cache.
        var saved = Json(await host.Controller<KoganCategoryMapController>().Save(account.Id, 2, " k0103 ", null));
        var map = Assert.Single(maps.Table);
        Assert.True(saved.GetProperty("success").GetBoolean());
        Assert.Equal(("K103", "Home > Kitchen"), (map.KoganCategory, map.KoganCategoryName));

        // Text that is not a category ID is refused, and the existing mapping is left as it was.
        var refused = Json(await host.Controller<KoganCategoryMapController>().Save(account.Id, 2, "Kitchen", null));
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("Enter a Kogan category ID, such as K1234.", refused.GetProperty("message").GetString());
        Assert.Equal("K103", Assert.Single(maps.Table).KoganCategory);

        // A blank value deletes the mapping rather than saving an empty one.
        await host.Controller<KoganCategoryMapController>().Save(account.Id, 2, "", null);
        Assert.Empty(maps.Table);
    }

    /// <summary>
    /// The search matches a name regardless of case, or an ID given with or without the K prefix.
    /// "garden" matches nothing and also returns a message.
    /// </summary>
    [Theory]
    [InlineData("headphones", "K102")]
    [InlineData("103", "K103")]
    [InlineData("k101", "K101")]
    [InlineData("garden", null)]
    public async Task SearchCategories_MatchesNameOrId(string text, string expectedId)
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();

        var found = Json(await host.Controller<KoganCategoryMapController>().SearchCategories(account.Id, text));

        Assert.True(found.GetProperty("success").GetBoolean());
        var ids = found.GetProperty("categories").EnumerateArray().Select(category => category.GetProperty("id").GetString());
        Assert.Equal(expectedId == null ? [] : new[] { expectedId }, ids);
        if (expectedId == null)
            Assert.Equal("No Kogan category matches the search.", found.GetProperty("message").GetString());
    }

    [Fact]
    public async Task SearchCategories_WrongTokenReturnsTheError()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.SellerToken = "wrong-token");

        var found = Json(await host.Controller<KoganCategoryMapController>().SearchCategories(account.Id, "headphones"));

        Assert.False(found.GetProperty("success").GetBoolean());
        // The failed call still answers with JSON: success is false and the message carries the
        // HTTP status.
        Assert.Contains("HTTP 401", found.GetProperty("message").GetString());
    }

    [Fact]
    public async Task RefreshCategories_ClearsTheCache()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        var manager = host.Get<KoganManager>();
        await manager.GetCategoriesAsync(account);
        // Cached lookups ignore case, so "k102" finds the "Electronics > Headphones" breadcrumb.
        Assert.Equal("Electronics > Headphones", await manager.GetCachedCategoryNameAsync(account, "k102"));

        var refreshed = Json(await host.Controller<KoganCategoryMapController>().RefreshCategories(account.Id));

        Assert.True(refreshed.GetProperty("success").GetBoolean());
        // After the refresh the cached lookup gives null, so the refresh empties the cache without
        // refilling it.
        Assert.Null(await manager.GetCachedCategoryNameAsync(account, "K102"));
    }
}
