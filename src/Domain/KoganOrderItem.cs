using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents a line of a Kogan order and what was dispatched, cancelled and sent of it
/// </summary>
public class KoganOrderItem : BaseEntity
{
    public int KoganOrderId { get; set; }
    public string KoganOrderItemId { get; set; }
    public int OrderItemId { get; set; }
    public string SellerSku { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public int QuantityDispatched { get; set; }
    public int QuantityCancelled { get; set; }
    public int QuantitySent { get; set; }
}
