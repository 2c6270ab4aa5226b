/*
 * Runs the manual and scheduled cycles that push price/stock and shipments to Kogan, plus small
 * helpers for KoganManager. Static semaphores shared by every instance let only one price/stock
 * cycle and one shipment cycle run at a time. Manual runs wait up to ManualRunWait and report busy
 * otherwise. Each run checks the license, works per account and tallies outcomes into a
 * KoganRunResult. FailShipmentAsync holds the retry policy both shipment paths use, and
 * QueueShipmentAsync re-arms a record when a shop shipment is marked shipped.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Shipping;
using System.Collections.Concurrent;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the Kogan integration manager.
/// </summary>
public partial class KoganManager
{
    #region Fields

    /// <summary>
    /// Each SemaphoreSlim(1, 1) admits one holder at a time; being static, these locks and
    /// dictionaries are shared across all KoganManager instances in the process.
    /// </summary>
    private static readonly SemaphoreSlim _orderImportLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, bool> ReducedBatchAccounts = new();
    private static readonly SemaphoreSlim _linkingLock = new(1, 1);
    private static readonly SemaphoreSlim _priceStockCycleLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> LastCurrencyWarningAt = new();
    private static readonly SemaphoreSlim _shipmentCycleLock = new(1, 1);

    #endregion

    #region Methods

    /// <summary>
    /// Synchronizes the price and stock of specific Kogan listings now.
    /// </summary>
    /// <param name="listingIds">Listing identifiers</param>
    /// <returns>Run result</returns>
    public virtual async Task<KoganRunResult> SyncPriceStockNowAsync(IList<int> listingIds)
    {
        var result = new KoganRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var loaded = await _listingService.GetListingsByIdsAsync(listingIds);
        // Only listings that exist and are Submitted, Active or Inactive are synced, capped at
        // MaxRowsPerAdminRequest rows.
        var listings = loaded.Where(listing => listing.Exists && listing.Status is KoganListingStatus.Submitted or KoganListingStatus.Active or KoganListingStatus.Inactive)
            .Take(KoganDefaults.MaxRowsPerAdminRequest).ToList();
        // Counts ids missing, filtered out or over the cap: 10 ids with 7 eligible gives Skipped 3
        // when the cap is at least 7. It is set before the lock, so a busy answer still reports
        // it.
        result.Skipped = listingIds.Count - listings.Count;
        // The lock is released in finally only on the path where it was acquired.
        if (!await _priceStockCycleLock.WaitAsync(KoganDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var group in await GroupByAccountAsync(listings))
            {
                var account = group.Account;
                var groupListings = group.Listings;
                // Accounts with both uploads off get an error, and their listings are not synced.
                if (!account.UploadPrices && !account.UploadStock)
                    result.Errors.Add($"{account.Name}: price and stock synchronization isn't enabled for this account.");
                else
                    await SyncPriceStockAsync(account, result, groupListings, true, groupListings.Count);
            }
        }
        finally
        {
            _priceStockCycleLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Records one failed shipment attempt and decides what comes next. needsFix marks the record
    /// Failed with no next attempt, and GetOrdersForShipmentAsync only picks Failed records with a
    /// due NextShipmentAttemptOnUtc, so it is no longer retried automatically. Reaching the attempt
    /// limit abandons the record, and anything else schedules a retry after GetRetryDelay. With
    /// MaxAttempts 3 the third failure abandons, and MaxAttempts 0 counts as 1.
    /// </summary>
    protected virtual async Task FailShipmentAsync(KoganOrder record, string error, bool needsFix = false)
    {
        var settings = await LoadSettingsAsync();
        record.ShipmentAttempts++;
        // Truncated to 4000 characters before storing.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        if (needsFix)
        {
            record.ShipmentStatus = KoganShipmentStatus.Failed;
            record.NextShipmentAttemptOnUtc = null;
            await AddOrderNoteAsync(record.OrderId, $"Kogan didn't accept the shipment and it needs a fix before it can send: {error} Re-check it on the Shipment records page once the order parcel details are corrected.");
        }
        else if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.ShipmentStatus = KoganShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;
            await AddOrderNoteAsync(record.OrderId, $"Couldn't send the shipment to Kogan after {record.ShipmentAttempts} attempts. Last reason: {error} You can send it from here after fixing the cause.");
        }
        else
        {
            record.ShipmentStatus = KoganShipmentStatus.Failed;
            record.NextShipmentAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.ShipmentAttempts));
        }

        await _koganOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Queues the fulfilment of a newly shipped shipment.
    /// </summary>
    /// <param name="shipment">Shipment</param>
    /// <returns>Task</returns>
    public virtual async Task QueueShipmentAsync(Shipment? shipment)
    {
        // Null or unshipped shipments leave the record alone.
        if (shipment?.ShippedDateUtc is null)
            return;

        var record = await _koganOrderService.GetByOrderIdAsync(shipment.OrderId);
        // Orders with status None or already Completed are not re-queued; every other status,
        // including Failed, Abandoned and NotRequired, is reset below.
        if (record is null || record.ShipmentStatus is KoganShipmentStatus.None or KoganShipmentStatus.Completed)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        if (account is null || account.UploadShipments is false)
            return;

        // Pending with zero attempts makes the record due on the next shipment cycle.
        record.ShipmentStatus = KoganShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        await _koganOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Sends the tracking information of ready shipments to Kogan.
    /// </summary>
    /// <param name="accountId">Account identifier; 0 or null for all accounts</param>
    /// <param name="waitForRun">Whether to wait for the scheduled cycles below to finish instead of returning busy</param>
    /// <returns>Run result</returns>
    public virtual async Task<KoganRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new KoganRunResult();
        // Scheduled calls pass TimeSpan.Zero and return busy at once if a cycle is running;
        // waitForRun waits up to ManualRunWait instead.
        if (!await _shipmentCycleLock.WaitAsync(waitForRun ? KoganDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // Checked inside the try, so an early return still releases the lock through finally.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadShipments);
            foreach (var account in accounts)
            {
                try
                {
                    // At most ShipmentBatchSize due records per account are handled per run; the
                    // rest wait for a later cycle.
                    var records = await _koganOrderService.GetOrdersForShipmentAsync(account.Id, DateTime.UtcNow, KoganDefaults.ShipmentBatchSize);
                    foreach (var record in records)
                    {
                        result.Processed++;
                        // An exception for one record counts as a failed attempt without stopping
                        // the others. Here errors are only counted and logged, not added to
                        // Errors.
                        try
                        {
                            // An error counts as Failed and any sent shipment as Succeeded. A call
                            // that sent nothing without error, such as for a cancelled order or
                            // missing tracking, counts as Skipped.
                            var (sent, error) = await SendShipmentsAsync(record, account);
                            if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else if (sent > 0)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception)
                        {
                            result.Failed++;
                            await FailShipmentAsync(record, exception.Message, false);
                            await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error, $"Sending shipments for order '{record.OrderLabel}' failed: {exception.Message}", exception.ToString(), record.OrderId, 0, record.KoganOrderId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An account-level failure, such as the record query throwing, ends that
                    // account's work but lets other accounts continue.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error, $"Sending shipments for account '{account.Name}' failed: {exception.Message}", exception.ToString(), 0, 0, null);
                }
            }
        }
        finally
        {
            _shipmentCycleLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Sends specific shipment records to Kogan now.
    /// </summary>
    /// <param name="recordIds">Shipment record identifiers</param>
    /// <returns>Run result</returns>
    public virtual async Task<KoganRunResult> SendShipmentsNowAsync(IList<int> recordIds)
    {
        var result = new KoganRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var loadedRecords = await _koganOrderService.GetByIdsAsync(recordIds);
        // Manual sends accept any status except None, so Completed, Abandoned and NotRequired
        // records can be sent again; the same row cap applies.
        var records = loadedRecords.Where(record => record.OrderId > 0 && record.ShipmentStatus is not KoganShipmentStatus.None).Take(KoganDefaults.MaxRowsPerAdminRequest).ToList();
        result.Skipped = recordIds.Count - records.Count;
        if (!await _shipmentCycleLock.WaitAsync(KoganDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // No account predicate is passed here, unlike the scheduled run; records whose account
            // is not among those returned are skipped.
            var accounts = (await GetActiveAccountsAsync(null, null)).ToDictionary(account => account.Id);
            foreach (var record in records)
            {
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;
                // Resets attempts to give a manual send a fresh retry count; the value is saved by
                // whichever path SendShipmentsAsync or FailShipmentAsync takes.
                record.ShipmentAttempts = 0;
                try
                {
                    var (sent, error) = await SendShipmentsAsync(record, account);
                    if (!string.IsNullOrEmpty(error))
                    {
                        result.Failed++;
                        // The per-record message alone doesn't identify which order failed, so prefix the order before adding to the result.
                        result.Errors.Add($"{record.OrderLabel}: {error}");
                    }
                    else if (sent > 0)
                        result.Succeeded++;
                    else
                        result.Skipped++;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.OrderLabel}: {exception.Message}");
                    await FailShipmentAsync(record, exception.Message, false);
                }
            }
        }
        finally
        {
            _shipmentCycleLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Flattens a JSON payload into one line: arrays join their non-empty parts with spaces and
    /// objects give "name: value" pairs, so {"sku":["too long","bad"]} becomes "sku: too long bad".
    /// </summary>
    internal static string JsonTokenToText(JToken? token)
    {
        return token switch
        {
            null => string.Empty,
            JArray array => string.Join(" ", array.Select(JsonTokenToText).Where(item => !string.IsNullOrEmpty(item))),
            JObject obj => string.Join(" ", obj.Properties().Select(property => $"{property.Name}: {JsonTokenToText(property.Value)}")),
            _ => token.ToString()
        };
    }

    /// <summary>
    /// Categories without an id yield null; id 42 becomes "K42", and the display text prefers a
    /// non-blank Display over Title, both trimmed.
    /// </summary>
    internal static KoganCategoryInfo? ToCategoryInfo(CategoryDetail category)
    {
        if (category.Id is null)
            return null;

        return new KoganCategoryInfo
        {
            Id = $"K{category.Id.Value.ToString(CultureInfo.InvariantCulture)}",
            Display = string.IsNullOrWhiteSpace(category.Display) ? category.Title?.Trim() : category.Display.Trim()
        };
    }

    internal static string GetProductLabel(KoganListing listing)
    {
        // Gives "product 12, option 5", or "product 12" when CombinationId is not positive.
        return $"product {listing.ProductId}" + (listing.CombinationId > 0 ? $", option {listing.CombinationId}" : string.Empty);
    }

    /// <summary>
    /// Returns null when the SKU is acceptable, otherwise the message to show; length is counted in
    /// UTF-16 characters.
    /// </summary>
    private static string? ValidateSkuLength(string? sku, KoganAccount account)
    {
        if (string.IsNullOrEmpty(sku))
            return $"No SKU is available for '{account.ProductKey}'.";

        return sku.Length <= KoganDefaults.MaxSkuLength
            ? null
            : $"SKU '{sku}' is too long; Kogan allows at most {KoganDefaults.MaxSkuLength} characters.";
    }

    private async Task RemoveAddressPersonalDataAsync(int? addressId)
    {
        // Null or non-positive ids, and ids with no address, leave nothing to change.
        var address = addressId is > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
        if (address is null)
            return;

        // Names and the first street line get the placeholder while the other listed contact
        // fields are cleared; fields not set here keep their values.
        address.FirstName = KoganDefaults.PiiRemovedText;
        address.LastName = KoganDefaults.PiiRemovedText;
        address.Email = null;
        address.Address1 = KoganDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;
        await _addressService.UpdateAddressAsync(address);
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Pairs a listing with its build result; both properties start as null! and must be assigned
    /// before use.
    /// </summary>
    protected class PreparedListing
    {
        public KoganListing Listing { get; set; } = null!;
        public KoganBuildResult Build { get; set; } = null!;
    }

    /// <summary>
    /// Pairs a listing with its price/stock update; Price and Stock are nullable and may stay
    /// unset.
    /// </summary>
    protected class PriceStockEntry
    {
        public KoganListing Listing { get; set; } = null!;
        public ProductPriceStockUpdate Update { get; set; } = null!;
        public decimal? Price { get; set; }
        public int? Stock { get; set; }
    }

    #endregion
}
