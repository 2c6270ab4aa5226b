// Stand-in for part of nopCommerce (the host): orders, order processing (cancel, ship) and order numbers, written from the plug-in's calls.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;

namespace Nop.Services.Orders;

public interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task InsertOrderNoteAsync(OrderNote orderNote);
}

public class OrderService(IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<OrderNote> orderNotes) : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int orderId) => orders.GetByIdAsync(orderId);

    public Task InsertOrderAsync(Order order) => orders.InsertAsync(order);

    public Task UpdateOrderAsync(Order order) => orders.UpdateAsync(order);

    public Task InsertOrderItemAsync(OrderItem orderItem) => orderItems.InsertAsync(orderItem);

    public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNotes.InsertAsync(orderNote);
}

public interface IOrderProcessingService
{
    Task CancelOrderAsync(Order order, bool notifyCustomer);
    Task ShipAsync(Shipment shipment, bool notifyCustomer);
}

/// <summary>The stand-in sends no e-mails, so notifyCustomer changes nothing</summary>
public class OrderProcessingService(IOrderService orderService, IProductService productService, IEventPublisher eventPublisher,
    IRepository<OrderItem> orderItems, IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems) : IOrderProcessingService
{
    protected Task AddNoteAsync(Order order, string note) =>
        orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

    /// <summary>Cancels the order, puts its items back in stock and publishes OrderCancelledEvent</summary>
    public async Task CancelOrderAsync(Order order, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (order.OrderStatus == OrderStatus.Cancelled)
            throw new NopException("Cannot do cancel for order.");

        order.OrderStatus = OrderStatus.Cancelled;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, "Order has been cancelled");

        foreach (var item in orderItems.Table.Where(item => item.OrderId == order.Id).ToList())
        {
            if (await productService.GetProductByIdAsync(item.ProductId) is { } product)
                await productService.AdjustInventoryAsync(product, item.Quantity, item.AttributesXml,
                    $"The stock quantity has been increased by cancelling the order #{order.Id}");
        }

        await eventPublisher.PublishAsync(new OrderCancelledEvent(order));
    }

    /// <summary>Marks the shipment shipped, sets the order's shipping status from its shipped items and publishes ShipmentSentEvent</summary>
    public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
    {
        ArgumentNullException.ThrowIfNull(shipment);
        var order = await orderService.GetOrderByIdAsync(shipment.OrderId) ?? throw new NopException("Order cannot be loaded");
        if (shipment.ShippedDateUtc.HasValue)
            throw new NopException("This shipment is already shipped");

        shipment.ShippedDateUtc = DateTime.UtcNow;
        await shipments.UpdateAsync(shipment);

        var shippedIds = shipments.Table.Where(item => item.OrderId == order.Id && item.ShippedDateUtc.HasValue).Select(item => item.Id).ToHashSet();
        var shipped = shipmentItems.Table.Where(item => shippedIds.Contains(item.ShipmentId))
            .GroupBy(item => item.OrderItemId).ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity));
        // Every order item is counted and the order status is not checked again, whereas
        // nopCommerce runs its order status check after shipping, which can complete the order.
        order.ShippingStatus = orderItems.Table.Where(item => item.OrderId == order.Id).ToList()
            .All(item => shipped.GetValueOrDefault(item.Id) >= item.Quantity) ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");

        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }
}

public interface ICustomNumberFormatter
{
    string GenerateOrderCustomNumber(Order order);
}

/// <summary>The order number is the order's id</summary>
public class CustomNumberFormatter : ICustomNumberFormatter
{
    /// <summary>
    /// The order number mask setting is ignored, whereas nopCommerce fills in its mask and uses the
    /// plain id only when the mask is empty.
    /// </summary>
    public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
}
