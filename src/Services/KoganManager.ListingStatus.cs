/*
 * Keeps Kogan listing rows in step with Kogan after submissions: it polls outstanding tasks for
 * listings still being processed, re-checks published listings against the product lookup in
 * batches, and switches a product's enabled flag. Each path calls the Kogan HTTP client, saves
 * changed rows through the listing service and records outcomes through the log service. Listings
 * submitted within SubmissionProcessingTime get a grace period before they are failed or marked
 * removed, using SubmittedOnUtc or, when that is null, UpdatedOnUtc.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Methods

    /// <summary>
    /// Listings with no task id are reset to Pending and saved. Final task responses go to
    /// ApplyTaskResultAsync. A failed lookup logs a warning and leaves its rows unchanged. A
    /// successful but non-final response fails only the rows older than the grace period.
    /// </summary>
    protected virtual async Task PollProcessingListingsAsync(KoganAccount account, IList<KoganListing> listings)
    {
        var result = new KoganRunResult();
        // A null TaskId is mapped to empty, so null and empty ids fall into one group and reach
        // the Pending branch.
        foreach (var group in listings.GroupBy(listing => listing.TaskId ?? string.Empty))
        {
            var rows = group.ToList();
            if (string.IsNullOrEmpty(group.Key))
            {
                foreach (var listing in rows)
                {
                    listing.Status = KoganListingStatus.Pending;
                    await _listingService.UpdateListingAsync(listing);
                }
                continue;
            }

            var response = await _koganHttpClient.GetTaskAsync(account, group.Key);
            if (IsFinalTaskResponse(response))
            {
                await ApplyTaskResultAsync(account, rows, response, group.Key, result);
                continue;
            }
            if (!response.IsSuccess)
            {
                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                    $"Task {group.Key} could not be refreshed: {response.Error}", response.FormatDetails(),
                    sku: group.Key);
                continue;
            }

            // If SubmissionProcessingTime were 30 minutes and it is now 12:00, the limit is 11:30.
            // A row submitted at 11:20 is failed, and one submitted at 11:40 is left waiting.
            var limit = DateTime.UtcNow.Add(-KoganDefaults.SubmissionProcessingTime);
            foreach (var listing in rows.Where(listing => (listing.SubmittedOnUtc ?? listing.UpdatedOnUtc) < limit))
            {
                // The stored hash, price and stock are cleared so that no record of the last
                // submitted values survives the failure.
                listing.DataHash = null;
                listing.LastPrice = null;
                listing.LastStock = null;
                await FailListingAsync(account, listing, $"Kogan task {group.Key} is not visible on the task endpoint.", null,
                    response.FormatDetails());
            }
        }
    }

    /// <summary>
    /// SKUs are looked up in chunks of ProductLookupBatchSize. Each listing adds exactly one to
    /// Processed, and also one to exactly one of Failed, Skipped or Succeeded.
    /// </summary>
    protected virtual async Task RefreshListingRowsAsync(KoganAccount account, IList<KoganListing> listings,
        KoganRunResult result)
    {
        foreach (var chunk in listings.Chunk(KoganDefaults.ProductLookupBatchSize))
        {
            var response = await _koganHttpClient.GetProductsAsync(account, chunk.Select(listing => listing.Sku).ToList());
            if (!response.IsSuccess)
            {
                // When the whole request fails, every listing in the chunk counts as failed, and
                // nothing is saved, not even LastStatusCheckUtc.
                result.Processed += chunk.Length;
                result.Failed += chunk.Length;
                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Error,
                    $"Kogan could not check {chunk.Length} published listings: {response.Error}", response.FormatDetails());
                continue;
            }

            var details = response.FormatDetails();
            // A missing body yields no results, so every listing in the chunk takes the no-match
            // branch.
            var results = response.Data.Body?.Results ?? [];
            var now = DateTime.UtcNow;
            foreach (var listing in chunk)
            {
                result.Processed++;
                var previousStatus = listing.Status;
                var match = results.FirstOrDefault(item => IsSameSku(item.ProductSku, listing));
                listing.LastStatusCheckUtc = now;
                if (match == null)
                {
                    // A Submitted listing still inside the grace window is saved only for its new
                    // LastStatusCheckUtc and is counted as skipped.
                    if (listing.Status == KoganListingStatus.Submitted &&
                        (listing.SubmittedOnUtc ?? listing.UpdatedOnUtc) > now.Add(-KoganDefaults.SubmissionProcessingTime))
                    {
                        await _listingService.UpdateListingAsync(listing);
                        result.Skipped++;
                        continue;
                    }

                    listing.Exists = false;
                    listing.DataHash = null;
                    listing.LastPrice = null;
                    listing.LastStock = null;
                    // A Submitted listing past the window is a failed submission. Any other status
                    // means a product that was listed has vanished, so it is marked Removed and
                    // counted as a success.
                    if (listing.Status == KoganListingStatus.Submitted)
                    {
                        result.Failed++;
                        await FailListingAsync(account, listing, "Kogan did not include this SKU in the task results.",
                            null, details);
                    }
                    else
                    {
                        listing.Status = KoganListingStatus.Removed;
                        listing.LastError = "Kogan no longer has this product for the listing SKU.";
                        await _listingService.UpdateListingAsync(listing);
                        result.Succeeded++;
                        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                            $"Product {listing.Sku} no longer exists on Kogan.", details, productId: listing.ProductId,
                            sku: listing.Sku);
                    }

                    continue;
                }

                SetListedStatus(listing, match);
                await _listingService.UpdateListingAsync(listing);
                result.Succeeded++;
                // A log entry is written only when the status changed. Active is logged at
                // Information and other statuses at Warning, with LastError appended when it is
                // set.
                if (previousStatus != listing.Status)
                {
                    await _logService.LogAsync(account, KoganLogType.Listing,
                        listing.Status == KoganListingStatus.Active ? KoganLogLevel.Information : KoganLogLevel.Warning,
                        $"Product {listing.Sku} is {listing.Status} on Kogan{(string.IsNullOrEmpty(listing.LastError) ? string.Empty : $": {listing.LastError}")}",
                        details, productId: listing.ProductId, sku: listing.Sku);
                }
            }
        }
    }

    /// <summary>
    /// Returns null on success, otherwise the error text. A queued update whose PendingUrl holds a
    /// task id is awaited through WaitForTaskAsync. Errors are kept only for entries with no SKU or
    /// with this listing's SKU, and they are joined with "; ".
    /// </summary>
    protected virtual async Task<string> SetEnabledAsync(KoganAccount account, KoganListing listing, bool enabled)
    {
        var response = await _koganHttpClient.SetProductEnabledAsync(account, new ProductEnabledUpdate
        {
            ProductSku = listing.Sku,
            Enabled = enabled
        });
        if (response.IsSuccess && KoganHttpClient.IsPending(response.Data))
        {
            var taskId = KoganHttpClient.GetTaskIdFromUrl(response.Data.PendingUrl);
            if (!string.IsNullOrEmpty(taskId))
                response = await _koganHttpClient.WaitForTaskAsync(account, taskId);
        }

        var error = response.IsSuccess
            ? string.Join("; ", (response.Data.Body?.Errors ?? [])
                .Where(item => string.IsNullOrWhiteSpace(item.ProductSku) || IsSameSku(item.ProductSku, listing))
                .Select(item => FlattenMessages(item.Errors)))
            : response.Error;
        if (!string.IsNullOrEmpty(error))
        {
            await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                $"Product {listing.Sku} could not be set to {(enabled ? "enabled" : "disabled")}: {error}",
                response.FormatDetails(), productId: listing.ProductId, sku: listing.Sku);
            return error;
        }

        // If the response is still pending, for example because no task id could be read from
        // PendingUrl, Enabled is not saved, yet the success message is still logged and null is
        // returned.
        if (!KoganHttpClient.IsPending(response.Data))
        {
            listing.Enabled = enabled;
            await _listingService.UpdateListingAsync(listing);
        }
        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Information,
            $"Product {listing.Sku} was {(enabled ? "enabled" : "disabled")} on Kogan.", response.FormatDetails(),
            productId: listing.ProductId, sku: listing.Sku);
        return null;
    }

    #endregion
}
