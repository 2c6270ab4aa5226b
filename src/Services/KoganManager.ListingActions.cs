/*
 * Runs the admin actions on chosen listings: refreshing them from Kogan, removing them, overriding
 * their category and linking products that already exist on Kogan to local products.
 * RefreshListingsNowAsync and RemoveListingsAsync first check the license, filter the rows, cap
 * them at the per-request limit and group them by account, then hand each group to the polling,
 * refresh or removal methods and add up the counts in one KoganRunResult.
 * LinkExistingProductsAsync pages through the seller's Kogan products under a lock and matches
 * each SKU to an existing listing row or a local product or combination, inserting rows where
 * needed. The static helpers at the end parse dates, sum quantities and build products for code
 * elsewhere in the manager.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Listing refresh

    public virtual async Task<KoganRunResult> RefreshListingsNowAsync(IList<int> listingIds)
    {
        var result = new KoganRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Processing rows are always kept so they can be polled; Submitted, Active and Inactive
        // rows are kept only when they exist on Kogan, and every other status is dropped.
        var rows = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => listing.Status switch
            {
                KoganListingStatus.Processing => true,
                KoganListingStatus.Submitted or KoganListingStatus.Active or KoganListingStatus.Inactive => listing.Exists,
                _ => false,
            })
            .Take(KoganDefaults.MaxRowsPerAdminRequest)
            .ToList();
        // Skipped counts every requested ID not kept, including IDs with no row, rows filtered out
        // and rows past the per-request cap; for example 60 IDs with 50 kept gives 10 skipped.
        result.Skipped = listingIds.Count - rows.Count;

        foreach (var (account, accountListings) in await GroupByAccountAsync(rows))
        {
            var processing = accountListings.Where(listing => listing.Status == KoganListingStatus.Processing).ToList();
            if (processing.Any())
            {
                result.Processed += processing.Count;
                result.Succeeded += processing.Count;
                // Rows still being processed are polled for their task result instead of being
                // read again, and the rest of the group is refreshed in one call.
                await PollProcessingListingsAsync(account, processing);
            }

            await RefreshListingRowsAsync(account, accountListings.Where(listing => listing.Status != KoganListingStatus.Processing).ToList(), result);
        }

        return result;
    }

    #endregion

    #region Listing removal

    public virtual async Task<KoganRunResult> RemoveListingsAsync(IList<int> listingIds)
    {
        var result = new KoganRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Rows already removed and skipped-product markers are left out, so neither is counted as
        // processed.
        var rows = (await _listingService.GetListingsByIdsAsync(listingIds))
            .Where(listing => listing.Status != KoganListingStatus.Removed && !KoganListingService.IsSkippedProductMarker(listing))
            .Take(KoganDefaults.MaxRowsPerAdminRequest)
            .ToList();
        result.Skipped = listingIds.Count - rows.Count;

        foreach (var (account, accountListings) in await GroupByAccountAsync(rows))
        {
            // A row that was never created on Kogan needs no remote call; it is marked Removed
            // locally, with its task and next retry time cleared.
            foreach (var row in accountListings.Where(listing => !listing.Exists))
            {
                result.Processed++;
                result.Succeeded++;
                row.Status = KoganListingStatus.Removed;
                row.TaskId = null;
                row.NextAttemptOnUtc = null;
                await _listingService.UpdateListingAsync(row);
            }

            var removable = accountListings.Where(listing => listing.Exists).ToList();
            // Rows that exist are counted as processed here, and RemoveListingRowsAsync records
            // how each of them turned out in the same result.
            result.Processed += removable.Count;
            if (!removable.Any())
            {
                continue;
            }

            await RemoveListingRowsAsync(account, removable, result);
        }

        return result;
    }

    #endregion

    #region Category

    public virtual async Task<int> SetCategoryAsync(int accountId, int productId, string category)
    {
        // After normalizing, an empty category clears the override so the listing goes back to its
        // default category, while any other value sets it as an override.
        category = KoganListingService.NormalizeCategory(category);
        var rows = (await _listingService.GetListingsByProductAsync(productId, accountId))
            .Where(listing => !KoganListingService.IsSkippedProductMarker(listing))
            .ToList();
        foreach (var row in rows)
        {
            row.CategoryOverride = !string.IsNullOrEmpty(category);
            row.Category = category;
            // Clearing DataHash stops the unchanged-data check in ProcessListingsAsync from
            // matching the hash of the last build.
            row.DataHash = null;
            await _listingService.UpdateListingAsync(row);
        }

        // The count covers every listing row of the product in the account, skipped-product
        // markers excepted.
        return rows.Count;
    }

    #endregion

    #region Linking

    /// <summary>
    /// Returns the numbers of linked, already linked and unmatched SKUs, plus an error message when
    /// the run stopped early.
    /// </summary>
    public virtual async Task<(int Linked, int AlreadyLinked, int Unknown, string Error)> LinkExistingProductsAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null || !KoganAccountService.HasCredentials(account))
        {
            return (0, 0, 0, "Účet nemá uložený klíč API.");
        }

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            return (0, 0, 0, licenseError);
        }

        // The lock keeps two linking runs from overlapping; it is only taken after the checks
        // above, so an early return never holds it.
        if (!await _linkingLock.WaitAsync(KoganDefaults.ManualRunWait))
        {
            return (0, 0, 0, "Jiný job obchodu právě běží. Zkuste to za minutu.");
        }

        var linked = 0;
        var already = 0;
        var unknown = 0;
        var lines = new List<string>();
        string? error = null;
        try
        {
            string? cursor = null;
            // Pages are read until Kogan returns no next cursor or the per-click page limit is
            // reached, so a large catalogue may need several clicks.
            for (var page = 1; page <= KoganDefaults.MaxLinkPagesPerClick; page++)
            {
                var response = await _koganHttpClient.GetProductsAsync(account, includeListingDetails: true, size: KoganDefaults.ProductsPageSize, cursor: cursor);
                if (!response.IsSuccess)
                {
                    error = response.Error;
                    await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
                        "Spárování produktů Kogan se nepodařilo načíst: " + response.Error, response.FormatDetails());
                    break;
                }

                // Listing rows for the page's SKUs are loaded in one query and indexed by SKU
                // ignoring case; when two rows share a SKU only the first is used.
                var details = response.Data!.Body?.Results ?? [];
                var rowsBySku = (await _listingService.GetListingsBySkusAsync(account.Id, details.Select(item => item.ProductSku).ToList()))
                    .GroupBy(row => row.Sku, StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var detail in details)
                {
                    var sku = detail.ProductSku?.Trim();
                    // Blank SKUs and SKUs longer than the local limit cannot be stored, so they
                    // are counted as unknown and noted in the log details.
                    if (string.IsNullOrEmpty(sku) || sku.Length > KoganDefaults.MaxSkuLength)
                    {
                        unknown++;
                        lines.Add($"SKU '{detail.ProductSku}' nejde spárovat (prázdný nebo delší než {KoganDefaults.MaxSkuLength} znaků).");
                        continue;
                    }

                    // A row already known by its SKU is counted as already linked when it exists
                    // on Kogan, and is otherwise linked to the remote product.
                    if (rowsBySku.TryGetValue(sku, out var knownRow))
                    {
                        if (knownRow.Exists)
                        {
                            already++;
                        }
                        else
                        {
                            LinkListingRow(account, knownRow, detail);
                            await _listingService.UpdateListingAsync(knownRow);
                            linked++;
                        }

                        continue;
                    }

                    // With no row for the SKU, a local product or attribute combination with that
                    // SKU is looked up.
                    var (product, combination) = await GetProductAsync(account, sku);
                    if (product is null)
                    {
                        unknown++;
                        lines.Add($"SKU '{sku}' ({detail.ProductTitle}) se nepodařilo najít mezi produkty (nebo varianty) v obchodě.");
                        continue;
                    }

                    var row = await _listingService.GetListingAsync(account.Id, product.Id, combination?.Id ?? 0);
                    // A skipped-product marker for the same product and combination is deleted so
                    // that a real listing row can take its place.
                    if (KoganListingService.IsSkippedProductMarker(row))
                    {
                        await _listingService.DeleteListingAsync(row!);
                        row = null;
                    }
                    if (row is not null)
                    {
                        if (row.Exists)
                        {
                            already++;
                            lines.Add($"SKU '{sku}' je již spárované s produktem {product.Id} (SKU {row.Sku}");
                        }
                        else
                        {
                            // The remote SKU replaces the row's own, and the dictionary is updated
                            // so a repeat of this SKU later on the same page takes the known-row
                            // branch.
                            row.Sku = sku;
                            LinkListingRow(account, row, detail);
                            await _listingService.UpdateListingAsync(row);
                            rowsBySku[sku] = row;
                            linked++;
                        }

                        continue;
                    }

                    var now = DateTime.UtcNow;
                    // With no row at all, a new one is created for the product or combination and
                    // linked before it is inserted.
                    row = new KoganListing
                    {
                        AccountId = account.Id,
                        ProductId = product.Id,
                        CombinationId = combination?.Id ?? 0,
                        Sku = sku,
                        CreatedOnUtc = now,
                        UpdatedOnUtc = now,
                    };
                    LinkListingRow(account, row, detail);
                    await _listingService.InsertListingAsync(row);
                    rowsBySku[sku] = row;
                    linked++;
                }

                // The cursor for the next page is read from the query string of the Next link.
                cursor = KoganHttpClient.GetQueryValue(response.Data.Body?.Next, "cursor");
                if (string.IsNullOrEmpty(cursor))
                {
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            // An exception ends the run but keeps the counts so far, which are still logged and
            // returned below.
            error = exception.Message;
            await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error, "Spárování produktů Kogan selhalo na chybě: " + exception.Message, exception.ToString());
        }
        finally
        {
            // The lock is released even when a page fails or throws.
            _linkingLock.Release();
        }

        // The summary is always logged, as a warning when any SKU went unmatched, with at most
        // 1000 detail lines.
        await _logService.LogAsync(account, KoganLogType.Listing, unknown > 0 ? KoganLogLevel.Warning : KoganLogLevel.Information,
            $"Spárování: spárováno {linked}, již spárováno {already}, nenalezeno {unknown}.",
            lines.Any() ? string.Join(Environment.NewLine, lines.Take(1000)) : null);
        return (linked, already, unknown, error);
    }

    #endregion

    protected static DateTime? ParseDate(string? value)
    {
        // A value without an offset is taken as UTC and a value with one is converted to UTC; null
        // or unparseable text gives null.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var date) ? date.UtcDateTime : null;
    }

    protected static bool IsValidOrderProduct(Product product)
    {
        // Order lines only need a simple, non-deleted product; the published, visibility and store
        // checks for listing do not apply.
        return product is not null && !product.Deleted && product.ProductType == ProductType.SimpleProduct;
    }

    /// <summary>
    /// A null address counts as having none; a last name or a first address line is enough for an
    /// address to count.
    /// </summary>
    protected static bool HasAddress(KoganAddress address) => !string.IsNullOrWhiteSpace(address?.LastName) || !string.IsNullOrWhiteSpace(address?.AddressLine1);

    protected static Dictionary<string, int> SumByLine(IEnumerable<(string, int)> lines)
    {
        // Blank keys are dropped, keys are trimmed and grouped ignoring case, and negative
        // quantities count as zero; for example ("ab", 2), (" AB ", 3) and ("ab", -1) give ab = 5.
        return lines.Where(line => !string.IsNullOrWhiteSpace(line.Item1))
            .GroupBy(line => line.Item1.Trim(), StringComparer.InvariantCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(line => Math.Max(0, line.Item2)), StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Builds a hidden simple product with no stock tracking, its SKU and name cut to 400
    /// characters and order quantities from 1 to 10000.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400)!,
            Name = CommonHelper.EnsureMaximumLength(name, 400)!,
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now,
        };
    }
}
