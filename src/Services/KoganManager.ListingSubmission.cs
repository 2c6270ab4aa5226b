using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Kogan product api manager
/// </summary>
public partial class KoganManager
{
    #region Method

    /// <summary>
    /// Marks a listing as kept on Kogan, recording the reason
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="listing">Kogan Listing</param>
    /// <param name="reason">The reason the listing is being kept</param>
    /// <param name="fromAdmin">True to log the change</param>
    protected virtual async Task KeepListedAsync(KoganAccount account, KoganListing listing, string reason, bool fromAdmin)
    {
        listing.Status = listing.Status switch
        {
            KoganListingStatus.Pending or KoganListingStatus.Error or KoganListingStatus.Abandoned => KoganListingStatus.Submitted,
            _ => listing.Status
        };

        listing.NextAttemptOnUtc = null;
        listing.SubmittedOnUtc = DateTime.UtcNow;
        listing.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        await _listingService.UpdateListingAsync(listing);

        if (fromAdmin)
            await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Information,
                $"\"{listing.Sku}\" has been marked as listed on Kogan ({reason}), the next run will update its listing data.",
                productId: listing.ProductId, sku: listing.Sku);
    }

    /// <summary>
    /// Determines which of the listings already exist on Kogan, and logs the details of any listing that failed to be looked up
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="listings">Listings to look up</param>
    /// <returns>Listings that failed to be looked up</returns>
    protected virtual async Task<ISet<KoganListing>> LookupListingsAsync(KoganAccount account, IList<KoganListing> listings)
    {
        var failed = new HashSet<KoganListing>();

        foreach (var chunk in listings.Chunk(KoganDefaults.ProductLookupBatchSize))
        {
            var response = await _koganHttpClient.GetProductsAsync(account, chunk.Select(listing => listing.Sku).ToList(), null, KoganDefaults.ProductsPageSize, true);
            if (!response.IsSuccess)
            {
                // The listings could not be verified against Kogan
                var details = response.FormatDetails();
                foreach (var listing in chunk)
                {
                    failed.Add(listing);
                    await FailListingAsync(account, listing, $"Unable to look up listing on Kogan. {response.Error}", details: details);
                }

                continue;
            }

            foreach (var detail in response.Data.Body?.Results ?? [])
            {
                var listing = chunk.FirstOrDefault(item => IsSameSku(detail.ProductSku, item));
                if (listing == null || listing.Exists)
                    continue;

                // Remember that the listing now exists on the Kogan marketplace
                listing.Exists = true;
                SetReadValues(listing, detail);
                await _listingService.UpdateListingAsync(listing);

                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                    $"\"{listing.Sku}\" already existed on Kogan, it has been linked to the existing listing and will be validated against its stock and price.",
                    productId: listing.ProductId, sku: listing.Sku);
            }
        }

        return failed;
    }

    /// <summary>
    /// Groups listings so that all of the listings belonging to a single product are in the same chunk
    /// </summary>
    /// <param name="items">Listings to chunk</param>
    /// <param name="size">Maximum number of listings to chunk together</param>
    /// <returns>Chunked listings</returns>
    protected static IEnumerable<List<PreparedListing>> ChunkByProduct(IList<PreparedListing> items, int size)
    {
        var batch = new List<PreparedListing>();

        foreach (var group in items.GroupBy(item => item.Listing.ProductId))
        {
            var groupItems = group.ToList();
            if (batch.Any() && batch.Count + groupItems.Count > size)
            {
                yield return batch;
                batch = [];
            }

            batch.AddRange(groupItems);
        }

        if (batch.Any())
            yield return batch;
    }

    /// <summary>
    /// Records the outcome of a submission task for each of its listings
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="listings">Submitted listings</param>
    /// <param name="response">Submission task response</param>
    /// <param name="taskId">Submission task identifier</param>
    /// <param name="result">Aggregate result</param>
    protected virtual async Task ApplyTaskResultAsync(KoganAccount account, IList<KoganListing> listings, KoganResponse<KoganEnvelope<ProductEditResponse>> response, string taskId, KoganRunResult result)
    {
        var details = response.FormatDetails();

        const int TaskNotFound = 404;

        if (!response.IsSuccess)
        {
            // The task could not be retrieved, so the listings cannot be assumed to be accepted
            if (response.StatusCode is 200 or 500)
                ReducedBatchAccounts[account.Id] = true;

            var missing = response.StatusCode == TaskNotFound;
            var error = missing
                ? $"The submission status could not be retrieved, task '{taskId}' no longer exists. It will be reattempted on the next run."
                : response.Error;

            foreach (var listing in listings)
            {
                result.Failed++;

                listing.DataHash = null;
                listing.LastPrice = null;
                listing.LastStock = null;

                await FailListingAsync(account, listing, error, details: details);
            }

            return;
        }

        ReducedBatchAccounts.TryRemove(account.Id, out _);

        var errors = response.Data.Body?.Errors ?? [];
        var warnings = response.Data.Body?.Warnings ?? [];
        var failedCount = 0;
        var warningCount = 0;

        foreach (var listing in listings)
        {
            listing.TaskId = null;

            // The errors for the listing itself, or those without a SKU
            var listingErrors = errors
                .Where(error => string.IsNullOrWhiteSpace(error.ProductSku) || IsSameSku(error.ProductSku, listing))
                .ToList();

            if (listingErrors.Any())
            {
                failedCount++;
                result.Failed++;
                listing.DataHash = null;
                listing.LastPrice = null;
                listing.LastStock = null;
                await FailListingAsync(account, listing,
                    string.Join(Environment.NewLine, listingErrors.Select(error => FlattenMessages(error.Errors))),
                    SerializeIssues(listingErrors), details);
            }
            else
            {
                var wasDisabled = listing.Exists && listing.Enabled == false;
                var listingWarnings = warnings.Where(warning => IsSameSku(warning.ProductSku, listing)).ToList();

                listing.Status = KoganListingStatus.Submitted;
                listing.Exists = true;
                listing.Attempts = 0;
                listing.NextAttemptOnUtc = null;
                listing.LastError = null;
                listing.LastIssues = SerializeIssues(listingWarnings);
                listing.SubmittedOnUtc = DateTime.UtcNow;
                await _listingService.UpdateListingAsync(listing);
                result.Succeeded++;

                if (listingWarnings.Any())
                {
                    warningCount++;
                    await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                        $"\"{listing.Sku}\", listing was submitted with validation warnings:{Environment.NewLine}{string.Join(Environment.NewLine, listingWarnings.Select(warning => FlattenMessages(warning.Warnings)))}",
                        details, productId: listing.ProductId, sku: listing.Sku);
                }

                if (wasDisabled)
                {
                    if (account.CanDisableProducts)
                        await SetEnabledAsync(account, listing, true);
                    else
                        await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                            $"\"{listing.Sku}\" is currently disabled on Kogan, the account is not set to be allowed to automatically disable products so a product disabled intentionally will not be automatically reenabled.",
                            productId: listing.ProductId, sku: listing.Sku);
                }
            }
        }

        await _logService.LogAsync(account, KoganLogType.Listing, failedCount > 0 ? KoganLogLevel.Information : KoganLogLevel.Debug,
            $"Submission{(string.IsNullOrEmpty(taskId) ? string.Empty : " task " + taskId)} has completed, {listings.Count - failedCount} of {listings.Count} listings were processed successfully, {failedCount} failed and {warningCount} submitted with warnings.",
            details, sku: taskId);
    }

    /// <summary>
    /// Submits a batch of listings to Kogan
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="batch">Prepared listings</param>
    /// <param name="isUpdate">True to update the listings on Kogan, otherwise create them</param>
    /// <param name="force">True to force the update</param>
    /// <param name="result">Aggregate result</param>
    protected virtual async Task SubmitBatchAsync(KoganAccount account, IList<PreparedListing> batch, bool isUpdate, bool force, KoganRunResult result)
    {
        const int StatusOk = 200;

        var response = isUpdate
            ? await _koganHttpClient.UpdateProductsAsync(account, batch.Select(item => (ProductUpdate)item.Build.Product).ToList(), force)
            : await _koganHttpClient.CreateProductsAsync(account, batch.Select(item => item.Build.Product).ToList());

        var details = response.FormatDetails();

        // The batch was not accepted by Kogan
        if (!response.IsSuccess)
        {
            if (response.StatusCode == StatusOk)
                ReducedBatchAccounts[account.Id] = true;

            foreach (var item in batch)
            {
                result.Failed++;
                await FailListingAsync(account, item.Listing, response.Error, details: details);
            }

            return;
        }

        var taskId = KoganHttpClient.IsPending(response.Data)
            ? KoganHttpClient.GetTaskIdFromUrl(response.Data.PendingUrl)
            : null;

        // The submission is pending but could not be tracked
        if (KoganHttpClient.IsPending(response.Data) && string.IsNullOrEmpty(taskId))
        {
            foreach (var item in batch)
            {
                result.Failed++;
                await FailListingAsync(account, item.Listing, "Kogan acknowledged the submission but did not return a task to track its outcome", details: details);
            }

            return;
        }

        // The data, pricing and stock sent are recorded ahead of confirmation of the submission
        var submittedOnUtc = DateTime.UtcNow;
        foreach (var item in batch)
        {
            var listing = item.Listing;
            var product = item.Build.Product;

            listing.Status = KoganListingStatus.Processing;
            listing.TaskId = taskId;
            listing.DataHash = item.Build.Hash;

            if (item.Build.Price.HasValue)
                listing.LastPrice = item.Build.Price;

            if (item.Build.Stock.HasValue)
                listing.LastStock = item.Build.Stock;

            listing.Gtin = product.ProductGtin;

            if (!listing.CategoryOverride)
                listing.Category = CommonHelper.EnsureMaximumLength(product.Category, 255);

            listing.NextAttemptOnUtc = null;
            listing.SubmittedOnUtc = submittedOnUtc;
            await _listingService.UpdateListingAsync(listing);

            if (item.Build.Warnings.Any())
            {
                await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Warning,
                    $"\"{listing.Sku}\" was submitted using substituted data:{Environment.NewLine}{string.Join(Environment.NewLine, item.Build.Warnings)}",
                    productId: listing.ProductId, sku: listing.Sku);
            }
        }

        var listings = batch.Select(item => item.Listing).ToList();

        // The submission was validated immediately
        if (string.IsNullOrEmpty(taskId))
        {
            await ApplyTaskResultAsync(account, listings, response, null, result);
            return;
        }

        // Wait for the submission to be processed
        var task = await _koganHttpClient.WaitForTaskAsync(account, taskId);
        if (!IsFinalTaskResponse(task))
        {
            // The task could not be confirmed, the listings are left in an unknown state to be resolved on a later run
            result.Succeeded += batch.Count;
            await _logService.LogAsync(account, KoganLogType.Listing, KoganLogLevel.Debug,
                $"{batch.Count} listings were submitted to Kogan ({(isUpdate ? "update" : "create")}) with task '{taskId}', however the result of the task could not be confirmed."
                + (task.IsSuccess ? string.Empty : Environment.NewLine + task.Error + "."),
                details, sku: taskId);
            return;
        }

        await ApplyTaskResultAsync(account, listings, task, taskId, result);
    }
    #endregion
}
