/*
 * Admin endpoints for mapping store categories to Kogan categories, one mapping set per Kogan
 * account. List renders the page and its account picker. MapList builds grid rows, each pairing a
 * store category with its direct mapping and the mapping it would inherit. Save validates and
 * stores one mapping, SearchCategories looks up Kogan categories for the picker, and
 * RefreshCategories drops the cached category data. Every action needs the manage-plugins
 * permission, and the JSON actions other than MapList answer with a failure message when the
 * account id does not resolve.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Services.Security;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Controllers
{
    public class KoganCategoryMapController : BaseAdminController
    {
        protected readonly ICategoryService _categoryService;
        protected readonly ILocalizationService _localizationService;
        protected readonly KoganAccountService _accountService;
        protected readonly KoganListingService _listingService;
        protected readonly KoganManager _koganManager;
        protected readonly KoganModelFactory _modelFactory;

        public KoganCategoryMapController(ICategoryService categoryService,
            ILocalizationService localizationService,
            KoganAccountService accountService,
            KoganListingService listingService,
            KoganManager koganManager,
            KoganModelFactory modelFactory)
        {
            _categoryService = categoryService;
            _localizationService = localizationService;
            _accountService = accountService;
            _listingService = listingService;
            _koganManager = koganManager;
            _modelFactory = modelFactory;
        }

        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> List(int accountId = 0)
        {
            var model = new CategoryMapSearchModel();
            model.SetGridPageSize();
            // The selected account is whatever PrepareAccountsAsync returns rather than the raw
            // parameter, so the factory decides which account the page opens on.
            model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);
            return View(KoganDefaults.AdminViewPath + "category-map.cshtml", model);
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> MapList(CategoryMapSearchModel searchModel)
        {
            var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
            if (account == null)
                return Json(new CategoryMapListModel().PrepareToGrid(searchModel, new List<CategoryMapModel>().ToPagedList(searchModel), () => new List<CategoryMapModel>()));

            //all categories (hidden ones included) and the account's mappings
            var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
            // Lets InheritedFrom turn a category id into a name in memory, with no extra service
            // call per row.
            var categoriesById = categories.ToDictionary(category => category.Id);
            var maps = await _listingService.GetCategoryMapsAsync(account.Id);
            var defaultText = await _localizationService.GetResourceAsync("MelveVo.Kogan.CategoryMap.DefaultFromParent");

            var rows = new List<CategoryMapModel>();
            foreach (var category in categories)
            {
                // maps is keyed by store category id; a missing key means the category has no
                // direct mapping and may only inherit one.
                var map = maps.TryGetValue(category.Id, out var foundMap) ? foundMap : null;
                if (searchModel.MappedOnly && map == null)
                    continue;

                // The full category list is passed in so the breadcrumb is built from data already
                // loaded. The name filter then runs on the breadcrumb, so searching for a parent's
                // name also keeps every descendant whose path contains it.
                var breadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, categories);
                if (!string.IsNullOrWhiteSpace(searchModel.SearchCategoryName)
                    && !breadcrumb.Contains(searchModel.SearchCategoryName.Trim(), System.StringComparison.InvariantCultureIgnoreCase))
                    continue;

                // One awaited lookup per remaining row, which returns the Kogan category a row
                // would fall back to and the id of the category it comes from.
                var (inheritedCategory, inheritedCategoryName, inheritedFromId) =
                    await _listingService.GetInheritedCategoryAsync(account, category.Id);

                // The parent's name is shown only when inheritedFromId is positive and that id is
                // in the loaded list. For example, an id of 0 shows the localized
                // default-from-parent text.
                rows.Add(new CategoryMapModel
                {
                    AccountId = account.Id,
                    CategoryId = category.Id,
                    CategoryName = breadcrumb,
                    Name = category.Name,
                    KoganCategory = map?.KoganCategory,
                    KoganCategoryName = map?.KoganCategoryName,
                    InheritedCategory = inheritedCategory,
                    InheritedCategoryName = inheritedCategoryName,
                    InheritedFrom = inheritedFromId > 0 && categoriesById.TryGetValue(inheritedFromId, out var parentCategory)
                        ? parentCategory.Name
                        : defaultText
                });
            }

            // Every filtered row is built and sorted before paging, so pages follow breadcrumb
            // order across the whole result and paging happens in memory.
            var page = rows.OrderBy(row => row.CategoryName, System.StringComparer.InvariantCultureIgnoreCase)
                .ToList()
                .ToPagedList(searchModel);
            return Json(new CategoryMapListModel().PrepareToGrid(searchModel, page, () => page));
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Save(int accountId, int categoryId, string koganCategory, string koganCategoryName)
        {
            var account = await _accountService.GetAccountByIdAsync(accountId);
            var category = await _categoryService.GetCategoryByIdAsync(categoryId);
            if (account == null || category == null)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.AccountConnection.NoAccount") });

            // Non-blank input that NormalizeCategory maps to null is rejected. Blank input skips
            // that check and is saved as whatever the normalizer returns for it.
            var normalized = KoganListingService.NormalizeCategory(koganCategory);
            if (!string.IsNullOrWhiteSpace(koganCategory) && normalized == null)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.CategoryMap.InvalidCategory") });

            //resolve the display name from the category tree cache when only the id was given
            if (!string.IsNullOrEmpty(normalized) && string.IsNullOrWhiteSpace(koganCategoryName))
                koganCategoryName = await _koganManager.GetCachedCategoryNameAsync(account, normalized);

            // A non-blank name from the request is stored as given. The cache lookup above only
            // fills it in when the name was missing.
            await _listingService.SaveCategoryMapAsync(account.Id, category.Id, normalized, koganCategoryName);
            return Json(new { success = true, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.CategoryMap.Saved") });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> SearchCategories(int accountId, string text, bool suggest = false)
        {
            var account = await _accountService.GetAccountByIdAsync(accountId);
            if (account == null)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.AccountConnection.NoAccount") });

            // suggest switches between the suggestion cap and the search-result cap.
            var limit = suggest ? KoganDefaults.MaxCategorySuggestions : KoganDefaults.MaxCategorySearchResults;
            var (categories, error) = await _koganManager.SearchCategoriesAsync(account, text, limit);
            // A non-empty error from the manager is passed to the client unchanged as the message.
            if (!string.IsNullOrEmpty(error))
                return Json(new { success = false, message = error });

            // No matches still reports success, with an empty array, so the client can tell
            // "nothing found" apart from a failed call.
            if (!categories.Any())
                return Json(new { success = true, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.CategoryMap.NoResults"), categories = System.Array.Empty<object>() });

            // Each result is reduced to id, text and name, where name comes from the category's
            // Display value.
            return Json(new
            {
                success = true,
                categories = categories.Select(category => new { id = category.Id, text = category.Text, name = category.Display })
            });
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> RefreshCategories(int accountId)
        {
            var account = await _accountService.GetAccountByIdAsync(accountId);
            if (account == null)
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.AccountConnection.NoAccount") });

            // Only clears this account's cached category data. No new data is fetched here.
            await _koganManager.ClearCategoryCacheAsync(account);
            return Json(new { success = true, message = await _localizationService.GetResourceAsync("MelveVo.Kogan.CategoryMap.Refreshed") });
        }
    }
}
