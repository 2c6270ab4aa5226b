/*
 * Pushes the tracking details of one imported Kogan order's shipped shop shipments to Kogan and
 * keeps the record's quantities and status in step. Each shipment not yet stamped with the sent
 * attribute is mapped to Kogan order lines through OrderItemId. Each line is capped at its unsent
 * quantity, and the shipment is sent as a single fulfillment; a pending answer is awaited through
 * its task id. Accepted lines raise QuantitySent immediately, so that progress survives a later
 * failure. The first failing shipment goes through FailShipmentAsync and ends the call with its
 * error; otherwise the record is marked Completed or Pending and its retry state cleared.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Shipping;
namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    public async Task<(int sentCount, string error)> SendShipmentsAsync(KoganOrder record, KoganAccount account)
    {
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // Orders that are missing, deleted or cancelled need no fulfillment; returning zero sent
        // and no error lets callers count the record as skipped.
        if (order == null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            record.ShipmentStatus = KoganShipmentStatus.NotRequired;
            await _koganOrderService.UpdateAsync(record);

            return (0, null);
        }

        var items = await _koganOrderService.GetItemsAsync(record.Id);

        // Only lines linked to a shop order item take part, and if several share one, the first in
        // Id order is used. The dictionary values are the same instances as in items, so
        // QuantitySent changes below are seen by the final status check.
        var lineItemsByOrderItemId = items.
            Where(item => item.OrderItemId > 0).
            GroupBy(item => item.OrderItemId).
            ToDictionary(group => group.Key, group => group.First());

        // Unshipped shipments are ignored and the rest are handled oldest first.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).
            Where(shipment => shipment.ShippedDateUtc.HasValue).
            OrderBy(shipment => shipment.Id).
            ToList();

        var sentCount = 0;
        var trackingMissing = false;

        foreach (var shipment in shipments)
        {
            // Any non-empty marker, a timestamp or "(empty)", means this shipment was already
            // handled.
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(shipment, KoganDefaults.ShipmentSentAttribute)))
                continue;

            var shipmentLines = new List<(KoganOrderItem Item, int Quantity)>();

            foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
            {
                if (!lineItemsByOrderItemId.TryGetValue(shipmentItem.OrderItemId, out var koganItem))
                    continue;

                // Sends no more than the line still owes. Shipment quantity 3 against a line of 5
                // with 1 cancelled and 2 sent gives min(3, 2) = 2; settled lines yield 0 and are
                // left out.
                var maxQty = Math.Min(shipmentItem.Quantity, koganItem.Quantity - koganItem.QuantityCancelled - koganItem.QuantitySent);
                if (maxQty > 0)
                    shipmentLines.Add((koganItem, maxQty));
            }

            if (!shipmentLines.Any())
            {
                // Stamped so the shipment is not examined again on every run even though nothing
                // was sent.
                await _genericAttributeService.SaveAttributeAsync(shipment, KoganDefaults.ShipmentSentAttribute, "(empty)");
                await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Warning,
                    $"Shipment {shipment.Id} of order {order.CustomOrderNumber} has no items to transfer to Kogan, marking as sent.",
                    orderId: order.Id, sku: record.KoganOrderId);

                continue;
            }

            var trackingNumber = shipment.TrackingNumber?.Trim();
            // Without tracking the shipment stays unstamped and is picked up again later. The loop
            // moves on to other shipments, and the flag sets LastError at the end.
            if (string.IsNullOrEmpty(trackingNumber))
            {
                trackingMissing = true;
                await AddOrderNoteAsync(order.Id, $"Kogan: tracking number is missing for shipment {shipment.Id} - fulfillment postponed.");
                await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Warning,
                    $"Shipment {shipment.Id} of order {order.CustomOrderNumber} has no tracking number. It will be included in the next attempt.",
                    orderId: order.Id, sku: record.KoganOrderId);

                continue;
            }

            var carrier = ResolveCarrier(account, order);
            var shippedDate = KoganHttpClient.FormatDate(shipment.ShippedDateUtc.Value);

            // A single fulfillment for the Kogan order carries every line of this shipment with
            // the same carrier, date and tracking number.
            var orderFulfillments = new List<OrderFulfillment>
            {
                new()
                {
                    Id = record.KoganOrderId,
                    Items = shipmentLines.Select(line => new ItemTracking
                    {
                        OrderItemId = line.Item.KoganOrderItemId,
                        SellerSku = line.Item.SellerSku,
                        ShippingCarrier = carrier,
                        ShippedDateUtc = shippedDate,
                        TrackingNumber = trackingNumber,
                        Quantity = line.Quantity
                    }).ToList()
                }
            };

            var response = await _koganHttpClient.FulfillOrdersAsync(account, orderFulfillments);

            // A failed request stops the loop, so later shipments wait for the retry; sentCount
            // still counts shipments sent earlier in this call.
            if (!response.IsSuccess)
            {
                var error = $"Shipment {shipment.Id}: {response.Error}";
                await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error,
                    $"Kogan: shipment {shipment.Id} of order {order.CustomOrderNumber} failed: {response.Error}",
                    response.FormatDetails(), orderId: order.Id, sku: record.KoganOrderId);
                await FailShipmentAsync(record, error);

                return (sentCount, error);
            }

            var details = response.FormatDetails();
            // Only one fulfillment was sent, so only the first result is read.
            var result = response.Data.First();

            if (KoganHttpClient.IsPending(result))
            {
                var pendingTask = KoganHttpClient.GetTaskIdFromUrl(result.PendingUrl);
                var final = string.IsNullOrEmpty(pendingTask) ? null : await _koganHttpClient.WaitForTaskAsync<List<OrderItemFulfillmentResult>>(account, pendingTask);
                // A missing task id or a null wait result is handled like a task that is still
                // pending, and both go through the retry path.
                if (final == null || (final.IsSuccess && KoganHttpClient.IsPending(final.Data)))
                {
                    var error = $"Shipment {shipment.Id}: the fulfillment task {pendingTask} is still pending.";
                    await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Warning, error, details, orderId: order.Id, sku: record.KoganOrderId);
                    await FailShipmentAsync(record, error);

                    return (sentCount, error);
                }

                details = final.FormatDetails();

                if (!final.IsSuccess)
                {
                    var error = $"Shipment {shipment.Id}: {final.Error}";
                    await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error, error, details, orderId: order.Id, sku: record.KoganOrderId);
                    await FailShipmentAsync(record, error);

                    return (sentCount, error);
                }

                // The finished task result replaces the pending one, so the checks below apply to
                // the final outcome.
                result = final.Data;
            }

            // A failed status for the whole fulfillment takes the retry path without changing any
            // QuantitySent.
            if (string.Equals(result.Status, KoganDefaults.StatusFailed, StringComparison.InvariantCultureIgnoreCase))
            {
                var error = $"Shipment {shipment.Id} failed: {result.Error}";
                await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error,
                    $"Kogan: shipment {shipment.Id} of order {order.CustomOrderNumber} failed: {result.Error}",
                    details, orderId: order.Id, sku: record.KoganOrderId);
                await FailShipmentAsync(record, error);

                return (sentCount, error);
            }

            var lines = result.Body ?? [];
            var failures = new List<(KoganOrderItem Item, KoganError Error)>();

            foreach (var line in shipmentLines)
            {
                // Response lines are matched by Kogan order item id; a line with no entry is
                // recorded as failed with a generic message.
                var outcome = lines.FirstOrDefault(item => item.Id == line.Item.KoganOrderItemId);

                if (string.Equals(outcome?.Result, KoganDefaults.FulfillmentSuccess, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Saved per line, so accepted quantities are kept even if other lines of the
                    // same shipment fail.
                    line.Item.QuantitySent += line.Quantity;
                    await _koganOrderService.UpdateItemAsync(line.Item);
                }
                else
                {
                    failures.Add((line.Item, outcome?.Errors?.FirstOrDefault() ?? new KoganError { Message = "No fulfillment result returned for this item." }));
                }
            }

            if (failures.Any())
            {
                var error = $"Shipment {shipment.Id}: {string.Join("; ", failures.Select(failure => $"{failure.Item.SellerSku}: {failure.Error.ErrorCode} - {failure.Error.Message}"))}";
                await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Error,
                    $"Kogan: shipment {shipment.Id} of order {order.CustomOrderNumber} failed: {error}",
                    details, orderId: order.Id, sku: record.KoganOrderId);

                // If any failed line carries an order-closed code, the record becomes NotRequired.
                // No attempt is counted and no error is returned, matching the order note that
                // fulfillment is no longer possible.
                if (failures.Any(failure => KoganDefaults.OrderClosedErrors.Contains(failure.Error.ErrorCode)))
                {
                    record.ShipmentStatus = KoganShipmentStatus.NotRequired;
                    record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
                    await _koganOrderService.UpdateAsync(record);

                    await AddOrderNoteAsync(order.Id, $"Kogan: {error} - fulfillment no longer possible.");

                    return (sentCount, null);
                }

                // Any permanent error code sets needsFix, which stops automatic retries; other
                // codes follow the normal attempt count.
                await FailShipmentAsync(record, error, failures.Any(failure => KoganDefaults.PermanentFulfillmentErrors.Contains(failure.Error.ErrorCode)));

                return (sentCount, error);
            }

            // Stamped with the UTC time in round-trip format only after every line was accepted;
            // this is what makes later runs skip the shipment.
            await _genericAttributeService.SaveAttributeAsync(shipment, KoganDefaults.ShipmentSentAttribute, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            sentCount++;

            await AddOrderNoteAsync(order.Id, $"Shipment {shipment.Id}: carrier '{carrier}', tracking number '{trackingNumber}' submitted to Kogan.");
            await _logService.LogAsync(account, KoganLogType.OrderShipment, KoganLogLevel.Information,
                $"Kogan: shipment {shipment.Id} of order {order.CustomOrderNumber} submitted (carrier '{carrier}', tracking number '{trackingNumber}', items: {shipmentLines.Sum(line => line.Quantity)}).",
                details, orderId: order.Id, sku: record.KoganOrderId);
        }

        // Completed needs at least one line, with every line settled by sent plus cancelled;
        // quantity 2 with 1 sent and 1 cancelled counts as settled. A call without errors resets
        // attempts and the next attempt time in either case.
        record.ShipmentStatus = items.Any() && items.All(item => item.QuantitySent + item.QuantityCancelled >= item.Quantity)
            ? KoganShipmentStatus.Completed : KoganShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        record.LastError = trackingMissing ? "Some shipments of the order don't have a tracking number." : null;
        await _koganOrderService.UpdateAsync(record);

        return (sentCount, null);
    }
}
