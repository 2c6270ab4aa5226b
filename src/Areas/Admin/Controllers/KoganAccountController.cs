/*
 * Serves the admin pages that list, create, edit and delete Kogan marketplace accounts. Each
 * account is tied to a store and to a Kogan store chosen by currency code, and carries listing,
 * stock, order and shipment settings. For reads, PrepareModelAsync copies an account from the
 * account service into an AccountModel, converts its UTC times to the user's time zone and fills
 * the dropdowns through PrepareListsAsync. For posts, the store id is checked first; on failure
 * the lists are rebuilt and the form is shown again, otherwise MapModelToAccountAsync normalises
 * the values onto the entity before insert or update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Controllers;

/// <summary>
/// Controller for Kogan accounts management
/// </summary>
public class KoganAccountController : BaseAdminController
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly KoganAccountService _accountService;
    protected readonly KoganListingService _listingService;
    /// <summary>
    /// Used for connection tests and for looking up a category name when the admin leaves the
    /// default category name blank.
    /// </summary>
    protected readonly KoganManager _koganManager;

    #endregion

    #region Constructors

    public KoganAccountController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        KoganAccountService accountService,
        KoganListingService listingService,
        KoganManager koganManager)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _accountService = accountService;
        _listingService = listingService;
        _koganManager = koganManager;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Prepare the account model dynamic list
    /// </summary>
    /// <param name="model">Account model</param>
    /// <returns>Task</returns>
    protected async Task PrepareListsAsync(AccountModel model)
    {
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            model.AvailableStores.Add(new SelectListItem
            {
                Text = store.Name,
                Value = store.Id.ToString()
            });
        }

        // Kogan stores are identified by currency code, so the option value is the code and that
        // code is what MapModelToAccountAsync later resolves back to a store.
        foreach (var store in KoganDefaults.Stores)
        {
            model.AvailableKoganStores.Add(new SelectListItem
            {
                Text = store.DisplayName,
                Value = store.CurrencyCode
            });
        }

        // With markCurrentAsSelected set to false, the enum value only fixes which enum is listed;
        // it does not preselect that member. The selection comes from the model's id property
        // instead.
        model.AvailableListingModes = (await ListingMode.Manual
            .ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableProductKeys = (await ProductKey.Sku
            .ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        model.AvailableUnknownProductBehaviours = (await UnknownProductBehaviour
            .CreateUnpublishedProduct.ToSelectListAsync(false))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        // The reason text is used as both label and value, so a posted value can be compared
        // directly against KoganDefaults.CancellationReasons when mapping.
        model.AvailableCancellationReasons = KoganDefaults.CancellationReasons
            .Select(reason => new SelectListItem
            {
                Text = reason,
                Value = reason
            }).ToList();
    }

    /// <summary>
    /// Create the model view of the account
    /// </summary>
    /// <param name="account">Account</param>
    /// <returns>Model view</returns>
    protected async Task<AccountModel> PrepareModelAsync(KoganAccount account)
    {
        var model = new AccountModel
        {
            Id = account.Id,
            Name = account.Name,
            Active = account.Active,
            StoreId = account.StoreId,
            DisplayOrder = account.DisplayOrder,
            SellerId = account.SellerId,
            HasSellerToken = !string.IsNullOrEmpty(account.SellerToken),
            UseTestEnvironment = account.UseTestEnvironment,
            CurrencyCode = account.CurrencyCode,
            ConnectionInfo = account.ConnectionInfo,
            ListingModeId = account.ListingModeId,
            ProductKeyId = account.ProductKeyId,
            SkuPrefix = account.SkuPrefix,
            DefaultCategory = account.DefaultCategory,
            DefaultCategoryName = account.DefaultCategoryName,
            DefaultBrand = account.DefaultBrand,
            ProductLocation = account.ProductLocation,
            HandlingDays = account.HandlingDays,
            ShippingPrice = account.ShippingPrice,
            CanDisableProducts = account.CanDisableProducts,
            UploadPrices = account.UploadPrices,
            PriceMarkupPercent = account.PriceMarkupPercent,
            UploadStock = account.UploadStock,
            StockReserve = account.StockReserve,
            MaxStock = account.MaxStock,
            DefaultStock = account.DefaultStock,
            ImportOrders = account.ImportOrders,
            ImportOrdersFrom = account.ImportOrdersFromUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.ImportOrdersFromUtc.Value,
                    System.DateTimeKind.Utc)
                : null,
            LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value,
                    System.DateTimeKind.Utc)
                : null,
            VirtualCustomerEmail = account.VirtualCustomerEmail,
            UnknownProductBehaviourId = account.UnknownProductBehaviourId,
            CancelOnKogan = account.CancelOnKogan,
            CancellationReason = account.CancellationReason,
            UploadShipments = account.UploadShipments,
            DefaultCarrierCode = account.DefaultCarrierCode,
            CarrierMapping = account.CarrierMapping
        };

        await PrepareListsAsync(model);

        return model;
    }

    /// <summary>
    /// Map the account model to the account
    /// </summary>
    /// <param name="model">Account model</param>
    /// <param name="account">Account</param>
    /// <returns>Task</returns>
    protected async Task MapModelToAccountAsync(AccountModel model, KoganAccount account)
    {
        // An unknown or empty currency code yields no store. The account then falls back to
        // KoganDefaults.DefaultCurrencyCode, so a tampered dropdown value cannot store an
        // unsupported currency.
        var store = KoganDefaults.GetStore(model.CurrencyCode);
        var defaultCategory = KoganListingService.NormalizeCategory(model.DefaultCategory);

        account.Name = model.Name?.Trim();
        account.Active = model.Active;
        account.StoreId = model.StoreId;
        account.DisplayOrder = model.DisplayOrder;
        account.SellerId = model.SellerId?.Trim();

        // A blank token field keeps the stored token. Saving the edit form without retyping the
        // token therefore leaves the existing token in place rather than erasing it.
        if (!string.IsNullOrWhiteSpace(model.SellerToken))
        {
            account.SellerToken = model.SellerToken.Trim();
        }

        account.UseTestEnvironment = model.UseTestEnvironment;
        account.CurrencyCode = store?.CurrencyCode ?? KoganDefaults.DefaultCurrencyCode;
        account.ListingModeId = model.ListingModeId;
        account.ProductKeyId = model.ProductKeyId;
        account.SkuPrefix = model.SkuPrefix?.Trim() ?? string.Empty;
        // The name is derived before DefaultCategory is assigned, from the normalised code. By
        // this point the account already carries the new seller id, token, environment and
        // currency. If no category is set, the name is cleared. If a category is set but no name
        // is typed, the manager's cached name is used. A typed name is trimmed and cut to 400
        // characters.
        account.DefaultCategoryName = string.IsNullOrEmpty(defaultCategory)
            ? null
            : (string.IsNullOrWhiteSpace(model.DefaultCategoryName)
                ? await _koganManager.GetCachedCategoryNameAsync(account, defaultCategory)
                : CommonHelper.EnsureMaximumLength(model.DefaultCategoryName.Trim(), 400));
        account.DefaultCategory = defaultCategory;
        account.DefaultBrand = string.IsNullOrWhiteSpace(model.DefaultBrand)
            ? null
            : model.DefaultBrand.Trim();
        // The location is stored upper-cased, so a typed " nsw " is saved as "NSW". A blank value
        // is stored as null.
        account.ProductLocation = string.IsNullOrWhiteSpace(model.ProductLocation)
            ? null
            : model.ProductLocation.Trim().ToUpperInvariant();
        account.HandlingDays = model.HandlingDays;
        // decimal.Round uses banker's rounding by default, so 4.125 becomes 4.12 while 4.135
        // becomes 4.14.
        account.ShippingPrice = model.ShippingPrice.HasValue
            ? decimal.Round(model.ShippingPrice.Value, 2)
            : null;
        account.CanDisableProducts = model.CanDisableProducts;
        account.UploadPrices = model.UploadPrices;
        account.PriceMarkupPercent = model.PriceMarkupPercent;
        account.UploadStock = model.UploadStock;
        account.StockReserve = model.StockReserve;
        account.MaxStock = model.MaxStock;
        account.DefaultStock = model.DefaultStock;
        account.ImportOrders = model.ImportOrders;
        // The posted date is in the admin's time zone and is converted to UTC. A blank field does
        // not clear the value: it keeps the stored date, or uses the current UTC time when the
        // account has none yet.
        account.ImportOrdersFromUtc = model.ImportOrdersFrom.HasValue
            ? _dateTimeHelper.ConvertToUtcTime(model.ImportOrdersFrom.Value,
                await _dateTimeHelper.GetCurrentTimeZoneAsync())
            : account.ImportOrdersFromUtc ?? DateTime.UtcNow;
        account.VirtualCustomerEmail = string.IsNullOrWhiteSpace(model.VirtualCustomerEmail)
            ? KoganDefaults.DefaultVirtualCustomerEmail
            : model.VirtualCustomerEmail.Trim();
        account.UnknownProductBehaviourId = model.UnknownProductBehaviourId;
        account.CancelOnKogan = model.CancelOnKogan;
        // Only reasons from the fixed list are accepted. Anything else, including null, is
        // replaced by the default reason.
        account.CancellationReason = KoganDefaults.CancellationReasons.Contains(model.CancellationReason)
            ? model.CancellationReason
            : KoganDefaults.DefaultCancellationReason;
        account.UploadShipments = model.UploadShipments;
        account.DefaultCarrierCode = string.IsNullOrWhiteSpace(model.DefaultCarrierCode)
            ? KoganDefaults.DefaultCarrierCode
            : model.DefaultCarrierCode.Trim();
        // A null mapping is stored as an empty string rather than null.
        account.CarrierMapping = model.CarrierMapping?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Test the connection of the account and show the result
    /// </summary>
    /// <param name="account">Account to test</param>
    /// <returns>Task</returns>
    protected async Task TestConnectionAsync(KoganAccount account)
    {
        var (error, warning) = await _koganManager.TestConnectionAsync(account);

        if (!string.IsNullOrEmpty(error))
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Configuration.TestFailed"),
                error));
            return;
        }

        var environment = account.UseTestEnvironment
            ? await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Configuration.Test")
            : await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Configuration.Production");

        _notificationService.SuccessNotification(string.Format(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Configuration.TestSuccess"),
            KoganAccountService.GetStore(account)?.DisplayName,
            environment));

        if (!string.IsNullOrEmpty(warning))
        {
            _notificationService.WarningNotification(warning);
        }
    }

    #endregion

    #region Methods

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public IActionResult List()
    {
        var model = new AccountSearchModel();
        model.SetGridPageSize();

        return View("~/Plugins/MelveVo.Kogan/Areas/Admin/Views/Account/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> AccountList(AccountSearchModel searchModel)
    {
        // All accounts are loaded and then paged in memory using the page and page size from the
        // search model.
        var accounts = (await _accountService.GetAllAccountsAsync())
            .ToPagedList(searchModel);

        // An id-to-name map built once serves every row. An account whose store no longer exists
        // gets a null store name instead of an exception.
        var stores = (await _storeService.GetAllStoresAsync())
            .ToDictionary(store => store.Id, store => store.Name);

        // Status counts for all accounts are fetched once and filtered per row below, which avoids
        // a query for each account.
        var counts = await _listingService.GetStatusCountsAsync();

        var model = await new AccountListModel().PrepareToGridAsync(searchModel, accounts, () =>
            accounts.SelectAwait(async account =>
            {
                var listingCounts = new List<string>();
                // Builds text such as "<status>: 3; <status>: 1", with statuses in enum order. An
                // account with no listings gets an empty string.
                foreach (var item in counts.Where(item => item.AccountId == account.Id).OrderBy(item => item.Status))
                {
                    listingCounts.Add(string.Format("{0}: {1}",
                        await _localizationService.GetLocalizedEnumAsync(item.Status),
                        item.Count));
                }

                return new AccountModel
                {
                    Id = account.Id,
                    Name = account.Name,
                    Active = account.Active,
                    StoreName = stores.GetValueOrDefault(account.StoreId),
                    CurrencyCode = account.CurrencyCode,
                    KoganStoreName = KoganAccountService.GetStore(account)?.DisplayName ?? account.CurrencyCode,
                    UseTestEnvironment = account.UseTestEnvironment,
                    ListingMode = await _localizationService.GetLocalizedEnumAsync(account.ListingMode),
                    ListingCounts = string.Join("; ", listingCounts),
                    ImportOrders = account.ImportOrders,
                    LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                        ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value,
                            System.DateTimeKind.Utc)
                        : null,
                    DisplayOrder = account.DisplayOrder
                };
            }));

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        var stores = await _storeService.GetAllStoresAsync();

        var model = await PrepareModelAsync(new KoganAccount
        {
            Active = true,
            StoreId = stores.FirstOrDefault()?.Id ?? 0,
            CurrencyCode = KoganDefaults.DefaultCurrencyCode,
            ListingMode = ListingMode.Manual,
            ProductKey = ProductKey.Sku,
            ProductLocation = KoganDefaults.DefaultProductLocation,
            HandlingDays = KoganDefaults.DefaultHandlingDays,
            ShippingPrice = 0,
            UploadPrices = true,
            UploadStock = true,
            ImportOrders = true,
            ImportOrdersFromUtc = DateTime.UtcNow,
            VirtualCustomerEmail = KoganDefaults.DefaultVirtualCustomerEmail,
            UnknownProductBehaviour = UnknownProductBehaviour.CreateUnpublishedProduct,
            CancelOnKogan = true,
            CancellationReason = KoganDefaults.DefaultCancellationReason,
            UploadShipments = true,
            DefaultCarrierCode = KoganDefaults.DefaultCarrierCode
        });

        return View("~/Plugins/MelveVo.Kogan/Areas/Admin/Views/Account/Create.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    public async Task<IActionResult> Create(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // The pattern match fails for a null result, so a missing or unknown store id becomes a
        // validation error on the store field.
        if (await _storeService.GetStoreByIdAsync(model.StoreId) is not Store)
        {
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync(
                "Plugins.MelveVo.Kogan.Accounts.Store.Required"));
        }

        if (!ModelState.IsValid)
        {
            await PrepareListsAsync(model);

            return View("~/Plugins/MelveVo.Kogan/Areas/Admin/Views/Account/Create.cshtml", model);
        }

        // The created and updated times share one timestamp, so a new account starts with both
        // equal.
        var now = DateTime.UtcNow;
        var account = new KoganAccount
        {
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };

        await MapModelToAccountAsync(model, account);

        // The account is inserted before any test so that it has an Id for the redirect to Edit.
        await _accountService.InsertAccountAsync(account);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Accounts.Added"));

        // "save-test" always ends on the edit page, whether the test passed or failed, and its
        // notifications are added to the saved message.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { account.Id });
        }

        return continueEditing
            ? RedirectToAction("Edit", new { account.Id })
            : RedirectToAction("List");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account is null)
        {
            return RedirectToAction("List");
        }

        var model = await PrepareModelAsync(account);

        return View("~/Plugins/MelveVo.Kogan/Areas/Admin/Views/Account/Edit.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [FormValueRequired("save", "save-continue", "save-test")]
    public async Task<IActionResult> Edit(AccountModel model, bool continueEditing, IFormCollection form)
    {
        // An id that no longer exists sends the admin back to the list without saving or showing a
        // message.
        var account = await _accountService.GetAccountByIdAsync(model.Id);
        if (account is null)
        {
            return RedirectToAction("List");
        }

        if (await _storeService.GetStoreByIdAsync(model.StoreId) is not Store)
        {
            ModelState.AddModelError(nameof(model.StoreId), await _localizationService.GetResourceAsync(
                "Plugins.MelveVo.Kogan.Accounts.Store.Required"));
        }

        // Values the form does not supply are restored from the stored account. This lets the
        // redisplayed page show the real token flag, connection info and last sync time alongside
        // the admin's unsaved input.
        if (!ModelState.IsValid)
        {
            model.HasSellerToken = !string.IsNullOrEmpty(account.SellerToken);
            model.ConnectionInfo = account.ConnectionInfo;
            model.LastOrdersSync = account.LastOrdersSyncUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(account.LastOrdersSyncUtc.Value,
                    System.DateTimeKind.Utc)
                : null;

            await PrepareListsAsync(model);

            return View("~/Plugins/MelveVo.Kogan/Areas/Admin/Views/Account/Edit.cshtml", model);
        }

        // Saving does not change UpdatedOnUtc here, because MapModelToAccountAsync does not set
        // it.
        await MapModelToAccountAsync(model, account);

        await _accountService.UpdateAccountAsync(account);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Accounts.Updated"));

        // As in Create, the test runs on the entity just saved, so it uses the newly entered
        // credentials and environment.
        if (form.ContainsKey("save-test"))
        {
            await TestConnectionAsync(account);
            return RedirectToAction("Edit", new { account.Id });
        }

        return continueEditing
            ? RedirectToAction("Edit", new { account.Id })
            : RedirectToAction("List");
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        var account = await _accountService.GetAccountByIdAsync(id);
        if (account is null)
        {
            return RedirectToAction("List");
        }

        await _accountService.DeleteAccountAsync(account);

        _notificationService.SuccessNotification(
            await _localizationService.GetResourceAsync("Plugins.MelveVo.Kogan.Accounts.Deleted"));

        return RedirectToAction("List");
    }

    #endregion
}
