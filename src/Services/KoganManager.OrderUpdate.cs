/*
 * Reconciles an already imported order with the latest Kogan data. It advances per-item cancelled
 * and dispatched quantities and decides whether the whole order is cancelled or fully dispatched.
 * It then cancels the nop order or marks it shipped and complete. Messages are collected along the
 * way and written as order notes only after the tracking record has been saved.
 */
#region

using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;

#endregion

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
///     Represents Kogan manager
/// </summary>
public partial class KoganManager
{
        /// <summary>
        /// Stored item quantities only ever increase: a feed value at or below the stored one is
        /// ignored, and an item absent from the feed reads as 0. Each changed item is saved on its
        /// own.
        /// </summary>
        protected virtual async Task UpdateImportedOrderAsync(KoganAccount account,
            KoganOrder record,
            KoganOrderDto koganOrder)
        {
            var previousStatus = record.KoganStatus;
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            var items = await _koganOrderService.GetItemsAsync(record.Id);
            var cancelledLines = (koganOrder.CancelledItems ?? []).ToList();
            var dispatchedLines = (koganOrder.DispatchedItems ?? []).ToList();

            var cancelled = SumByLine(cancelledLines.Select(line => (line.Id, line.Quantity)));
            var dispatched = SumByLine(dispatchedLines.Select(line => (line.Id, line.Quantity)));
            var notes = new List<string>();

            foreach (var item in items)
            {
                //order item status. support partial status
                var changed = false;
                var quantityCancelled = cancelled.GetValueOrDefault(item.KoganOrderItemId);
                // Example: the stored cancelled quantity is 1 and the feed reports 3, so the note
                // says 2 item(s) and the stored value becomes 3. The reason comes from the first
                // cancelled line whose trimmed id matches, ignoring case.
                if (quantityCancelled > item.QuantityCancelled)
                {
                    var reason = cancelledLines.FirstOrDefault(line =>
                        string.Equals(line.Id?.Trim(), item.KoganOrderItemId, StringComparison.InvariantCultureIgnoreCase))?.Reason;
                    notes.Add($"{quantityCancelled - item.QuantityCancelled} item(s) of {item.SellerSku} have been cancelled. Reason: {reason}");
                    item.QuantityCancelled = quantityCancelled;
                    changed = true;
                }

                var quantityDispatched = dispatched.GetValueOrDefault(item.KoganOrderItemId);
                if (quantityDispatched > item.QuantityDispatched)
                {
                    item.QuantityDispatched = quantityDispatched;
                    // QuantitySent holds how many dispatched units have already been announced, so
                    // each dispatch is noted once. The carrier and tracking number come from the
                    // last matching dispatched line.
                    if (item.QuantityDispatched > item.QuantitySent)
                    {
                        var dispatchedLine = dispatchedLines.LastOrDefault(line =>
                            string.Equals(line.Id?.Trim(), item.KoganOrderItemId, StringComparison.InvariantCultureIgnoreCase));
                        notes.Add($"{item.QuantityDispatched - item.QuantitySent} item(s) of {item.SellerSku} dispatched via {dispatchedLine?.Carrier} with {dispatchedLine?.TrackingNumber}.");
                        item.QuantitySent = item.QuantityDispatched;
                    }

                    changed = true;
                }

                if (changed)
                {
                    await _koganOrderService.UpdateItemAsync(item);
                }
            }

            record.KoganStatus = CommonHelper.EnsureMaximumLength(koganOrder.OrderStatus?.Trim(), 30);
            // The order counts as cancelled when Kogan's status is the canceled constant or every
            // item is fully cancelled; an order with no items qualifies only through the status.
            // Fully dispatched means dispatched plus cancelled covers every item's quantity.
            var allCancelled = string.Equals(koganOrder.OrderStatus, KoganDefaults.OrderStatusCanceled,
                                   StringComparison.InvariantCultureIgnoreCase)
                               || (items.Any() && items.All(item => item.QuantityCancelled >= item.Quantity));
            var allDispatched = items.Any() && items.All(item =>
                item.QuantityDispatched + item.QuantityCancelled >= item.Quantity);
            // Only orders that are NotYetShipped or ShippingNotRequired are cancelled or marked
            // shipped below.
            var notShipped = order != null
                             && order.ShippingStatus is ShippingStatus.NotYetShipped or ShippingStatus.ShippingNotRequired;
            if (allCancelled)
            {
                record.KoganStatus = KoganDefaults.OrderStatusCanceled;
                record.ShipmentStatus = KoganShipmentStatus.NotRequired;
                // A cancellation still waiting to be sent to Kogan is cleared, since Kogan has
                // already cancelled the order.
                if (record.CancelStatus == KoganCancelStatus.Pending)
                {
                    record.CancelStatus = KoganCancelStatus.None;
                }
            }

            if (allCancelled && order != null && !order.Deleted && order.OrderStatus != OrderStatus.Cancelled)
            {
                // The record is saved before CancelOrderAsync, so its canceled Kogan status is
                // already stored. MarkCancelledInNopAsync returns early for a record in that
                // state.
                await _koganOrderService.UpdateAsync(record);
                if (notShipped)
                {
                    try
                    {
                        // A failed cancellation is caught and recorded as a note and an error log.
                        // The rest of the update still runs and the record is still saved.
                        await _orderProcessingService.CancelOrderAsync(order, true);
                        notes.Add("This order was canceled on Kogan and has been canceled from nopCommerce.");
                        await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Information,
                            $"Kogan order {record.OrderLabel} canceled nopCommerce order {order.CustomOrderNumber}.",
                            details: null,
                            orderId: order.Id,
                            sku: record.KoganOrderId);
                    }
                    catch (Exception exception)
                    {
                        notes.Add($"Failed to automatically cancel the nopCommerce order: {exception.Message}");
                        await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Error,
                            $"Failed to cancel nopCommerce order {order.CustomOrderNumber} for Kogan order {record.OrderLabel}: {exception.Message}",
                            exception.ToString(),
                            orderId: order.Id,
                            sku: record.KoganOrderId);
                    }
                }
                else
                {
                    // An order that is already shipped or cancelled is left as it is and only
                    // flagged.
                    notes.Add("This order was canceled on Kogan, but the nopCommerce order may already have been shipped or canceled.");
                    await _logService.LogAsync(account, KoganLogType.OrderCancellation, KoganLogLevel.Error,
                        $"Kogan order {record.OrderLabel} was canceled, but nopCommerce order {order.CustomOrderNumber} may already have been shipped or canceled.",
                        orderId: order.Id,
                        sku: record.KoganOrderId);
                }
            }
            else if (allDispatched && !allCancelled)
            {
                if (record.ShipmentStatus != KoganShipmentStatus.Completed)
                {
                    record.ShipmentStatus = KoganShipmentStatus.NotRequired;
                }

                if (order != null && !order.Deleted && order.OrderStatus != OrderStatus.Cancelled && notShipped)
                {
                    // The statuses are written directly on the order and saved through the order
                    // service.
                    order.ShippingStatus = ShippingStatus.Shipped;
                    order.OrderStatus = OrderStatus.Complete;
                    await _orderService.UpdateOrderAsync(order);
                    notes.Add("All items were shipped on Kogan, and the nopCommerce order status has been updated.");
                    await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Information,
                        $"All order items have shipped for {record.OrderLabel} hence updated nopCommerce order {order.CustomOrderNumber} to OrderStatus = Complete; ShippingStatus = Shipped.",
                        orderId: order.Id,
                        sku: record.KoganOrderId);
                }
            }

            // The status-change note is skipped for cancelled orders, whose own notes already
            // cover the change.
            if (!string.Equals(previousStatus, record.KoganStatus, StringComparison.InvariantCultureIgnoreCase) && !allCancelled)
            {
                notes.Add($"The Kogan latest status is {previousStatus}, the new status is {record.KoganStatus}.");
            }

            // Notes are added after the final save, one per message, against the linked nop order
            // id.
            await _koganOrderService.UpdateAsync(record);
            foreach (var note in notes)
            {
                await AddOrderNoteAsync(record.OrderId, note);
            }
        }
    }
