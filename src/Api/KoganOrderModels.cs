/*
 * Newtonsoft.Json shapes for orders exchanged with the Kogan Seller API, keyed with PascalCase
 * JSON names and an upper-case ID. KoganOrderDto is the read side: it nests two KoganAddress
 * blocks, the ordered lines as KoganOrderItemDto, and the lines already dispatched or cancelled.
 * The write side is OrderFulfillment, which sends ItemTracking rows, and OrderCancellationRequest,
 * which reuses OrderItemCancellation, the same type the order uses for CancelledItems.
 * OrderItemFulfillmentResult reports the outcome per line along with any KoganError entries.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

/// <summary>
/// Represents the order-side wire shapes the Kogan Seller API returns and accepts.
/// </summary>
public class KoganOrderDto
{
    /// <summary>
    /// Order and line identifiers are strings, unlike the numeric ID on KoganError, so they are
    /// carried through without any numeric parsing.
    /// </summary>
    [JsonProperty("ID")] public string Id { get; set; }
    [JsonProperty("OrderLabel")] public string OrderLabel { get; set; }
    [JsonProperty("Currency")] public string Currency { get; set; }
    [JsonProperty("OrderStatus")] public string OrderStatus { get; set; }
    /// <summary>
    /// Dates are typed as strings, so turning OrderDateUtc or DeliverByDateUtc into a DateTime is
    /// left to whichever code reads the order.
    /// </summary>
    [JsonProperty("OrderDateUtc")] public string OrderDateUtc { get; set; }
    [JsonProperty("DeliverByDateUtc")] public string DeliverByDateUtc { get; set; }
    [JsonProperty("RequestedShippingMethod")] public string RequestedShippingMethod { get; set; }
    /// <summary>
    /// Order totals are nullable, so a missing or null total stays null; the line UnitPrice is not,
    /// so a missing UnitPrice reads as 0 and a JSON null for it fails deserialization.
    /// </summary>
    [JsonProperty("TotalPrice")] public decimal? TotalPrice { get; set; }
    [JsonProperty("TotalShippingPrice")] public decimal? TotalShippingPrice { get; set; }
    [JsonProperty("VatInclusive")] public bool? VatInclusive { get; set; }
    [JsonProperty("BuyerAddress")] public KoganAddress BuyerAddress { get; set; }
    [JsonProperty("ShippingAddress")] public KoganAddress ShippingAddress { get; set; }
    [JsonProperty("SpecialInstructions")] public string SpecialInstructions { get; set; }
    [JsonProperty("PrivateNotes")] public string PrivateNotes { get; set; }
    [JsonProperty("Items")] public List<KoganOrderItemDto> Items { get; set; }
    /// <summary>
    /// DispatchedItems and CancelledItems have no initializer, so they are null when the response
    /// omits them and readers must check before iterating.
    /// </summary>
    [JsonProperty("DispatchedItems")] public List<DispatchedLine> DispatchedItems { get; set; }
    [JsonProperty("CancelledItems")] public List<OrderItemCancellation> CancelledItems { get; set; }
}

/// <summary>
/// Represents an order line item on a Kogan order.
/// </summary>
public class KoganOrderItemDto
{
    [JsonProperty("ID")] public string Id { get; set; }
    [JsonProperty("SellerSku")] public string SellerSku { get; set; }
    /// <summary>
    /// Quantity and UnitPrice are non-nullable, so an absent key deserializes as 0 rather than
    /// null.
    /// </summary>
    [JsonProperty("Quantity")] public int Quantity { get; set; }
    [JsonProperty("UnitPrice")] public decimal UnitPrice { get; set; }
}

/// <summary>
/// Represents a buyer or shipping address.
/// </summary>
public class KoganAddress
{
    [JsonProperty("FirstName")] public string FirstName { get; set; }
    [JsonProperty("LastName")] public string LastName { get; set; }
    [JsonProperty("CompanyName")] public string CompanyName { get; set; }
    [JsonProperty("AddressLine1")] public string AddressLine1 { get; set; }
    [JsonProperty("AddressLine2")] public string AddressLine2 { get; set; }
    [JsonProperty("City")] public string City { get; set; }
    [JsonProperty("StateOrProvince")] public string StateOrProvince { get; set; }
    [JsonProperty("PostalCode")] public string PostalCode { get; set; }
    [JsonProperty("Country")] public string Country { get; set; }
    [JsonProperty("DaytimePhone")] public string DaytimePhone { get; set; }
    [JsonProperty("EveningPhone")] public string EveningPhone { get; set; }
}

/// <summary>
/// Represents a dispatched order line item.
/// </summary>
public class DispatchedLine
{
    [JsonProperty("ID")] public string Id { get; set; }
    [JsonProperty("SellerSku")] public string SellerSku { get; set; }
    [JsonProperty("Quantity")] public int Quantity { get; set; }
    [JsonProperty("DispatchDateUtc")] public string DispatchDateUtc { get; set; }
    [JsonProperty("Carrier")] public string Carrier { get; set; }
    [JsonProperty("TrackingNumber")] public string TrackingNumber { get; set; }
}

/// <summary>
/// Represents a cancelled order line item.
/// </summary>
public class OrderItemCancellation
{
    [JsonProperty("ID")] public string Id { get; set; }
    [JsonProperty("SellerSku")] public string SellerSku { get; set; }
    [JsonProperty("Quantity")] public int Quantity { get; set; }
    [JsonProperty("Reason")] public string Reason { get; set; }
}

/// <summary>
/// Represents a request to cancel an order.
/// </summary>
public class OrderCancellationRequest
{
    [JsonProperty("OrderID")] public string OrderId { get; set; }
    /// <summary>
    /// Items starts as an empty list, so lines can be added straight away, and a request with no
    /// lines serializes as an empty array rather than null.
    /// </summary>
    [JsonProperty("Items")] public List<OrderItemCancellation> Items { get; set; } = new();
}

/// <summary>
/// Represents an order fulfillment request.
/// </summary>
public class OrderFulfillment
{
    [JsonProperty("ID")] public string Id { get; set; }
    /// <summary>
    /// Items starts empty here too, so a fulfillment built without tracking rows still sends an
    /// Items array.
    /// </summary>
    [JsonProperty("Items")] public List<ItemTracking> Items { get; set; } = new();
}

/// <summary>
/// Represents tracking information for an order line item.
/// </summary>
public class ItemTracking
{
    /// <summary>
    /// A tracking row names its order line under the OrderItemID key, whereas DispatchedLine and
    /// OrderItemCancellation carry their identifier under ID.
    /// </summary>
    [JsonProperty("OrderItemID")] public string OrderItemId { get; set; }
    [JsonProperty("SellerSku")] public string SellerSku { get; set; }
    [JsonProperty("Quantity")] public int Quantity { get; set; }
    /// <summary>
    /// ShippedDateUtc is a plain string, so the caller decides the date format that is sent.
    /// </summary>
    [JsonProperty("ShippedDateUtc")] public string ShippedDateUtc { get; set; }
    [JsonProperty("TrackingNumber")] public string TrackingNumber { get; set; }
    [JsonProperty("ShippingCarrier")] public string ShippingCarrier { get; set; }
}

/// <summary>
/// Represents a fulfillment processing result for an order line item.
/// </summary>
public class OrderItemFulfillmentResult
{
    [JsonProperty("ID")] public string Id { get; set; }
    [JsonProperty("Result")] public string Result { get; set; }
    /// <summary>
    /// Errors has no initializer and is null when the response leaves it out; Result is kept as a
    /// raw string and is not interpreted here.
    /// </summary>
    [JsonProperty("Errors")] public List<KoganError> Errors { get; set; }
}

/// <summary>
/// Represents a Kogan catalogue or order processing error.
/// </summary>
public class KoganError
{
    /// <summary>
    /// Unlike the string IDs on orders and lines, this ID is a nullable int, so a non-numeric ID in
    /// the response would fail deserialization.
    /// </summary>
    [JsonProperty("ID")] public int? Id { get; set; }
    [JsonProperty("ErrorCode")] public string ErrorCode { get; set; }
    [JsonProperty("Message")] public string Message { get; set; }
}
