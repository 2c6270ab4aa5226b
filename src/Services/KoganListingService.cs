using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the service of the Kogan listings and category mappings
/// </summary>
public class KoganListingService
{
    #region Fields

    protected static readonly int[] ListedStatusIds =
        [(int)KoganListingStatus.Submitted, (int)KoganListingStatus.Active, (int)KoganListingStatus.Inactive];

    protected readonly ICategoryService _categoryService;
    protected readonly IRepository<KoganCategoryMap> _categoryMapRepository;
    protected readonly IRepository<KoganListing> _listingRepository;
    protected readonly IRepository<Product> _productRepository;

    #endregion

    #region Ctor

    public KoganListingService(ICategoryService categoryService,
        IRepository<KoganCategoryMap> categoryMapRepository,
        IRepository<KoganListing> listingRepository,
        IRepository<Product> productRepository)
    {
        _categoryService = categoryService;
        _categoryMapRepository = categoryMapRepository;
        _listingRepository = listingRepository;
        _productRepository = productRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the category a shop category inherits from its nearest mapped parent among the maps, else the account's default (from 0)
    /// </summary>
    protected virtual async Task<(string Category, string CategoryName, int InheritedFromId)> GetInheritedCategoryAsync(KoganAccount account, int categoryId,
        IDictionary<int, KoganCategoryMap> maps)
    {
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);

        while (category != null && category.ParentCategoryId > 0)
        {
            if (maps.TryGetValue(category.ParentCategoryId, out var map))
                return (map.KoganCategory, map.KoganCategoryName, category.ParentCategoryId);

            category = await _categoryService.GetCategoryByIdAsync(category.ParentCategoryId);
        }

        return (account.DefaultCategory, account.DefaultCategoryName, 0);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Normalizes a Kogan category identifier ("123", "K123") to its saved form, or null when it isn't one
    /// </summary>
    public static string NormalizeCategory(string category)
    {
        var match = Regex.Match(category?.Trim() ?? string.Empty,
            $"^{Regex.Escape(KoganDefaults.ProductCategoryLevelIdPrefix)}?0*([1-9]\\d*)$", RegexOptions.IgnoreCase);

        return match.Success ? KoganDefaults.ProductCategoryLevelIdPrefix + match.Groups[1].Value : null;
    }

    /// <summary>
    /// Gets whether the listing is the marker of a product found ineligible
    /// </summary>
    public static bool IsSkippedProductMarker(KoganListing listing)
    {
        return listing?.Sku?.StartsWith(KoganDefaults.SkippedProductMarkerPrefix, StringComparison.InvariantCultureIgnoreCase) == true;
    }

    /// <summary>
    /// Gets the listing of a product or combination for the account
    /// </summary>
    public virtual async Task<KoganListing> GetListingAsync(int accountId, int productId, int combinationId = 0)
    {
        return await _listingRepository.Table.FirstOrDefaultAsync(listing =>
            listing.AccountId == accountId && listing.ProductId == productId && listing.CombinationId == combinationId);
    }

    /// <summary>
    /// Gets the listing of the account with the SKU (case ignored)
    /// </summary>
    public virtual async Task<KoganListing> GetListingBySkuAsync(int accountId, string sku)
    {
        sku = sku?.Trim().ToLowerInvariant();
        return string.IsNullOrEmpty(sku) ? null : await _listingRepository.Table
            .FirstOrDefaultAsync(listing => listing.AccountId == accountId && listing.Sku != null && listing.Sku.ToLowerInvariant() == sku);
    }

    /// <summary>
    /// Gets the listings of the account with the SKUs (case ignored)
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetListingsBySkusAsync(int accountId, IList<string> skus)
    {
        var wanted = skus.Where(sku => !string.IsNullOrWhiteSpace(sku)).Select(sku => sku.Trim().ToLowerInvariant()).ToList();
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Sku != null && wanted.Contains(listing.Sku.ToLowerInvariant()))
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listings by identifiers
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetListingsByIdsAsync(IList<int> listingIds)
    {
        return await _listingRepository.GetByIdsAsync(listingIds);
    }

    /// <summary>
    /// Gets the listings of a product for the account
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetListingsByProductAsync(int productId, int accountId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.ProductId == productId && listing.AccountId == accountId)
            .OrderBy(listing => listing.CombinationId).ThenBy(listing => listing.Id)
            .ToListAsync();
    }

    /// <summary>
    /// Inserts a listing
    /// </summary>
    public virtual async Task InsertListingAsync(KoganListing listing)
    {
        await _listingRepository.InsertAsync(listing);
    }

    /// <summary>
    /// Updates a listing
    /// </summary>
    public virtual async Task UpdateListingAsync(KoganListing listing)
    {
        listing.UpdatedOnUtc = DateTime.UtcNow;
        await _listingRepository.UpdateAsync(listing);
    }

    /// <summary>
    /// Deletes a listing
    /// </summary>
    public virtual async Task DeleteListingAsync(KoganListing listing)
    {
        await _listingRepository.DeleteAsync(listing);
    }

