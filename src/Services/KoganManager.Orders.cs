using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Cancellations

    /// <summary>
    /// Processes the pending cancellation queue: sends a cancellation request for
    /// the remaining units of the imported line items
    /// </summary>
    protected virtual async Task SendCancellationsAsync(KoganAccount account)
    {
        var reason = KoganDefaults.CancellationReasons.Contains(account.CancellationReason)
            ? account.CancellationReason
            : KoganDefaults.DefaultCancellationReason;

        foreach (var record in await _koganOrderService.GetOrdersToCancelAsync(account.Id))
        {
            try
            {
                var items = await _koganOrderService.GetItemsAsync(record.Id);
                var open = items
                    .Select(item => (Item: item, Remaining: item.Quantity - item.QuantityDispatched - item.QuantityCancelled))
                    .Where(item => item.Remaining > 0)
                    .ToList();

                //nothing left to cancel (fully cancelled or fulfilled on Kogan's side)
                if (!open.Any())
                {
                    record.CancelStatus = KoganCancelStatus.None;
                    await _koganOrderService.UpdateAsync(record);
                    await AddOrderNoteAsync(record.OrderId, global::b.a("", 58146));
                    continue;
                }

                var request = new OrderCancellationRequest
                {
                    OrderId = record.KoganOrderId,
                    Items = open.Select(item => new OrderItemCancellation
                    {
                        Id = item.Item.KoganOrderItemId,
                        SellerSku = item.Item.SellerSku,
                        Quantity = item.Remaining,
                        Reason = reason
                    }).ToList()
                };

                var response = await _koganHttpClient.CancelOrderAsync(account, record.KoganOrderId, request);
                if (response.IsSuccess && string.Equals(response.Data.Status, KoganDefaults.StatusComplete, StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var (koganItem, remaining) in open)
                    {
                        koganItem.QuantityCancelled += remaining;
                        await _koganOrderService.UpdateItemAsync(koganItem);
                    }

                    record.CancelStatus = KoganCancelStatus.Sent;
                    record.ShipmentStatus = KoganShipmentStatus.NotRequired;
                    record.LastError = null;
                    await _koganOrderService.UpdateAsync(record);
                    await AddOrderNoteAsync(record.OrderId, global::b.a("", 61904) + reason + global::b.a("", 59110));
                    await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Information,
                        $"{(global::b.a("", 62457))}{record.OrderLabel}{(global::b.a("", 58651))}{reason}{(global::b.a("", 62055))}",
                        response.FormatDetails(), orderId: record.OrderId, sku: record.KoganOrderId);
                    continue;
                }

                var error = response.IsSuccess
                    ? $"{(global::b.a("", 60893))}{response.Data.Status}{(global::b.a("", 60640))}{response.Data.Error ?? response.Body}"
                    : response.Error;
                record.CancelStatus = KoganCancelStatus.Failed;
                record.LastError = CommonHelper.EnsureMaximumLength(global::b.a("", 59970) + error, 4000);
                await _koganOrderService.UpdateAsync(record);
                await AddOrderNoteAsync(record.OrderId, global::b.a("", 58239) + error + global::b.a("", 62160));
                await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Error,
                    $"{(global::b.a("", 60966))}{record.OrderLabel}{(global::b.a("", 61792))}{error}",
                    response.FormatDetails(), orderId: record.OrderId, sku: record.KoganOrderId);
            }
            catch (Exception exception)
            {
                record.CancelStatus = KoganCancelStatus.Failed;
                record.LastError = CommonHelper.EnsureMaximumLength(global::b.a("", 59970) + exception.Message, 4000);
                await _koganOrderService.UpdateAsync(record);
                await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Error,
                    $"{(global::b.a("", 60966))}{record.OrderLabel}{(global::b.a("", 62507))}{exception.Message}",
                    exception.ToString(), orderId: record.OrderId, sku: record.KoganOrderId);
            }
        }
    }

    #endregion

    #region Import

    /// <summary>
    /// Imports the outstanding orders of a single account
    /// </summary>
    /// <param name="account">account</param>
    /// <param name="servedCurrencies">Currency codes handled by active accounts (orders of other currencies are ignored)</param>
    /// <param name="result">outcome</param>
    protected virtual async Task ImportAccountOrdersAsync(KoganAccount account, ISet<string> servedCurrencies, KoganRunResult result)
    {
        var runStartUtc = DateTime.UtcNow;
        var complete = true;

        var orderResponse = await _koganHttpClient.GetOrdersAsync(account,
            status: KoganDefaults.OrderStatusReleasedForShipment);
        if (!orderResponse.IsSuccess)
        {
            result.Errors.Add($"{account.Name}{(global::b.a("", 62585))}{orderResponse.Error}");
            await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Error,
                $"{(global::b.a("", 61017))}{orderResponse.Error}", orderResponse.FormatDetails());
            return;
        }

        var allOrders = (orderResponse.Data.Body ?? new List<Api.KoganOrderDto>())
            .Where(order => !string.IsNullOrWhiteSpace(order.Id))
            .ToList();

        var koganOrders = allOrders
            .Where(order => string.Equals(order.Currency?.Trim(), account.CurrencyCode, StringComparison.InvariantCultureIgnoreCase))
            .ToList();

        //orders in currencies no active account handles are never imported - report them
        var unserved = allOrders
            .Where(order => !string.IsNullOrWhiteSpace(order.Currency) && !servedCurrencies.Contains(order.Currency.Trim()))
            .GroupBy(order => order.Currency.Trim().ToUpperInvariant())
            .ToList();
        if (unserved.Any())
        {
            await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Warning,
                $"{unserved.Sum(group => group.Count())}{(global::b.a("", 63392))}{string.Join(global::b.a("", 58945), unserved.Select(group => group.Key))}{(global::b.a("", 62639))}");
        }

        var records = await _koganOrderService.GetByKoganOrderIdsAsync(koganOrders.Select(order => order.Id).ToList());
        var utcNow = DateTime.UtcNow;

        foreach (var koganOrder in koganOrders)
        {
            records.TryGetValue(koganOrder.Id.Trim(), out var record);

            //ids already imported under another account are left alone
            if (record is not null && record.AccountId != account.Id)
                continue;

            if (await ImportOrderAsync(account, koganOrder, record, result))
                complete = false;

            //track when the order was last seen in the open import feed
            var tracked = await _koganOrderService.GetByKoganOrderIdAsync(koganOrder.Id);
            if (tracked is not null)
            {
                tracked.LastSeenOnUtc = utcNow;
                await _koganOrderService.UpdateAsync(tracked);
            }
        }

        var (closedOrderIds, closedFeedIncomplete) = await ImportClosedOrdersAsync(account, runStartUtc, result);
        if (closedFeedIncomplete)
            complete = false;

        await WarnMissingOrdersAsync(account, closedOrderIds);

        await SendCancellationsAsync(account);

        if (complete)
        {
            account.LastOrdersSyncUtc = runStartUtc;
            await _accountService.UpdateAccountAsync(account);
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Runs the order import for all active accounts (or a single one)
    /// </summary>
    /// <param name="accountId">account identifier; null or 0 to run for all active accounts</param>
    /// <param name="waitForRun">whether to wait for a run already in progress</param>
    public virtual async Task<KoganRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new KoganRunResult();
        if (!await _orderImportLock.WaitAsync(waitForRun ? KoganDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var accounts = await GetActiveAccountsAsync(null, account => account.ImportOrders);
            var servedCurrencies = accounts.Select(account => account.CurrencyCode?.Trim())
                .Where(code => !string.IsNullOrEmpty(code))
                .ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            foreach (var account in accounts.Where(account => !(accountId > 0) || account.Id == accountId))
            {
                try
                {
                    await ImportAccountOrdersAsync(account, servedCurrencies, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}{(global::b.a("", 59241))}{exception.Message}");
                    await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Error,
                        $"{(global::b.a("", 59547))}{account.Name}{(global::b.a("", 59724))}{exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _orderImportLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues a retry of the import process for the specified processes
    /// </summary>
    /// <param name="recordIds">identifiers of the import processes</param>
    /// <returns>number of processes queued for another import attempt</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        var queued = 0;
        foreach (var record in await _koganOrderService.GetByIdsAsync(recordIds))
        {
            if (record.OrderId <= 0 && record.ImportStatus != KoganOrderImportStatus.Imported)
            {
                await _koganOrderService.DeleteAsync(record);
                queued++;
            }
        }

        return queued;
    }

    #endregion
}
