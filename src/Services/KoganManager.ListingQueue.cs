using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents Kogan manager
/// </summary>
public partial class KoganManager
{
    #region Product eligibility and status

    /// <summary>
    /// Writes the marker that keeps a product already found ineligible from being reported
    /// again. Inserted once and never refreshed.
    /// </summary>
    protected virtual async Task SaveSkippedProductMarkerAsync(KoganAccount account, Product product, IList<string> errors)
    {
        var sku = $"{KoganDefaults.SkippedProductMarkerPrefix}{product.Id}";

        //the marker claims the product's primary key, so any real listing of the product wins
        if (await _listingService.GetListingAsync(account.Id, product.Id) is not null ||
            await _listingService.GetListingBySkuAsync(account.Id, sku) is not null)
        {
            return;
        }

        var utcNow = DateTime.UtcNow;
        await _listingService.InsertListingAsync(new()
        {
            AccountId = account.Id,
            ProductId = product.Id,
            CombinationId = 0,
            Sku = sku,
            Status = KoganListingStatus.Skipped,
            LastError = CommonHelper.EnsureMaximumLength(string.Join(" / ", errors) + " - list it on the store, then re-check products", 4000, null),
            CreatedOnUtc = utcNow,
            UpdatedOnUtc = utcNow
        });
    }

    /// <summary>
    /// Lifts a skipped marker when the product becomes eligible again. Only the marker
    /// is removed; a listing of any other status keeps it.
    /// </summary>
    protected virtual async Task DeleteSkippedProductMarkerAsync(KoganAccount account, int productId)
    {
        var skippedListing = await _listingService.GetListingAsync(account.Id, productId);

        if (KoganListingService.IsSkippedProductMarker(skippedListing))
            await _listingService.DeleteListingAsync(skippedListing);
    }

    #endregion

    #region Enqueueing

    /// <summary>
    /// Inserts or updates one listing row. Requeuing a listing resets it to pending; a listing
    /// that Kogan is actively processing is left alone.
    /// Returns the error message, rather than throwing, when another listing already owns the
    /// SKU in this Kogan account.
    /// </summary>
    protected virtual async Task<(KoganListing listing, string error)> SaveListingRowAsync(KoganAccount account, int productId, int combinationId, string sku, bool requeue)
    {
        var utcNow = DateTime.UtcNow;
        var listing = await _listingService.GetListingAsync(account.Id, productId, combinationId);

        if (listing is null)
        {
            var skuOwner = await _listingService.GetListingBySkuAsync(account.Id, sku);

            if (skuOwner is not null)
                return (null, $"SKU '{sku}' is already used by {GetProductLabel(skuOwner)}");

            listing = new()
            {
                AccountId = account.Id,
                ProductId = productId,
                CombinationId = combinationId,
                Sku = sku,
                Status = KoganListingStatus.Pending,
                CreatedOnUtc = utcNow,
                UpdatedOnUtc = utcNow
            };

            await _listingService.InsertListingAsync(listing);

            return (listing, null);
        }

        var changed = false;

        if (!listing.Exists && !string.Equals(listing.Sku, sku, StringComparison.InvariantCultureIgnoreCase))
        {
            //in case the SKU format changed, or a previous listing version left a different SKU behind
            var skuOwner = await _listingService.GetListingBySkuAsync(account.Id, sku);

            if (skuOwner is not null && skuOwner.Id != listing.Id)
                return (null, $"SKU '{sku}' is already used by {GetProductLabel(skuOwner)}");

            listing.Sku = sku;
            changed = true;
        }

        if (requeue && listing.Status != KoganListingStatus.Processing)
        {
            listing.Status = KoganListingStatus.Pending;
            listing.Attempts = 0;
            listing.NextAttemptOnUtc = null;
            listing.LastError = null;
            changed = true;
        }

        if (changed)
            await _listingService.UpdateListingAsync(listing);

        return (listing, null);
    }

    /// <summary>
    /// Queues one product - or each of its attribute combinations, when it has any - for
    /// upload. Ineligible products are reported rather than thrown: a manual or automatic
    /// run must submit the eligible ones and say why the others were left out.
    /// </summary>
    protected virtual async Task<(IList<KoganListing> listings, IList<string> errors)> EnqueueProductAsync(KoganAccount account, Product product, bool requeue)
    {
        var listings = new List<KoganListing>();
        var errors = new List<string>();

        var ineligibleReason = await GetIneligibilityReasonAsync(account, product);

        if (!string.IsNullOrEmpty(ineligibleReason))
        {
            errors.Add($"{product?.Name} (ID {product?.Id}): {ineligibleReason}");

            return (listings, errors);
        }

        var productName = $"{product.Name} (ID {product.Id})";
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);

        if (combinations.Count == 0)
        {
            var sku = _listingBuilder.GetSku(account, product);
            var skuError = ValidateSkuLength(sku, account);

            if (!string.IsNullOrEmpty(skuError))
            {
                errors.Add($"{productName}: {skuError}");

                return (listings, errors);
            }

            await DeleteSkippedProductMarkerAsync(account, product.Id);

            var (listing, rowError) = await SaveListingRowAsync(account, product.Id, 0, sku, requeue);

            if (listing is null)
                errors.Add($"{productName}: {rowError}");
            else
                listings.Add(listing);

            return (listings, errors);
        }

