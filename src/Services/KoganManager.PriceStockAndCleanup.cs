/*
 * Contains the connector's event and scheduled workers: reacting to a nop order cancellation,
 * removing personal data from old imported orders, and pushing price and stock to Kogan. The
 * account-id overload of SyncPriceStockAsync takes a shared lock, checks the licence and calls the
 * per-account overload. That overload builds the entries and passes them in batches to
 * SendPriceStockBatchAsync. The batch sender records outcomes on each listing and on the shared
 * KoganRunResult.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Kogan.Services
{
    /// <summary>
    /// Connector workers.
    /// </summary>
    public partial class KoganManager
    {
        #region Methods

        /// <summary>
        /// Handles a nop order being cancelled. Orders without a Kogan record, or that Kogan
        /// already reports as canceled, are ignored. If the account allows cancelling on Kogan and
        /// items are still open, the record is marked Pending. Otherwise, when items are open and
        /// no cancellation is under way, a note and a warning record that the two sides disagree.
        /// </summary>
        public virtual async Task MarkCancelledInNopAsync(Order order)
        {
            var koganOrder = await _koganOrderService.GetByOrderIdAsync(order.Id);
            if (koganOrder == null || string.Equals(koganOrder.KoganStatus, KoganDefaults.OrderStatusCanceled, StringComparison.InvariantCultureIgnoreCase))
                return;

            koganOrder.ShipmentStatus = KoganShipmentStatus.NotRequired;
            var account = await _accountService.GetAccountByIdAsync(koganOrder.AccountId);
            var items = await _koganOrderService.GetItemsAsync(koganOrder.Id);
            // Open quantity is ordered minus dispatched minus cancelled; for example, 5 - 2 - 1 =
            // 2 leaves the order open.
            var hasOpenItems = items.Any(item => (item.Quantity - item.QuantityDispatched - item.QuantityCancelled) > 0);

            // Only a None cancel status moves to Pending, so a repeated call does not request
            // again a cancellation that is already pending or sent.
            if ((account?.CancelOnKogan ?? false) && hasOpenItems &&
                koganOrder.CancelStatus == KoganCancelStatus.None)
            {
                koganOrder.CancelStatus = KoganCancelStatus.Pending;
                await _koganOrderService.UpdateAsync(koganOrder);
                await AddOrderNoteAsync(order.Id, "Kogan cancellation requested because the Nop order was cancelled.");
                return;
            }

            await _koganOrderService.UpdateAsync(koganOrder);
            // No warning is needed when a Kogan cancellation is already pending or sent, or when
            // nothing is left open.
            if (koganOrder.CancelStatus is KoganCancelStatus.Pending or KoganCancelStatus.Sent || !hasOpenItems)
                return;

            await AddOrderNoteAsync(order.Id,
                $"Kogan order {koganOrder.OrderLabel} is cancelled in Nop but not cancelled on Kogan.");
            await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Warning,
                $"Nop order {order.CustomOrderNumber}: Kogan order {koganOrder.OrderLabel} is cancelled in Nop but not cancelled on Kogan.",
                null, order.Id, 0, koganOrder.KoganOrderId);
        }

        /// <summary>
        /// Clears address personal data for imported orders older than the retention period,
        /// handling one batch per call. A retention of zero or less turns the cleanup off. With 30
        /// days, records older than now minus 30 days are fetched, up to the batch size.
        /// </summary>
        public virtual async Task DeletePersonalDataAsync()
        {
            var settings = await LoadSettingsAsync();
            if (settings.PiiRetentionDays <= 0)
                return;

            var records = await _koganOrderService.GetOrdersForPiiCleanupAsync(
                DateTime.UtcNow.AddDays(-settings.PiiRetentionDays),
                KoganDefaults.PiiCleanupBatchSize);

            if (!records.Any())
                return;

            foreach (var record in records)
            {
                var order = await _orderService.GetOrderByIdAsync(record.OrderId);
                if (order != null)
                {
                    await RemoveAddressPersonalDataAsync(order.BillingAddressId);
                    await RemoveAddressPersonalDataAsync(order.ShippingAddressId);
                }

                // The record is stamped even when its nop order no longer exists.
                record.PiiDeletedOnUtc = DateTime.UtcNow;
                await _koganOrderService.UpdateAsync(record);
            }

            await _logService.LogAsync(null, KoganLogType.Maintenance, KoganLogLevel.Information,
                $"Deleted personal data for {records.Count} Kogan order(s) after {settings.PiiRetentionDays} days.");
        }

        #endregion

        #region Price/stock

        /// <summary>
        /// Sends one batch and returns how many prices and stock levels Kogan accepted, updating
        /// the run counters and each listing's last values. On a 400 for a multi-entry batch, each
        /// entry is resent alone through this same method, so one bad listing cannot block the
        /// others. A single-entry 400 falls through and is recorded as a failure. A split batch
        /// returns before Processed is added, so its entries are counted once, by the single-entry
        /// calls.
        /// </summary>
        protected virtual async Task<(int Prices, int Stocks)> SendPriceStockBatchAsync(KoganAccount account,
            IList<PriceStockEntry> entries, KoganRunResult result)
        {
            var prices = 0;
            var stocks = 0;

            var response = await _koganHttpClient.UpdateStockPriceAsync(account, entries.Select(entry => entry.Update).ToList());
            if (!response.IsSuccess && response.StatusCode == 400 && entries.Count > 1)
            {
                await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Error,
                    $"Kogan rejected a price/stock batch of {entries.Count}; retrying listings individually: {response.Error}",
                    response.FormatDetails());
                foreach (var entry in entries)
                {
                    var childResult = await SendPriceStockBatchAsync(account, new List<PriceStockEntry> { entry }, result);
                    prices += childResult.Prices;
                    stocks += childResult.Stocks;
                }

                return (prices, stocks);
            }

            result.Processed += entries.Count;
            string taskId = null;
            if (response.IsSuccess && KoganHttpClient.IsPending(response.Data))
                taskId = KoganHttpClient.GetTaskIdFromUrl(response.Data.PendingUrl);

            // A pending upload is waited on. If the task response is not final, the batch counts
            // as skipped and the listings are left untouched, so their stored values still differ
            // and a later run sends them again.
            if (!string.IsNullOrEmpty(taskId))
            {
                var taskResponse = await _koganHttpClient.WaitForTaskAsync(account, taskId);
                if (!IsFinalTaskResponse(taskResponse))
                {
                    result.Skipped += entries.Count;
                    await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Warning,
                        $"Kogan price/stock task was not complete for {entries.Count} listing(s) (task {taskId}); will retry on a later run.",
                        response.FormatDetails(), 0, 0, taskId);

                    return (prices, stocks);
                }

                response = taskResponse;
            }

            var details = response.FormatDetails();
            if (!response.IsSuccess)
            {
                // When the whole batch fails, each listing's last price and stock are cleared, so
                // the next run sees them as changed and resends them.
                foreach (var entry in entries)
                {
                    result.Failed++;
                    entry.Listing.LastPrice = null;
                    entry.Listing.LastStock = null;
                    entry.Listing.LastError = CommonHelper.EnsureMaximumLength($"Kogan price/stock API error: {response.Error}", 4000);
                    await _listingService.UpdateListingAsync(entry.Listing);
                }

                await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Error,
                    $"{entries.Count} listing(s) were not accepted by Kogan: {response.Error}", details, 0,
                    entries.Count == 1 ? entries[0].Listing.ProductId : 0, entries.Count == 1 ? entries[0].Listing.Sku : taskId);
                return (prices, stocks);
            }

            var errors = response.Data.Body?.Errors ?? new List<ProductError>();
            foreach (var entry in entries)
            {
                var listing = entry.Listing;
                // An error without a product SKU applies to every listing in the batch. Other
                // errors are matched to this listing through IsSameSku.
                var rejected = errors.Where(error => string.IsNullOrWhiteSpace(error.ProductSku) ||
                    IsSameSku(error.ProductSku, listing)).ToList();
                if (rejected.Any())
                {
                    result.Failed++;
                    var error = string.Join(Environment.NewLine,
                        rejected.Select(item => FlattenMessages(item.Errors)));
                    listing.LastPrice = null;
                    listing.LastStock = null;
                    listing.LastError = CommonHelper.EnsureMaximumLength($"Kogan price/stock API error: {error}", 4000);
                    listing.LastIssues = SerializeIssues(rejected);
                    await _listingService.UpdateListingAsync(listing);
                    await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Error,
                        $"Kogan rejected price/stock for {listing.Sku}: {error}", details, 0, listing.ProductId, listing.Sku);
                    continue;
                }

                // Only values that were actually sent are stored; a stock-only entry leaves
                // LastPrice as it was.
                if (entry.Price.HasValue)
                {
                    listing.LastPrice = entry.Price;
                    prices++;
                }

                if (entry.Stock.HasValue)
                {
                    listing.LastStock = entry.Stock;
                    stocks++;
                }

                await _listingService.UpdateListingAsync(listing);
                result.Succeeded++;
            }

            return (prices, stocks);
        }

        /// <summary>
        /// Runs price/stock sync for one account, or for all active accounts that upload prices or
        /// stock. Scheduled runs do not wait for the lock and return with IsBusy set while another
        /// run holds it. Manual runs wait up to ManualRunWait.
        /// </summary>
        public virtual async Task<KoganRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
        {
            var result = new KoganRunResult();
            if (!await _priceStockCycleLock.WaitAsync(waitForRun ? KoganDefaults.ManualRunWait : TimeSpan.Zero))
            {
                result.IsBusy = true;
                return result;
            }

            try
            {
                var problem = await CheckLicenseAsync();
                if (!string.IsNullOrEmpty(problem))
                {
                    result.Errors.Add(problem);
                    return result;
                }

                var settings = await LoadSettingsAsync();
                var accounts = await GetActiveAccountsAsync(accountId,
                    account => account.UploadPrices || account.UploadStock);
                foreach (var account in accounts)
                {
                    try
                    {
                        // Each account has its own try/catch, so a failing account is logged and
                        // the rest still run. The per-run limit is at least 1; for example, a
                        // setting of 0 becomes 1.
                        await SyncPriceStockAsync(account, result, null, false, Math.Max(1, settings.PriceStockPerRun));
                    }
                    catch (Exception exception)
                    {
                        result.Errors.Add($"{account.Name}: {exception.Message}");
                        await _logService.LogAsync(account, KoganLogType.PriceStock, KoganLogLevel.Error,
                            $"Price/stock sync failed for {account.Name}: {exception.Message}", exception.ToString());
                    }
                }
            }
            finally
            {
                // Releasing in finally frees the lock even after the early licence return or an
                // exception.
                _priceStockCycleLock.Release();
            }

            return result;
        }

        #endregion
    }
}
