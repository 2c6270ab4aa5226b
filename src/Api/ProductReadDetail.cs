/*
 * Deserialization target for a single product read back from Kogan, mapping snake_case keys onto
 * PascalCase properties. It reuses OfferDataField for the currency-keyed offer_data block, so
 * prices arrive there as strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

/// <summary>
/// Represents the Kogan product detail read response shape.
/// </summary>
public class ProductReadDetail
{
    [JsonProperty("product_sku")] public string ProductSku { get; set; }
    [JsonProperty("product_title")] public string ProductTitle { get; set; }
    [JsonProperty("product_gtin")] public string ProductGtin { get; set; }
    [JsonProperty("brand")] public string Brand { get; set; }
    [JsonProperty("category")] public string Category { get; set; }
    [JsonProperty("category_slug")] public string CategorySlug { get; set; }
    [JsonProperty("stock")] public int? Stock { get; set; }
    [JsonProperty("offer_data")] public Dictionary<string, OfferDataField> OfferData { get; set; }
    /// <summary>
    /// Enabled and Stock are nullable, so an omitted value stays distinct from false or zero.
    /// </summary>
    [JsonProperty("enabled")] public bool? Enabled { get; set; }
    [JsonProperty("store_urls")] public List<StoreUrlField> StoreUrls { get; set; }
    [JsonProperty("created")] public string Created { get; set; }
}
