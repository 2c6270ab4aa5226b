/*
 * Builds price and stock updates for one Kogan account and sends them to Kogan. Listings come from
 * the caller or from paged queries, and each is compared with the price and stock Kogan last
 * accepted. Only changed values, or all values when forced, become entries, up to maxUpdates.
 * Entries are sent in fixed-size batches, then a rate-limited currency warning, a summary of
 * skipped listings and a completion count are logged.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Microsoft.Extensions.Configuration;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Infrastructure;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Orchestrates scheduled product and price/stock synchronisation against the Kogan.com API.
/// </summary>
public partial class KoganManager
{
    /// <summary>
    /// Pushes the latest prices and stock levels for the given (or all unsynced) listings.
    /// </summary>
    /// <param name="force">When true, uploads listings even if the value appears unchanged.</param>
    public virtual async Task SyncPriceStockAsync(KoganAccount account, KoganRunResult result,
        IList<KoganListing>? listings = null, bool force = false, int maxUpdates = int.MaxValue)
    {
        var pending = new List<PriceStockEntry>();
        var errors = new List<string>();
        string? currencyWarning = null;

        // An unrecognised account currency stops prices from being built for the whole run; stock
        // is still sent.
        if (account.UploadPrices &&
            await _currencyService.GetCurrencyByCodeAsync(account.CurrencyCode) is null)
            currencyWarning =
                $"The account currency code \"{account.CurrencyCode}\" was not recognised by this storefront.";

        var lastListingId = 0;

        // Pages continue after the highest listing id seen, starting from 0 on every call. Once
        // maxUpdates entries are pending the loop stops, and listings past the cap are checked
        // again on a later run.
        while (pending.Count < maxUpdates)
        {
            var page = listings ?? await _listingService.GetPriceStockListingsAsync(account.Id, lastListingId,
                KoganDefaults.PriceStockPageSize);

            if (!page.Any())
                break;

            lastListingId = page.Max(listing => listing.Id);

            // Products and combinations for the whole page are loaded in two queries. A listing
            // with combination id 0 finds no entry and gets a null combination.
            var productsById = (await _productService.GetProductsByIdsAsync(
                [.. page.Select(listing => listing.ProductId).Distinct()])).ToDictionary(product => product.Id);
            var combinationIds = page.Where(listing => listing.CombinationId > 0)
                .Select(listing => listing.CombinationId).Distinct().ToArray();
            var combinationsById = combinationIds.Any()
                ? (await _productAttributeCombinationRepository.Table
                    .Where(combination => combinationIds.Contains(combination.Id))
                    .ToListAsync()).ToDictionary(combination => combination.Id)
                : [];

            foreach (var listing in page)
            {
                if (pending.Count >= maxUpdates)
                    break;

                try
                {
                    productsById.TryGetValue(listing.ProductId, out var product);
                    combinationsById.TryGetValue(listing.CombinationId, out var combination);

                    decimal? price = null;
                    decimal? rrp = null;

                    if (account.UploadPrices && product != null && !product.Deleted && currencyWarning is null)
                    {
                        (price, var priceSkip) = await _listingBuilder.GetPriceAsync(account, product, combination);

                        // The skip reason is kept for the summary log and price stays null, so no
                        // price is sent for that listing.
                        if (!string.IsNullOrEmpty(priceSkip))
                        {
                            errors.Add($"{listing.Sku}: {priceSkip}");
                        }
                        else
                        {
                            rrp = await _listingBuilder.GetRrpAsync(account, product, price.Value);
                        }
                    }

                    int? stock = account.UploadStock
                        ? await _listingBuilder.GetStockAsync(account, product, combination, listing.CombinationId > 0)
                        : null;

                    // Example: last price 19.95 and current price 19.95 without force gives no
                    // price update. If stock moved from 4 to 3, only the stock is sent and
                    // OfferData is null.
                    var priceChanged = price.HasValue && (force || listing.LastPrice != price);
                    var stockChanged = stock.HasValue && (force || listing.LastStock != stock);

                    if (priceChanged || stockChanged)
                    {
                        pending.Add(new PriceStockEntry
                        {
                            Listing = listing,
                            Update = new ProductPriceStockUpdate
                            {
                                ProductSku = listing.Sku,
                                OfferData = priceChanged ? KoganListingBuilder.BuildOfferData(account, price.Value, rrp) : null,
                                Stock = stockChanged ? stock : null
                            },
                            Price = priceChanged ? price : null,
                            Stock = stockChanged ? stock : null
                        });
                    }
                }
                catch (Exception exception)
                {
                    // A failure for one listing is counted and logged, and the remaining listings
                    // still run.
                    result.Failed++;
                    await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Error,
                        $"Price/stock build failed for '{listing.Sku}': {exception.Message}",
                        exception.ToString(), productId: listing.ProductId, sku: listing.Sku);
                }
            }

            // An explicit listing set is processed once and never paged.
            if (listings is not null)
                break;
        }

        var prices = 0;
        var stocks = 0;

        foreach (var batch in pending.Chunk(KoganDefaults.StockPriceBatchSize))
        {
            var (batchPrices, batchStocks) = await SendPriceStockBatchAsync(account, batch.ToList(), result);

            prices += batchPrices;

            stocks += batchStocks;
        }

        // The currency warning is logged at most once a day per account, timed through
        // LastCurrencyWarningAt.
        if (!string.IsNullOrEmpty(currencyWarning) &&
            (!LastCurrencyWarningAt.TryGetValue(account.Id, out var lastWarning) ||
             lastWarning < DateTime.UtcNow.AddDays(-1)))
        {
            LastCurrencyWarningAt[account.Id] = DateTime.UtcNow;
            await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Warning, currencyWarning);
        }

        if (errors.Any())
        {
            // Only the first 500 skip reasons go into the details.
            await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Warning,
                $"{errors.Count} listing(s) skipped",
                string.Join(Environment.NewLine, errors.Take(500)));
        }

        if (prices > 0 || stocks > 0)
            await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Information,
                string.Format(CultureInfo.InvariantCulture,
                    "Price/stock run complete: {0} prices and {1} stock levels updated.", prices, stocks));
    }
}
