/*
 * Handles each fetched Kogan.com order according to the state of its existing record, and revisits
 * closed and vanished orders. The import step updates an imported order, refreshes a skipped one,
 * skips orders older than the account cut-off, or else creates the Nop order. It adjusts the
 * shared run counters and reports whether an exception was caught. The closed-order pass queries
 * canceled and shipped orders in a window ending at the run start, acts only on records whose
 * marketplace status changed, and returns the ids it saw. The missing-order step takes such a set
 * of ids and flags older open records that are not in it.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Utilities

    /// <summary>
    /// Processed is counted once per call. The return value is true only when an exception was
    /// caught.
    /// </summary>
    protected virtual async Task<bool> ImportOrderAsync(KoganAccount account, KoganOrderDto koganOrder, KoganOrder record, KoganRunResult result)
    {
        result.Processed++;
        try
        {
            // An order that already exists is updated rather than created again, so fetching it
            // twice creates no duplicate.
            if (record is not null && record.ImportStatus == KoganOrderImportStatus.Imported && record.OrderId > 0)
            {
                await UpdateImportedOrderAsync(account, record, koganOrder);
                result.Succeeded++;
                return false;
            }
            // Skipped orders are never retried. Only their marketplace status is refreshed,
            // truncated to 30 characters.
            if (record is not null && record.ImportStatus == KoganOrderImportStatus.Skipped)
            {
                record.KoganStatus = CommonHelper.EnsureMaximumLength(koganOrder.OrderStatus?.Trim(), 30);
                await _koganOrderService.UpdateAsync(record);
                result.Skipped++;
                return false;
            }

            var orderDate = ParseDate(koganOrder.OrderDateUtc);
            // The cut-off applies only when both dates are known. An unparseable order date goes
            // on to creation.
            if (account.ImportOrdersFromUtc.HasValue && orderDate.HasValue && orderDate.Value < account.ImportOrdersFromUtc.Value)
            {
                await SaveOrderRecordAsync(account, record, koganOrder, KoganOrderImportStatus.Skipped, 0, KoganShipmentStatus.NotRequired, "Sales channel date is older than the connector installation date.");
                result.Skipped++;
                return false;
            }
            record = await CreateOrderAsync(account, koganOrder, record);
            // Creation reports a full cancellation or an unmatched SKU as a Skipped record, and
            // that case is logged as a warning rather than counted as a failure.
            if (record.ImportStatus == KoganOrderImportStatus.Skipped)
            {
                await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Warning, $"Kogan order {koganOrder.OrderLabel} / {record.KoganOrderId} was not imported: {record.LastError}", null, 0, 0, record.KoganOrderId);
                result.Skipped++;
                return false;
            }
            result.Succeeded++;
            return false;
        }
        catch (Exception exception)
        {
            result.Failed++;
            // The record is read again by id because creation may have saved it as Imported before
            // the exception. When a Nop order exists, the record keeps its status and only
            // LastError is set.
            var existing = await _koganOrderService.GetByKoganOrderIdAsync(koganOrder.Id);
            if (existing?.OrderId > 0)
            {
                existing.LastError = CommonHelper.EnsureMaximumLength("Shipment closing failed: " + exception.Message, 4000);
                await _koganOrderService.UpdateAsync(existing);
                await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Error, $"Kogan order {koganOrder.OrderLabel} was not imported: {exception.Message}", exception.ToString(), existing.OrderId, 0, koganOrder.Id);
                return true;
            }
            // With no Nop order, the record is saved as Failed. Existing may be null, in which
            // case a new record is saved.
            await SaveOrderRecordAsync(account, existing, koganOrder, KoganOrderImportStatus.Failed, 0, KoganShipmentStatus.NotRequired, exception.Message);
            await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Error, $"Kogan order {koganOrder.OrderLabel} / {koganOrder.Id} was not imported: {exception.Message}", exception.ToString(), 0, 0, koganOrder.Id);
            return true;
        }
    }

    protected virtual async Task<(ISet<string> Found, bool QueryFailed)> ImportClosedOrdersAsync(KoganAccount account, DateTime runStartUtc, KoganRunResult result)
    {
        // Ids are collected without regard to case.
        var found = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var failed = false;
        foreach (var status in new[] { KoganDefaults.OrderStatusCanceled, KoganDefaults.OrderStatusShipped })
        {
            // Asks for orders changed within OrdersChangeWindow before the run start, up to the
            // run start.
            var response = await _koganHttpClient.GetOrdersAsync(account, status, runStartUtc.Add(-KoganDefaults.OrdersChangeWindow), runStartUtc);
            if (!response.IsSuccess)
            {
                failed = true;
                // A 400 response is logged as a warning and other failures as errors. The other
                // status is still queried, and the failure is reported through the returned flag.
                await _logService.LogAsync(account, KoganLogType.OrderImport, response.StatusCode == 400 ? KoganLogLevel.Warning : KoganLogLevel.Error, $"Kogan {status} orders in the last {KoganDefaults.OrdersChangeWindow.TotalDays:0} days cannot be checked: {response.Error}", response.FormatDetails(), 0, 0, null);
                continue;
            }

            // Only orders with an id and in the account's currency are considered.
            var koganOrders = (response.Data.Body ?? new List<KoganOrderDto>())
                .Where(order => !string.IsNullOrWhiteSpace(order.Id) && string.Equals(order.Currency?.Trim(), account.CurrencyCode, StringComparison.InvariantCultureIgnoreCase))
                .ToList();
            var records = await _koganOrderService.GetByKoganOrderIdsAsync(koganOrders.Select(order => order.Id).ToList());
            foreach (var koganOrder in koganOrders)
            {
                found.Add(koganOrder.Id.Trim());
                // Every seen id is added to the set first. The order is then ignored when it has
                // no record, belongs to another account, or its status is unchanged.
                if (!records.TryGetValue(koganOrder.Id.Trim(), out var record) || record.AccountId != account.Id || string.Equals(record.KoganStatus, koganOrder.OrderStatus, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                try
                {
                    // Processed is counted only on this path. Plain status refreshes below do not
                    // count.
                    if (record.ImportStatus == KoganOrderImportStatus.Imported && record.OrderId > 0)
                    {
                        result.Processed++;
                        await UpdateImportedOrderAsync(account, record, koganOrder);
                        result.Succeeded++;
                        continue;
                    }
                    record.KoganStatus = CommonHelper.EnsureMaximumLength(koganOrder.OrderStatus?.Trim(), 30);
                    // Failed imports of orders that are now closed become Skipped, so the import
                    // step will no longer retry them.
                    if (record.ImportStatus == KoganOrderImportStatus.Failed)
                    {
                        record.ImportStatus = KoganOrderImportStatus.Skipped;
                        record.LastError = "Skipped because the Kogan order is " + koganOrder.OrderStatus + ".";
                    }
                    await _koganOrderService.UpdateAsync(record);
                }
                catch (Exception exception)
                {
                    // One order's failure is counted and logged, and the loop moves on to the
                    // rest.
                    result.Failed++;
                    await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Error, $"Kogan {koganOrder.OrderStatus} order {koganOrder.OrderLabel} was not imported: {exception.Message}", exception.ToString(), record.OrderId, 0, record.KoganOrderId);
                }
            }
        }
        return (found, failed);
    }

    protected virtual async Task WarnMissingOrdersAsync(KoganAccount account, ISet<string> found)
    {
        // Asks the service for the account's open records, using a cut-off of
        // OpenOrderMissingWarningAfter before now.
        var openOrders = await _koganOrderService.GetMissingOpenOrdersAsync(account.Id, DateTime.UtcNow.Add(-KoganDefaults.OpenOrderMissingWarningAfter));
        foreach (var record in openOrders)
        {
            if (found.Contains(record.KoganOrderId))
                continue;

            // Only the marketplace record, an order note and a log entry change. The Nop order
            // status is left as it is.
            record.ShipmentStatus = KoganShipmentStatus.NotRequired;
            await _koganOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(record.OrderId, "This order was not found in the open Kogan orders. It may have been closed or deleted on Kogan. No action was taken in nopCommerce. Please verify it in the Kogan Seller Centre before shipping.");
            await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Warning, $"Open Kogan order {record.OrderLabel} / {record.KoganOrderId} is no longer returned by the open orders API.", null, record.OrderId, 0, record.KoganOrderId);
        }
    }

    #endregion
}