    /// <summary>
    /// Gets the published products that have no listing (nor skipped marker) for the account yet
    /// </summary>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(KoganAccount account, int maxCount)
    {
        var listed = _listingRepository.Table.Where(listing => listing.AccountId == account.Id).Select(listing => listing.ProductId);

        return await _productRepository.Table
            .Where(product => !product.Deleted && product.Published && !listed.Contains(product.Id))
            .OrderBy(product => product.Id).Select(product => product.Id).Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listings of the account waiting for a Kogan task
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetProcessingListingsAsync(int accountId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.KoganStatusId == (int)KoganListingStatus.Processing)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the pending listings and the failed ones whose retry is due
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetListingsToUploadAsync(int accountId, DateTime utcNow, int maxCount)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && (listing.KoganStatusId == (int)KoganListingStatus.Pending ||
                (listing.KoganStatusId == (int)KoganListingStatus.Error && listing.NextAttemptOnUtc <= utcNow)))
            .OrderBy(listing => listing.Id).Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listed rows to check for changed data: those marked changed first, then the longest unchecked
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetChangedListingsAsync(int accountId, int maxCount)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Exists && ListedStatusIds.Contains(listing.KoganStatusId))
            .OrderBy(listing => listing.DataHash != null).ThenBy(listing => listing.SubmittedOnUtc).ThenBy(listing => listing.Id)
            .Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listed rows whose status on Kogan is due to be read again
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetListingsToRefreshAsync(int accountId, DateTime submittedBeforeUtc, DateTime checkedBeforeUtc, int maxCount)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Exists &&
                ((listing.KoganStatusId == (int)KoganListingStatus.Submitted && listing.SubmittedOnUtc <= submittedBeforeUtc &&
                    (listing.LastStatusCheckUtc == null || listing.LastStatusCheckUtc < listing.SubmittedOnUtc)) ||
                (ListedStatusIds.Contains(listing.KoganStatusId) && (listing.LastStatusCheckUtc == null || listing.LastStatusCheckUtc <= checkedBeforeUtc))))
            .OrderBy(listing => listing.LastStatusCheckUtc).ThenBy(listing => listing.Id).Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets a page of the listed rows whose price and stock are kept in sync
    /// </summary>
    public virtual async Task<IList<KoganListing>> GetPriceStockListingsAsync(int accountId, int afterListingId, int pageSize)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Id > afterListingId && listing.Exists && ListedStatusIds.Contains(listing.KoganStatusId))
            .OrderBy(listing => listing.Id).Take(pageSize)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the listing counts per account and status (skipped product markers left out)
    /// </summary>
    public virtual async Task<IList<(int AccountId, KoganListingStatus Status, int Count)>> GetStatusCountsAsync()
    {
        return (await _listingRepository.Table.ToListAsync())
            .Where(listing => !IsSkippedProductMarker(listing))
            .GroupBy(listing => (listing.AccountId, listing.Status))
            .Select(group => (group.Key.AccountId, group.Key.Status, group.Count()))
            .ToList();
    }

    /// <summary>
    /// Gets the category maps of the account, by shop category
    /// </summary>
    public virtual async Task<IDictionary<int, KoganCategoryMap>> GetCategoryMapsAsync(int accountId)
    {
        return (await _categoryMapRepository.Table.Where(map => map.AccountId == accountId).ToListAsync())
            .ToDictionary(map => map.CategoryId);
    }

    /// <summary>
    /// Saves the Kogan category of a shop category; an empty category removes the mapping
    /// </summary>
    public virtual async Task SaveCategoryMapAsync(int accountId, int categoryId, string koganCategory, string koganCategoryName)
    {
        var map = await _categoryMapRepository.Table.FirstOrDefaultAsync(item => item.AccountId == accountId && item.CategoryId == categoryId);
        if (string.IsNullOrEmpty(koganCategory))
        {
            if (map != null)
                await _categoryMapRepository.DeleteAsync(map);
            return;
        }

        map ??= new KoganCategoryMap { AccountId = accountId, CategoryId = categoryId };
        map.KoganCategory = koganCategory;
        map.KoganCategoryName = koganCategoryName?.Trim();

        if (map.Id == 0)
            await _categoryMapRepository.InsertAsync(map);
        else
            await _categoryMapRepository.UpdateAsync(map);
    }

    /// <summary>
    /// Gets the category a shop category inherits: the mapping of its nearest mapped parent, else the account's default (from 0)
    /// </summary>
    public virtual async Task<(string Category, string CategoryName, int InheritedFromId)> GetInheritedCategoryAsync(KoganAccount account, int categoryId)
    {
        return await GetInheritedCategoryAsync(account, categoryId, await GetCategoryMapsAsync(account.Id));
    }

    /// <summary>
    /// Gets the Kogan category of a listing: its own, else the mapping of the product's categories
    /// (inherited from parent categories), else the account's default
    /// </summary>
    public virtual async Task<(string Category, string CategoryName)> GetEffectiveCategoryAsync(KoganAccount account, int productId, KoganListing listing)
    {
        if (listing?.CategoryOverride == true && !string.IsNullOrEmpty(listing.Category))
            return (listing.Category, null);

        var maps = await GetCategoryMapsAsync(account.Id);
        var categoryIds = (await _categoryService.GetProductCategoriesByProductIdAsync(productId, true))
            .OrderBy(item => item.DisplayOrder).Select(item => item.CategoryId).ToList();

        foreach (var categoryId in categoryIds)
        {
            if (maps.TryGetValue(categoryId, out var map))
                return (map.KoganCategory, map.KoganCategoryName);
        }

        foreach (var categoryId in categoryIds)
        {
            var (category, categoryName, inheritedFromId) = await GetInheritedCategoryAsync(account, categoryId, maps);
            if (inheritedFromId > 0)
                return (category, categoryName);
        }

        return (account.DefaultCategory, account.DefaultCategoryName);
    }

    #endregion
}
