/*
 * Delists listings from Kogan, runs the scheduled upload pass for each active account, and lets an
 * admin queue products or push chosen listings or a single product at once. `_manualRunSemaphore`
 * is shared by `UploadListingsAsync` and `UploadListingsNowAsync`, so only one of those runs at a
 * time; `EnqueueProductsAsync` does not take it. `UploadProductNowAsync` chains the two admin
 * paths: it first queues the product with requeue, then uploads every listing of it that is not
 * removed. Delisting reuses the update endpoint with a delist payload per SKU and reads per-SKU
 * errors the same way a submission does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Methods

    /// <summary>
    /// Sends delist updates in chunks of `UploadBatchSize`. When Kogan answers with a pending task,
    /// the task is awaited and, if final, its response replaces the original so its errors are the
    /// ones read. A task that does not finish counts the whole chunk as Skipped and leaves its rows
    /// untouched for a later run. A pending answer with no parsable task id falls through and is
    /// judged by the original response.
    /// </summary>
    protected virtual async Task RemoveListingRowsAsync(KoganAccount account, IList<KoganListing> listings, KoganRunResult result)
    {
        foreach (var chunk in listings.Chunk(KoganDefaults.UploadBatchSize))
        {
            var response = await _koganHttpClient.UpdateProductsAsync(account,
                chunk.Select(listing => KoganListingBuilder.BuildDelist(account, listing.Sku)).ToList());

            if (response.IsSuccess && KoganHttpClient.IsPending(response.Data))
            {
                var taskId = KoganHttpClient.GetTaskIdFromUrl(response.Data.PendingUrl);
                if (!string.IsNullOrEmpty(taskId))
                {
                    var taskResponse = await _koganHttpClient.WaitForTaskAsync(account, taskId);
                    if (IsFinalTaskResponse(taskResponse))
                        response = taskResponse;
                    else
                    {
                        result.Skipped += chunk.Length;
                        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                            $"Delisting of {chunk.Length} listing(s) did not finish; Kogan task {taskId} may still be processing.",
                            response.FormatDetails(), 0, 0, taskId);
                        continue;
                    }
                }
            }

            var details = response.FormatDetails();

            // A failed request only records `LastError`; status, attempts and retry time stay as
            // they were, so the rows are not scheduled for retry here.
            if (!response.IsSuccess)
            {
                foreach (var listing in chunk)
                {
                    result.Failed++;
                    listing.LastError = CommonHelper.EnsureMaximumLength($"Delist request failed: {response.Error}", 4000);
                    await _listingService.UpdateListingAsync(listing);
                }

                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
                    $"{chunk.Length} listing(s) failed the delist request: {response.Error}", details);
                continue;
            }

            var errors = response.Data.Body?.Errors ?? new List<ProductError>();
            foreach (var listing in chunk)
            {
                // An error with no SKU is applied to every listing in the chunk, so a single
                // unattributed error fails all of them.
                var relevantErrors = errors.Where(error =>
                    string.IsNullOrWhiteSpace(error.ProductSku) || IsSameSku(error.ProductSku, listing)).ToList();
                if (relevantErrors.Any())
                {
                    result.Failed++;
                    var message = string.Join("; ", relevantErrors.Select(item => FlattenMessages(item.Errors)));
                    listing.LastError = CommonHelper.EnsureMaximumLength($"Delist request failed: {message}", 4000);
                    listing.LastIssues = SerializeIssues(relevantErrors);
                    await _listingService.UpdateListingAsync(listing);
                    await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
                        $"Listing {listing.Sku} could not be delisted: {message}", details, productId: listing.ProductId, sku: listing.Sku);
                    continue;
                }

                // A delisted row drops its hash, last price and stock, issues and attempt count,
                // so nothing from its listed life carries over if it is queued again.
                listing.Status = KoganListingStatus.Removed;
                listing.TaskId = null;
                listing.DataHash = null;
                listing.LastPrice = null;
                listing.LastStock = null;
                listing.LastError = null;
                listing.LastIssues = null;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                await _listingService.UpdateListingAsync(listing);

                result.Succeeded++;
                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Information,
                    $"Listing {listing.Sku} delisted from {account.CurrencyCode}.", details, productId: listing.ProductId, sku: listing.Sku);

                // The product is also disabled on Kogan only when the account allows automatic
                // disabling.
                if (account.CanDisableProducts)
                    await SetEnabledAsync(account, listing, false);
            }
        }
    }

    /// <summary>
    /// Listings whose account is not among the active accounts are left out entirely, without being
    /// counted anywhere in the caller's result.
    /// </summary>
    protected virtual async Task<IList<(KoganAccount Account, IList<KoganListing> Listings)>> GroupByAccountAsync(IList<KoganListing> listings)
    {
        var groups = new List<(KoganAccount Account, IList<KoganListing> Listings)>();
        var activeAccounts = (await GetActiveAccountsAsync())
            .ToDictionary(account => account.Id);

        foreach (var group in listings.GroupBy(listing => listing.AccountId))
        {
            if (!activeAccounts.TryGetValue(group.Key, out var account))
                continue;

            groups.Add((account, group.ToList()));
        }

        return groups;
    }

    /// <summary>
    /// Adopts what Kogan reports for a row found there. The GTIN falls back to the row's own value
    /// when normalising Kogan's gives null, and is cut to 20 characters. The price is read only
    /// from the offer in the account's currency and becomes null when there is none.
    /// </summary>
    protected static void LinkListingRow(KoganAccount account, KoganListing row, ProductReadDetail detail)
    {
        var now = DateTime.UtcNow;
        row.Exists = true;

        row.Gtin = CommonHelper.EnsureMaximumLength(
            KoganListingBuilder.NormalizeGtin(detail.ProductGtin) ?? row.Gtin, 20);

        // Only adopt the marketplace's category when it was never set explicitly here.
        if (!row.CategoryOverride)
            row.Category = CommonHelper.EnsureMaximumLength(detail.Category?.Trim(), 255);

        SetListedStatus(row, detail);
        row.LastPrice = detail.OfferData != null &&
                        detail.OfferData.TryGetValue(account.CurrencyCode, out var price) && price != null
            ? KoganListingBuilder.ParseMoney(price.Price)
            : null;
        row.LastStock = detail.Stock;
        row.DataHash = null;
        row.TaskId = null;
        row.LastIssues = null;
        row.Attempts = 0;
        row.NextAttemptOnUtc = null;
        row.LastStatusCheckUtc = now;
        row.SubmittedOnUtc = now;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// With `waitForRun` false the semaphore is tried with a zero timeout, so a concurrent run
    /// makes this return `IsBusy` at once instead of waiting. The licence check sits inside the try
    /// so the semaphore is always released.
    /// </summary>
    public virtual async Task<KoganRunResult> UploadListingsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new KoganRunResult();
        if (!await _manualRunSemaphore.WaitAsync(waitForRun ? KoganDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseMessage = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseMessage))
            {
                result.Errors.Add(licenseMessage);
                return result;
            }

            var settings = await LoadSettingsAsync();
            var accounts = await GetActiveAccountsAsync(accountId);
            foreach (var account in accounts)
            {
                try
                {
                    // Processing listings are polled before anything is queued or uploaded. Each
                    // account's exceptions are caught below, so one failing account does not stop
                    // the others.
                    await PollProcessingListingsAsync(account, await _listingService.GetProcessingListingsAsync(account.Id));
                    if (account.ListingMode == ListingMode.Automatic)
                        await EnqueueAutomaticAsync(account);

                    // A `ListingsPerRun` of zero or less is raised to 1. Example: limit 50 with 30
                    // listings due leaves room for up to 20 changed listings in the second pass.
                    var limit = Math.Max(1, settings.ListingsPerRun);
                    var changed = await _listingService.GetListingsToUploadAsync(account.Id, DateTime.UtcNow, limit);
                    await ProcessListingsAsync(account, changed, result, false);

                    if (changed.Count < limit)
                    {
                        var more = await _listingService.GetChangedListingsAsync(account.Id, limit - changed.Count);
                        await ProcessListingsAsync(account, more, result, false);
                    }

                    // Re-read statuses of rows whose uploads were accepted long ago.
                    var refreshTime = DateTime.UtcNow;
                    // Picks rows submitted before now minus `SubmittedRefreshDelay` and last
                    // checked before now minus `StatusRefreshInterval`, capped at
                    // `StatusRefreshPerRun`. A throwaway result keeps refresh counts out of the
                    // returned totals.
                    var stale = await _listingService.GetListingsToRefreshAsync(
                            account.Id,
                            refreshTime.Add(-KoganDefaults.SubmittedRefreshDelay),
                            refreshTime.Add(-KoganDefaults.StatusRefreshInterval),
                            KoganDefaults.StatusRefreshPerRun);

                    if (stale.Any())
                        await RefreshListingRowsAsync(account, stale, new KoganRunResult());
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
                        $"Upload run failed for {account.Name}: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _manualRunSemaphore.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues with requeue on, so existing listings of these products go back to pending with
    /// attempts cleared. Unlike the automatic path, no skipped marker is written for products that
    /// yield nothing.
    /// </summary>
    public virtual async Task<(int Queued, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account == null)
            return (0, new List<string> { "Account was not found." });

        var queued = 0;
        var errors = new List<string>();

        var products = await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray());

        foreach (var product in products)
        {
            var (listings, listingErrors) = await EnqueueProductAsync(account, product, true);
            // `Queued` counts products, not listings. Example: a product with three combinations
            // where one SKU clashes adds 1 here and one error.
            queued += listings.Any() ? 1 : 0;
            errors.AddRange(listingErrors);
        }

        if (errors.Any())
            await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                $"{errors.Count} product(s) could not be queued.", string.Join(Environment.NewLine, errors));

        return (queued, errors);
    }

    /// <summary>
    /// Skipped markers and listings Kogan is still processing are excluded. Requested ids that
    /// match no listing also end up in Skipped.
    /// </summary>
    public virtual async Task<KoganRunResult> UploadListingsNowAsync(IList<int> listingIds)
    {
        var result = new KoganRunResult();

        var all = await _listingService.GetListingsByIdsAsync(listingIds);
        var listings = all.Where(listing => !KoganListingService.IsSkippedProductMarker(listing)
                && listing.Status != KoganListingStatus.Processing)
            .ToList();

        // The reset to pending happens before the row limit, licence and busy checks. A request
        // turned away below still leaves these rows pending for the scheduled run.
        foreach (var listing in listings)
        {
            listing.Status = KoganListingStatus.Pending;
            listing.Attempts = 0;
            listing.NextAttemptOnUtc = null;
            await _listingService.UpdateListingAsync(listing);
        }

        result.Skipped = listingIds.Count - listings.Count;
        if (!listings.Any())
            return result;

        // Above `MaxRowsPerAdminRequest` nothing is uploaded and every requested id is reported as
        // skipped.
        if (listings.Count > KoganDefaults.MaxRowsPerAdminRequest)
        {
            result.Skipped = listingIds.Count;
            return result;
        }

        var licenseMessage = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseMessage))
        {
            result.Errors.Add(licenseMessage);
            return result;
        }

        // Unlike the scheduled run, this waits up to `ManualRunWait` for a run in progress before
        // reporting busy.
        if (!await _manualRunSemaphore.WaitAsync(KoganDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var group in await GroupByAccountAsync(listings))
            {
                await ProcessListingsAsync(group.Account, group.Listings, result, true);
            }
        }
        finally
        {
            _manualRunSemaphore.Release();
        }

        return result;
    }

    /// <summary>
    /// Queue errors such as an ineligible product or a SKU clash do not stop the upload. Every
    /// non-removed listing of the product is passed on, including ones the queue step left alone,
    /// and the queue errors are appended to the upload result.
    /// </summary>
    public virtual async Task<KoganRunResult> UploadProductNowAsync(int accountId, int productId)
    {
        var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });

        var listings = (await _listingService.GetListingsByProductAsync(productId, accountId))
            .Where(listing => listing.Status != KoganListingStatus.Removed)
            .ToList();

        var result = await UploadListingsNowAsync(listings.Select(listing => listing.Id).ToList());
        foreach (var error in errors)
            result.Errors.Add(error);

        return result;
    }

    #endregion
}
