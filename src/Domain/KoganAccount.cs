/*
 * Stores one Kogan seller account. It records the shop store it serves, its credentials and test
 * or live environment, and its settings for listing products, building SKUs, pricing and stock. It
 * also holds the settings for importing orders, cancelling on Kogan and sending shipments. Each of
 * the three enum properties is a view over an integer Id column. Reading casts the stored number
 * to the enum, and writing stores the enum's number, so the two never disagree. A number with no
 * enum member reads back as an unnamed enum value.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents a Kogan seller account connected to a store
/// </summary>
public class KoganAccount : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public int DisplayOrder { get; set; }
    public string SellerId { get; set; }
    public string SellerToken { get; set; }
    public bool UseTestEnvironment { get; set; }
    public string CurrencyCode { get; set; }
    public string ConnectionInfo { get; set; }
    public int ListingModeId { get; set; }
    public int ProductKeyId { get; set; }
    public string SkuPrefix { get; set; }
    public string DefaultCategory { get; set; }
    public string DefaultCategoryName { get; set; }
    public string DefaultBrand { get; set; }
    public string ProductLocation { get; set; }
    public int HandlingDays { get; set; }
    public decimal? ShippingPrice { get; set; }
    public bool CanDisableProducts { get; set; }
    public bool UploadPrices { get; set; }
    public decimal PriceMarkupPercent { get; set; }
    public bool UploadStock { get; set; }
    public int StockReserve { get; set; }
    public int MaxStock { get; set; }
    public int DefaultStock { get; set; }
    public bool ImportOrders { get; set; }
    public DateTime? ImportOrdersFromUtc { get; set; }
    public DateTime? LastOrdersSyncUtc { get; set; }
    public string VirtualCustomerEmail { get; set; }
    public int UnknownProductBehaviourId { get; set; }
    public bool CancelOnKogan { get; set; }
    public string CancellationReason { get; set; }
    public bool UploadShipments { get; set; }
    public string DefaultCarrierCode { get; set; }
    public string CarrierMapping { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// Example: ListingModeId 1 reads as Automatic, and setting ProductKey to Gtin stores 2 in
    /// ProductKeyId.
    /// </summary>
    public ListingMode ListingMode
    {
        get => (ListingMode)ListingModeId;
        set => ListingModeId = (int)value;
    }

    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }
}
