// Stand-in for part of nopCommerce (the host): shipments and their items, written from the plug-in's calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

/// <summary>
/// Reads and adds shipments and shipment items through two repositories, returning each list
/// ordered by Id.
/// </summary>
public interface IShipmentService
{
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
    Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
    Task InsertShipmentAsync(Shipment shipment);
    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public class ShipmentService(IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems) : IShipmentService
{
    public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        shipments.GetAllAsync(query => query.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id));

    public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId) =>
        shipmentItems.GetAllAsync(query => query.Where(item => item.ShipmentId == shipmentId).OrderBy(item => item.Id));

    public Task InsertShipmentAsync(Shipment shipment) => shipments.InsertAsync(shipment);

    public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => shipmentItems.InsertAsync(shipmentItem);
}
