// Stand-in for part of nopCommerce (the host): shipments, their items and the shipment sent event, written from the plug-in's calls.
namespace Nop.Core.Domain.Shipping;

public enum ShippingStatus { ShippingNotRequired, NotYetShipped, PartiallyShipped, Shipped }

public class Shipment : BaseEntity
{
    public int OrderId { get; set; }
    public string TrackingNumber { get; set; }
    public DateTime? ShippedDateUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class ShipmentItem : BaseEntity
{
    public int ShipmentId { get; set; }
    public int OrderItemId { get; set; }
    public int Quantity { get; set; }
}

public class ShipmentSentEvent(Shipment shipment)
{
    public Shipment Shipment { get; } = shipment;
}
