/*
 * Renders a per-account Kogan panel in the product details block of the nopCommerce product edit
 * page. InvokeAsync returns empty content, hiding the panel, unless the widget zone, product
 * model, permission, stored product and at least one active account all check out. It then builds
 * one section per active account from that account's listings and mapped category, and, where
 * nothing is listed yet, a reason the product cannot be listed. Listing rows come from
 * KoganModelFactory, and the view also gets a per-customer hide flag.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Services;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Components;

/// <summary>
/// Embeds the Kogan sales channel panel on the nopCommerce product edit page.
/// </summary>
public class KoganProductPanelViewComponent : NopViewComponent
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IWorkContext _workContext;
    protected readonly KoganAccountService _accountService;
    protected readonly KoganListingService _listingService;
    protected readonly KoganListingBuilder _listingBuilder;
    protected readonly KoganLogService _logService;
    protected readonly KoganModelFactory _modelFactory;

    public KoganProductPanelViewComponent(IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductService productService,
        IStoreMappingService storeMappingService,
        IWorkContext workContext,
        KoganAccountService accountService,
        KoganListingService listingService,
        KoganListingBuilder listingBuilder,
        KoganLogService logService,
        KoganModelFactory modelFactory)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productService = productService;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
        _accountService = accountService;
        _listingService = listingService;
        _listingBuilder = listingBuilder;
        _logService = logService;
        _modelFactory = modelFactory;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Any other zone, a payload that is not a ProductModel, or an Id of 0 ends here with empty
        // content, so the page renders without the panel.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || additionalData is not ProductModel productModel || productModel.Id == 0)
            return Content(string.Empty);

        // Users without the Kogan manage permission get the same empty result, so the panel is
        // hidden rather than refused.
        if (!await _permissionService.AuthorizeAsync(KoganPermissions.Manage))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Inactive accounts are dropped before the empty check below, so a store whose accounts
        // are all inactive shows no panel.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();

        if (product is null || accounts.Count == 0)
            return Content(string.Empty);

        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = await _logService.CountByProductAsync(product.Id)
        };

        foreach (var account in accounts)
        {
            // Skipped-product marker listings are filtered out, so they neither appear as rows nor
            // count as listings in the eligibility check.
            var listings = (await _listingService.GetListingsByProductAsync(product.Id, account.Id))
                .Where(listing => !KoganListingService.IsSkippedProductMarker(listing))
                .ToList();
            // The first listing flagged CategoryOverride supplies the override category; if none
            // is flagged, the override shown is null.
            var overrideListing = listings.FirstOrDefault(listing => listing.CategoryOverride);
            var (mappedCategory, mappedCategoryName) = await _listingService.GetEffectiveCategoryAsync(account, product.Id, null);

            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = account.Name,
                KoganStoreName = KoganAccountService.GetStore(account)?.DisplayName,
                CategoryOverride = overrideListing?.Category,
                MappedCategory = mappedCategory,
                MappedCategoryName = mappedCategoryName
            };

            // A reason is only worked out when the product has no listings for this account; the
            // checks run in order and the first failing one wins, e.g. a deleted product also
            // missing its store mapping reports the publishing reason. If every check passes,
            // IneligibilityReason stays unset.
            if (!listings.Any())
            {
                // Deleted products and every product type other than SimpleProduct share one
                // message.
                if (product.Deleted || product.ProductType != Nop.Core.Domain.Catalog.ProductType.SimpleProduct)
                    accountModel.IneligibilityReason = "Not a published physical product.";
                else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                    accountModel.IneligibilityReason = "Not assigned to a limited store.";
                else if (string.IsNullOrEmpty(_listingBuilder.GetSku(account, product, null)))
                    accountModel.IneligibilityReason = "No default variant.";
            }

            // Each remaining listing becomes a row that KoganModelFactory prepares with the
            // product and account for context.
            foreach (var listing in listings)
                accountModel.Listings.Add(await _modelFactory.PrepareListingModelAsync(listing, product, account));

            model.Accounts.Add(accountModel);
        }

        // The hide flag is stored as a generic attribute on the current customer, so hiding the
        // block for one admin does not affect others.
        ViewBag.HideProductBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), KoganDefaults.HideProductBlock);

        return View(KoganDefaults.ProductPanelViewPath, model);
    }
}