        await DeleteSkippedProductMarkerAsync(account, product.Id);

        foreach (var combination in combinations)
        {
            var sku = _listingBuilder.GetSku(account, product, combination);
            var skuError = ValidateSkuLength(sku, account);

            if (!string.IsNullOrEmpty(skuError))
            {
                errors.Add($"{productName} (Combination {combination.Id}): {skuError}");

                continue;
            }

            var (listing, rowError) = await SaveListingRowAsync(account, product.Id, combination.Id, sku, requeue);

            if (listing is null)
                errors.Add($"{productName} (Combination {combination.Id}): {rowError}");
            else
                listings.Add(listing);
        }

        return (listings, errors);
    }

    /// <summary>
    /// Queues the attribute combinations of a product that have no listing yet. Existing
    /// listings are left untouched.
    /// </summary>
    protected virtual async Task AddMissingCombinationListingsAsync(KoganAccount account, Product product)
    {
        var existingListings = await _listingService.GetListingsByProductAsync(product.Id, account.Id);
        var existing = existingListings.Select(listing => listing.CombinationId).ToHashSet();
        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        var errors = new List<string>();
        var added = 0;

        foreach (var combination in combinations.Where(combination => !existing.Contains(combination.Id)))
        {
            var sku = _listingBuilder.GetSku(account, product, combination);

            if (string.IsNullOrEmpty(sku) || sku.Length > KoganDefaults.MaxSkuLength)
            {
                errors.Add($"Combination {combination.Id}: SKU '{sku}' is empty or longer than {KoganDefaults.MaxSkuLength} characters");
                continue;
            }

            var (listing, rowError) = await SaveListingRowAsync(account, product.Id, combination.Id, sku, requeue: false);

            if (listing is null)
                errors.Add(rowError);
            else
                added++;
        }

        if (added > 0 || errors.Any())
        {
            var failed = errors.Any() ? $", {errors.Count} not queued" : string.Empty;

            await _logService.LogAsync(account, KoganLogType.Listing, errors.Any() ? KoganLogLevel.Warning : KoganLogLevel.Information,
                $"Attribute combinations of {product.Name}: queued {added} listing(s){failed}",
                errors.Any() ? string.Join(Environment.NewLine, errors) : null, productId: product.Id);
        }
    }

    /// <summary>
    /// Queues the products the account policy says should be listing. Products that yield
    /// no listing get a skipped marker.
    /// </summary>
    protected virtual async Task EnqueueAutomaticAsync(KoganAccount account)
    {
        var productIds = await _listingService.GetProductIdsToListAsync(account, KoganDefaults.AutoEnqueuePerRun);

        if (!productIds.Any())
            return;

        var queued = 0;
        var errors = new List<string>();

        foreach (var product in await _productService.GetProductsByIdsAsync(productIds.ToArray()))
        {
            var (listings, productErrors) = await EnqueueProductAsync(account, product, requeue: false);

            queued += listings.Any() ? 1 : 0;
            errors.AddRange(productErrors);

            if (!listings.Any())
                await SaveSkippedProductMarkerAsync(account, product, productErrors);
        }

        var failed = errors.Any() ? $", {errors.Count} not queued" : string.Empty;

        await _logService.LogAsync(account, KoganLogType.Listing, errors.Any() ? KoganLogLevel.Warning : KoganLogLevel.Information,
            $"Queued {queued} product(s) for automatic ANV upload{failed}", errors.Any() ? string.Join(Environment.NewLine, errors) : null);
    }

    #endregion

    #region Failure handling

    /// <summary>
    /// Records a failure and decides what happens to the listing: back to error state for a
    /// scheduled retry while attempts remain, or abandoned once they're exhausted.
    /// </summary>
    protected virtual async Task FailListingAsync(KoganAccount account, KoganListing listing, string error, string issues = null, string details = null)
    {
        var settings = await LoadSettingsAsync();
        var maxAttempts = Math.Max(1, settings.MaxAttempts);

        listing.Attempts++;
        listing.TaskId = null;
        listing.LastError = CommonHelper.EnsureMaximumLength(error, 4000, null);
        listing.LastIssues = issues;

        if (listing.Attempts >= maxAttempts)
        {
            listing.Status = KoganListingStatus.Abandoned;
            listing.NextAttemptOnUtc = null;
        }
        else
        {
            listing.Status = KoganListingStatus.Error;
            listing.NextAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(listing.Attempts));
        }

        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
            $"Listing '{listing.Sku}' failed (attempt {listing.Attempts}/{maxAttempts}): {error}", details,
            productId: listing.ProductId, sku: listing.Sku);
    }

    /// <summary>
    /// Marks a listing as not for the marketplace, so it is no longer submitted.
    /// </summary>
    protected virtual async Task SkipListingAsync(KoganAccount account, KoganListing listing, string reason)
    {
        listing.Status = KoganListingStatus.Skipped;
        listing.LastError = CommonHelper.EnsureMaximumLength(reason, 4000, null);
        listing.NextAttemptOnUtc = null;

        await _listingService.UpdateListingAsync(listing);

        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
            $"Listing '{listing.Sku}' is not for the marketplace and will not be submitted: {reason}", null, productId: listing.ProductId, sku: listing.Sku);
    }

    #endregion
}
