namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// How products get listed on Kogan
/// </summary>
public enum ListingMode
{
    Manual = 0,
    Automatic = 1
}

/// <summary>
/// The product value the Kogan SKU is built from
/// </summary>
public enum ProductKey
{
    Sku = 0,
    Id = 1,
    Gtin = 2,
    ManufacturerPartNumber = 3
}

/// <summary>
/// What an order import does with a Kogan SKU that matches no shop product
/// </summary>
public enum UnknownProductBehaviour
{
    CreateUnpublishedProduct = 0,
    UseOneVirtualProduct = 1,
    SkipOrder = 2
}

/// <summary>
/// How a product is sold: as itself, or through its attribute combinations
/// </summary>
public enum FulfillmentType
{
    AutomaticThroughSettlement = 0,
    AttributeCombinations = 1
}

/// <summary>
/// Listing status
/// </summary>
public enum KoganListingStatus
{
    Pending = 0,
    Processing = 1,
    Submitted = 2,
    Active = 3,
    Inactive = 4,
    Error = 5,
    Abandoned = 6,
    Skipped = 7,
    Removed = 8
}

/// <summary>
/// Order import status
/// </summary>
public enum KoganOrderImportStatus
{
    Imported = 0,
    Skipped = 1,
    Failed = 2
}

/// <summary>
/// Status of sending an order's shipments to Kogan
/// </summary>
public enum KoganShipmentStatus
{
    None = 0,
    NotRequired = 1,
    WaitingForShipment = 2,
    Pending = 3,
    Completed = 4,
    Failed = 5,
    Abandoned = 6
}

/// <summary>
/// Status of a cancellation sent to Kogan
/// </summary>
public enum KoganCancelStatus
{
    None = 0,
    Pending = 1,
    Sent = 2,
    Failed = 3
}

/// <summary>
/// Log entry type
/// </summary>
public enum KoganLogType
{
    Connection = 0,
    Catalog = 1,
    Listing = 2,
    PriceStock = 3,
    OrderImport = 4,
    OrderShipment = 5,
    OrderCancellation = 6,
    Maintenance = 7
}

/// <summary>
/// Log entry level
/// </summary>
public enum KoganLogLevel
{
    Debug = 0,
    Information = 1,
    Warning = 2,
    Error = 3
}
