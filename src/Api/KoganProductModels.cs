using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

/// <summary>
/// Represents the product wire shapes the Kogan Seller API returns and accepts.
/// PascalCase C# properties, snake_case JSON keys.
/// </summary>
public class ProductCreate
{
    [JsonProperty("product_sku")] public string ProductSku { get; set; }
    [JsonProperty("product_title")] public string ProductTitle { get; set; }
    [JsonProperty("product_subtitle")] public string ProductSubtitle { get; set; }
    [JsonProperty("product_description")] public string ProductDescription { get; set; }
    [JsonProperty("product_gtin")] public string ProductGtin { get; set; }
    [JsonProperty("product_location")] public string ProductLocation { get; set; }
    [JsonProperty("product_condition")] public string ProductCondition { get; set; }
    [JsonProperty("product_type")] public string ItemKind { get; set; }
    [JsonProperty("product_dimensions")] public DimensionsField ProductDimensions { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("category")] public string Category { get; set; }
    [JsonProperty("images")] public List<string> Images { get; set; }
    [JsonProperty("stock")] public int? Stock { get; set; }
    [JsonProperty("offer_data")] public Dictionary<string, OfferDataField> OfferData { get; set; }
    [JsonProperty("facets")] public List<FacetList> Facets { get; set; }
    [JsonProperty("variant")] public VariantGroupField Variant { get; set; }
}

/// <summary>
/// Represents the Kogan product update request body.
/// </summary>
public class ProductUpdate : ProductCreate
{
}

/// <summary>
/// Represents the Kogan inventory and price update request body.
/// </summary>
public class ProductPriceStockUpdate
{
    [JsonProperty("product_sku")] public string ProductSku { get; set; }
    [JsonProperty("offer_data")] public Dictionary<string, OfferDataField> OfferData { get; set; }
    [JsonProperty("stock")] public int? Stock { get; set; }
}

/// <summary>
/// Represents the Kogan product enabled request body.
/// </summary>
public class ProductEnabledUpdate
{
    [JsonProperty("product_sku")] public string ProductSku { get; set; }
    [JsonProperty("enabled")] public bool Enabled { get; set; }
}

/// <summary>
/// Represents Kogan offer data, keyed by currency under the offer_data block.
/// </summary>
public class OfferDataField
{
    [JsonProperty("price")] public string Price { get; set; }
    [JsonProperty("handling_days")] public int? HandlingDays { get; set; }
    [JsonProperty("shipping")] public string Shipping { get; set; }
    [JsonProperty("rrp")] public string Rrp { get; set; }
}

/// <summary>
/// Represents the Kogan product_dimensions block.
/// </summary>
public class DimensionsField
{
    [JsonProperty("length")] public decimal? Length { get; set; }
    [JsonProperty("width")] public decimal? Width { get; set; }
    [JsonProperty("height")] public decimal? Height { get; set; }
    [JsonProperty("weight")] public decimal? Weight { get; set; }
}

/// <summary>
/// Represents a group of Kogan facets.
/// </summary>
public class FacetList
{
    [JsonProperty("group")] public string Group { get; set; }
    [JsonProperty("items")] public List<Facet> Items { get; set; } = new();
}

/// <summary>
/// Represents a Kogan facet.
/// </summary>
public class Facet
{
    [JsonProperty("type")] public string Type { get; set; }
    [JsonProperty("value")] public string Value { get; set; }
}

/// <summary>
/// Represents the Kogan variant match block.
/// </summary>
public class VariantGroupField
{
    [JsonProperty("group_id")] public string GroupId { get; set; }
    [JsonProperty("group_title")] public string GroupTitle { get; set; }
    [JsonProperty("vary_on")] public VariantField VaryOn { get; set; }
    [JsonProperty("vary_on_2")] public VariantField VaryOn2 { get; set; }
    [JsonProperty("vary_on_3")] public VariantField VaryOn3 { get; set; }
}

/// <summary>
/// Represents one Kogan vary-on field.
/// </summary>
public class VariantField
{
    [JsonProperty("group")] public string Group { get; set; }
    [JsonProperty("type")] public string Type { get; set; }
}
