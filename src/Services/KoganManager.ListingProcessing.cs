/*
 * Turns a batch of one account's listings into Kogan submissions. Store, products and attribute
 * combinations are loaded in bulk, then each listing, in product and Id order, is checked for
 * eligibility and built; it then ends up skipped, kept listed, failed, left untouched as
 * unchanged, or prepared for upload, and an exception only fails that listing. Prepared listings
 * that are new go through a lookup first, and existing ones have their payload recast as an update
 * with price and stock removed when the account does not upload them. New listings are sent before
 * existing ones, in per-product chunks that are halved for accounts in ReducedBatchAccounts.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    public async Task ProcessListingsAsync(Domain.KoganAccount account, IList<KoganListing> listings, KoganRunResult result, bool fromAdmin = false)
    {
        if (!listings.Any())
            return;

        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        // Products missing from this lookup come out as null below, and
        // GetIneligibilityReasonAsync reports them as deleted.
        var products = (await _productService.GetProductsByIdsAsync(listings.Select(listing => listing.ProductId).Distinct().ToArray()))
            .ToDictionary(product => product.Id);
        var combinationIds = listings
            .Where(listing => listing.CombinationId > 0)
            .Select(listing => listing.CombinationId)
            .Distinct()
            .ToArray();
        var combinations = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table
                .Where(combination => combinationIds.Contains(combination.Id))
                .ToListAsync())
                .ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        var prepared = new List<PreparedListing>();
        var loadedProductIds = new HashSet<int>();
        foreach (var listing in listings.OrderBy(listing => listing.ProductId).ThenBy(listing => listing.Id))
        {
            result.Processed++;

            try
            {
                if (KoganListingService.IsSkippedProductMarker(listing))
                {
                    // A skipped-product marker keeps its saved reason, or gets the generic one
                    // when it has none.
                    await SkipListingAsync(account, listing, listing.LastError ?? "no eligible attribute combination");
                    result.Skipped++;
                    continue;
                }

                var product = products.GetValueOrDefault(listing.ProductId);
                var combination = combinations.GetValueOrDefault(listing.CombinationId);
                var reason = await GetIneligibilityReasonAsync(account, product);

                if (string.IsNullOrEmpty(reason) && listing.CombinationId > 0 && combination is null)
                    reason = "attribute combination no longer exists";

                // A listing for the whole product is refused once the product has attribute
                // combinations; at this point the product is known to exist because the
                // eligibility check passed.
                if (string.IsNullOrEmpty(reason) && listing.CombinationId == 0 &&
                    (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).Any())
                    reason = "product has manageable attribute combinations";

                KoganBuildResult build = null;
                if (string.IsNullOrEmpty(reason))
                {
                    // The set makes sure missing combination rows are added only once for each
                    // product in a run.
                    if (listing.CombinationId > 0 && loadedProductIds.Add(product.Id))
                        await AddMissingCombinationListingsAsync(account, product);

                    var (category, _) = await _listingService.GetEffectiveCategoryAsync(account, product.Id, listing);
                    build = await _listingBuilder.BuildProductAsync(new KoganListingContext
                    {
                        Account = account,
                        Store = store,
                        Listing = listing,
                        Product = product,
                        Combination = combination,
                        Category = category
                    }, listing.Exists);
                    reason = build.Reason;
                }

                if (!string.IsNullOrEmpty(reason))
                {
                    // A listing that exists on Kogan is kept listed with the reason, while one
                    // never created is skipped.
                    if (listing.Exists)
                        await KeepListedAsync(account, listing, reason, fromAdmin);
                    else
                        await SkipListingAsync(account, listing, reason);

                    result.Skipped++;
                    continue;
                }

                if (!string.IsNullOrEmpty(build.Error))
                {
                    result.Failed++;
                    await FailListingAsync(account, listing, build.Error, null, null);
                    continue;
                }

                // In scheduled runs, a listed row whose new build hash equals the stored hash is
                // not sent again; only its submitted time is updated. Admin runs always resubmit.
                if (!fromAdmin && listing.Status is KoganListingStatus.Submitted or KoganListingStatus.Active or KoganListingStatus.Inactive &&
                    string.Equals(listing.DataHash, build.Hash, StringComparison.InvariantCultureIgnoreCase))
                {
                    listing.SubmittedOnUtc = DateTime.UtcNow;
                    await _listingService.UpdateListingAsync(listing);
                    result.Skipped++;
                    continue;
                }

                prepared.Add(new PreparedListing { Listing = listing, Build = build });
            }
            catch (Exception exception)
            {
                result.Failed++;
                await FailListingAsync(account, listing, exception.Message, null, exception.ToString());
            }
        }

        // Only new listings are looked up, and any listing the lookup reports as failed is counted
        // as failed and taken out of the upload.
        var lookupFailed = await LookupListingsAsync(account, prepared
            .Where(item => !item.Listing.Exists)
            .Select(item => item.Listing)
            .ToList());

        foreach (var item in prepared.Where(item => lookupFailed.Contains(item.Listing)).ToList())
        {
            result.Failed++;
            prepared.Remove(item);
        }

        // Builds for listings that exist are recast as ProductUpdate by a JSON round trip with the
        // client's settings, so members the update type lacks are dropped.
        foreach (var item in prepared.Where(item => item.Listing.Exists && item.Build.Product is not ProductUpdate))
        {
            var product = JsonConvert.DeserializeObject<ProductUpdate>(
                JsonConvert.SerializeObject(item.Build.Product, KoganHttpClient.SerializerSettings),
                KoganHttpClient.SerializerSettings);

            // When the account does not upload prices or stock, they are cleared both from the
            // payload and from the build values.
            if (!account.UploadPrices)
            {
                product.OfferData = null;
                item.Build.Price = null;
            }
            if (!account.UploadStock)
            {
                product.Stock = null;
                item.Build.Stock = null;
            }

            item.Build.Product = product;
        }

        // Accounts in ReducedBatchAccounts get half the usual batch size, rounded down by integer
        // division; a size of 101 would become 50.
        var uploadBatchSize = ReducedBatchAccounts.ContainsKey(account.Id) ? KoganDefaults.UploadBatchSize / 2 : KoganDefaults.UploadBatchSize;

        // the existing listings are taken before the creates mark theirs as existing
        var existing = prepared.Where(item => item.Listing.Exists).ToList();

        foreach (var chunk in ChunkByProduct(prepared.Where(item => !item.Listing.Exists).ToList(), uploadBatchSize))
            await SubmitBatchAsync(account, chunk, false, fromAdmin, result);

        foreach (var chunk in ChunkByProduct(existing, uploadBatchSize))
            await SubmitBatchAsync(account, chunk, true, fromAdmin, result);
    }
}
