using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Events;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Hands the shop's order cancellations and sent shipments to the Kogan manager
/// </summary>
public class EventConsumer : IConsumer<OrderCancelledEvent>, IConsumer<ShipmentSentEvent>
{
    #region Fields

    protected readonly KoganManager _koganManager;

    #endregion

    #region Ctor

    public EventConsumer(KoganManager koganManager)
    {
        _koganManager = koganManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Handles the order cancelled event: queues the cancellation of the Kogan order
    /// </summary>
    public async Task HandleEventAsync(OrderCancelledEvent eventMessage)
    {
        await _koganManager.MarkCancelledInNopAsync(eventMessage.Order);
    }

    /// <summary>
    /// Handles the shipment sent event: queues the Kogan shipment of the order
    /// </summary>
    public async Task HandleEventAsync(ShipmentSentEvent eventMessage)
    {
        await _koganManager.QueueShipmentAsync(eventMessage.Shipment);
    }

    #endregion
}
