/*
 * Tests of the account admin controller, the AccountModel validator and
 * KoganManager.ResolveCarrier. Each test starts its own TestHost and checks the outcome through
 * the host's repositories, its notifications and the action results.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Controllers;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Orders;
using Nop.Services.Messages;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class AccountTests
{
    /// <summary>
    /// A model that passes every validator rule (the "valid" theory case expects no errors). Tests
    /// change one field at a time with a with-expression, since AccountModel is a record.
    /// </summary>
    private static AccountModel NewModel() => new()
    {
        Name = "Kogan AU", Active = true, StoreId = 1, SellerId = TestHost.SellerId, SellerToken = TestHost.SellerToken,
        UseTestEnvironment = true, CurrencyCode = TestHost.Store1.CurrencyCode, DefaultCategory = "101", ProductLocation = "Australia",
        HandlingDays = 2, ImportOrders = true, VirtualCustomerEmail = "kogan@shop.test", CancelOnKogan = true,
        CancellationReason = KoganDefaults.CancellationReasons[1], UploadShipments = true, DefaultCarrierCode = "carrier_a"
    };

    /// <summary>
    /// Posts a form whose only key is the pressed button's name, such as "save", "save-continue" or
    /// "save-test".
    /// </summary>
    private static FormCollection Pressed(string button) => new(new() { [button] = button });

    [Fact]
    public async Task AccountList_ShowsAccountsWithStoreAndListingCounts()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        // Four listings: one Error, two Active and one Skipped whose Sku starts with the
        // skipped-product marker. The expected "Active: 2; Error: 1" leaves out the skipped one
        // and lists Active ahead of Error, although the Error row is inserted first.
        foreach (var (sku, status) in new[] { ("A", KoganListingStatus.Error), ("B", KoganListingStatus.Active), ("C", KoganListingStatus.Active),
                     (KoganDefaults.SkippedProductMarkerPrefix + "D", KoganListingStatus.Skipped) })
            await host.Repo<KoganListing>().InsertAsync(new KoganListing { AccountId = account.Id, ProductId = 1, Sku = sku, Status = status });

        // AccountList answers with a JsonResult wrapping an AccountListModel.
        var result = await host.Controller<KoganAccountController>().AccountList(new AccountSearchModel());

        var row = Assert.Single(((AccountListModel)((JsonResult)result).Value).Data);
        Assert.Equal((account.Id, "Shop", TestHost.Store1.DisplayName, "Manual"), (row.Id, row.StoreName, row.KoganStoreName, row.ListingMode));
        Assert.Equal("Active: 2; Error: 1", row.ListingCounts);
    }

    [Fact]
    public async Task CreateAccount_SavesValidPostAndReshowsFormWithoutStore()
    {
        await using var host = await TestHost.StartAsync();
        var controller = host.Controller<KoganAccountController>();

        // Pressing "save" on Create stores the account and redirects to List.
        var result = await controller.Create(NewModel(), false, Pressed("save"));

        Assert.Equal("List", ((RedirectToActionResult)result).ActionName);
        var account = Assert.Single(host.Repo<KoganAccount>().Table);
        // Saving normalizes the input: DefaultCategory "101" becomes "K101" and ProductLocation
        // "Australia" becomes "AUSTRALIA". The token is stored as posted.
        Assert.Equal(("Kogan AU", "K101", TestHost.SellerToken, "AUSTRALIA"),
            (account.Name, account.DefaultCategory, account.SellerToken, account.ProductLocation));
        Assert.Contains(host.Notifications(), n => n.Message == "The Kogan account has been added.");

        // With a store Id the host does not have, Create re-shows the form. It adds a ModelState
        // error on StoreId, refills AvailableStores so the store list is not empty, and saves no
        // second account.
        var missingStore = NewModel() with { StoreId = 99 };
        var view = Assert.IsType<ViewResult>(await host.Controller<KoganAccountController>().Create(missingStore, false, Pressed("save")));
        Assert.Contains(nameof(AccountModel.StoreId), view.ViewData.ModelState.Keys);
        Assert.NotEmpty(((AccountModel)view.Model).AvailableStores);
        Assert.Single(host.Repo<KoganAccount>().Table);
    }

    [Fact]
    public async Task EditAccount_BlankTokenKeepsTheSavedOne()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        // A whitespace-only SellerToken counts as blank, so the saved token must survive the edit.
        var model = NewModel() with { Id = account.Id, Name = "Renamed", SellerToken = " " };

        // "save-continue" stays on the Edit page instead of returning to the list.
        var result = await host.Controller<KoganAccountController>().Edit(model, true, Pressed("save-continue"));

        Assert.Equal("Edit", ((RedirectToActionResult)result).ActionName);
        var saved = await host.Repo<KoganAccount>().GetByIdAsync(account.Id);
        Assert.Equal(("Renamed", TestHost.SellerToken), (saved.Name, saved.SellerToken));
    }

    [Fact]
    public async Task DeleteAccount_RemovesItAndReturnsToList()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();

        var result = await host.Controller<KoganAccountController>().Delete(account.Id);

        Assert.Equal("List", ((RedirectToActionResult)result).ActionName);
        Assert.Empty(host.Repo<KoganAccount>().Table);
        Assert.Contains(host.Notifications(), n => n.Message == "The Kogan account has been deleted.");
    }

    [Fact]
    public async Task TestConnection_SaveTestNamesStoreAndEnvironmentOrShowsServerError()
    {
        await using var host = await TestHost.StartAsync();

        // UseTestEnvironment false makes the success notice say "live environment". ConnectionInfo
        // records the category count (3) and the store's country name.
        var result = await host.Controller<KoganAccountController>().Create(NewModel() with { UseTestEnvironment = false }, false, Pressed("save-test"));

        Assert.Equal("Edit", ((RedirectToActionResult)result).ActionName);
        var account = Assert.Single(host.Repo<KoganAccount>().Table);
        Assert.Equal($"Categories loaded: 3 for {TestHost.Store1.CountryName}.", account.ConnectionInfo);
        Assert.Contains(host.Notifications(), n =>
            n.Type == NotifyType.Success && n.Message == $"Connected to {TestHost.Store1.DisplayName} (live environment).");

        host.NewScope();
        // "wrong-token" makes the server answer HTTP 401. The controller turns this into one error
        // notification that carries both the status and the server's message.
        var wrongToken = NewModel() with { Id = account.Id, SellerToken = "wrong-token" };
        await host.Controller<KoganAccountController>().Edit(wrongToken, false, Pressed("save-test"));

        var error = Assert.Single(host.Notifications(), n => n.Type == NotifyType.Error);
        Assert.StartsWith("The Kogan connection test failed: Kogan API returned HTTP 401", error.Message);
        Assert.Contains("Invalid seller id or seller token.", error.Message);
    }

    /// <summary>
    /// Each case applies one change to the valid model and names the only property expected to
    /// fail, or null for none. A missing token fails only when none is saved (HasSellerToken), and
    /// a bad reason fails only when CancelOnKogan is set. A missing email fails only when importing
    /// orders, but a malformed one always fails. The category must look like an ID, and a carrier
    /// is required when uploading shipments.
    /// </summary>
    [Theory]
    [InlineData("valid", null)]
    [InlineData("no token, none saved", nameof(AccountModel.SellerToken))]
    [InlineData("no token, one saved", null)]
    [InlineData("bad reason, cancelling", nameof(AccountModel.CancellationReason))]
    [InlineData("bad reason, not cancelling", null)]
    [InlineData("no email, importing", nameof(AccountModel.VirtualCustomerEmail))]
    [InlineData("no email, not importing", null)]
    [InlineData("bad email, not importing", nameof(AccountModel.VirtualCustomerEmail))]
    [InlineData("bad category", nameof(AccountModel.DefaultCategory))]
    [InlineData("no carrier, uploading shipments", nameof(AccountModel.DefaultCarrierCode))]
    public async Task AccountValidator_AppliesConditionalRules(string change, string invalidProperty)
    {
        await using var host = await TestHost.StartAsync();
        var model = change switch
        {
            "no token, none saved" => NewModel() with { SellerToken = "" },
            "no token, one saved" => NewModel() with { SellerToken = "", HasSellerToken = true },
            "bad reason, cancelling" => NewModel() with { CancellationReason = "NO_REASON" },
            "bad reason, not cancelling" => NewModel() with { CancellationReason = "NO_REASON", CancelOnKogan = false },
            "no email, importing" => NewModel() with { VirtualCustomerEmail = "" },
            "no email, not importing" => NewModel() with { VirtualCustomerEmail = "", ImportOrders = false },
            "bad email, not importing" => NewModel() with { VirtualCustomerEmail = "not an email", ImportOrders = false },
            "bad category" => NewModel() with { DefaultCategory = "Shoes" },
            "no carrier, uploading shipments" => NewModel() with { DefaultCarrierCode = "" },
            _ => NewModel()
        };

        var result = await host.Get<IValidator<AccountModel>>().ValidateAsync(model);

        // Distinct makes several failed rules on one property count once; a null invalidProperty
        // expects no errors at all.
        Assert.Equal(invalidProperty == null ? [] : new[] { invalidProperty }, result.Errors.Select(e => e.PropertyName).Distinct());
    }

    /// <summary>
    /// Case 1: a mapping key matches the computation method regardless of case. Case 2: the key
    /// "express", trimmed of spaces, yields carrier_c for the method "Express Post". Case 3: lines
    /// with no separator, an empty key or an empty value are skipped, so the trimmed default "
    /// my_carrier " gives "my_carrier". Case 4: with no mapping and a blank default, the result is
    /// "australia_post".
    /// </summary>
    [Theory]
    [InlineData("Shipping.Courier=carrier_b", "shipping.courier", "Ground", "my_carrier", "carrier_b")]
    [InlineData("courier=carrier_b\n express = carrier_c ", "Shipping.FixedRate", "Express Post", "my_carrier", "carrier_c")]
    [InlineData("no separator\n=carrier_c\nGround=", "Shipping.FixedRate", "Ground", " my_carrier ", "my_carrier")]
    [InlineData("", "Shipping.FixedRate", "Ground", " ", "australia_post")]
    public void ResolveCarrier_MapsShippingMethodElseDefaults(string mapping, string computationMethod, string method, string defaultCarrier, string expected)
    {
        var account = new KoganAccount { CarrierMapping = mapping, DefaultCarrierCode = defaultCarrier };
        var order = new Order { ShippingRateComputationMethodSystemName = computationMethod, ShippingMethod = method };

        Assert.Equal(expected, KoganManager.ResolveCarrier(account, order));
    }
}
