using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Hands the shop's order cancellations and sent shipments to the Kogan manager
/// </summary>
public class EventConsumer : IConsumer<OrderCancelledEvent>, IConsumer<ShipmentSentEvent>
{
    protected readonly KoganManager _koganManager;

    public EventConsumer(KoganManager koganManager)
    {
        _koganManager = koganManager;
    }

    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _koganManager.MarkCancelledInNopAsync(eventMessage.Order);
    }

    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _koganManager.QueueShipmentAsync(eventMessage.Shipment);
    }
}
