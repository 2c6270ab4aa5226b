using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

/// <summary>
/// Represents a page of products read from Kogan.
/// </summary>
public class ProductPageResponse
{
    [JsonProperty("next")] public string Next { get; set; }
    [JsonProperty("results")] public List<ProductReadDetail> Results { get; set; }
}

/// <summary>
/// Represents the outcome of a product write: the per-SKU errors and warnings.
/// </summary>
public class ProductEditResponse
{
    [JsonProperty("errors")] public List<ProductError> Errors { get; set; }
    [JsonProperty("warnings")] public List<ProductError> Warnings { get; set; }
}

/// <summary>
/// Represents the errors or warnings of one SKU, keyed by field.
/// </summary>
public class ProductError
{
    [JsonProperty("product_sku")] public string ProductSku { get; set; }
    [JsonProperty("errors")] public Dictionary<string, JToken> Errors { get; set; }
    [JsonProperty("warnings")] public Dictionary<string, JToken> Warnings { get; set; }
}

/// <summary>
/// Represents the storefront URL of a product in one Kogan store.
/// </summary>
public class StoreUrlField
{
    [JsonProperty("store_code")] public string StoreCode { get; set; }
    [JsonProperty("url")] public string Url { get; set; }
}
