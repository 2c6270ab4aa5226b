/*
 * Deserialization targets for one page of Kogan categories, mapped by Newtonsoft.Json from
 * snake_case keys; each page carries its Results plus Next and Previous strings for moving between
 * pages.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

public class CategoryPageResponse
{
    [JsonProperty("next")] public string Next { get; set; }
    [JsonProperty("previous")] public string Previous { get; set; }
    [JsonProperty("results")] public List<CategoryDetail> Results { get; set; }
}

public class CategoryDetail
{
    /// <summary>
    /// Id and ParentCategory are nullable longs, so a missing or null key stays null instead of
    /// becoming 0.
    /// </summary>
    [JsonProperty("id")] public long? Id { get; set; }
    [JsonProperty("title")] public string Title { get; set; }
    [JsonProperty("slug")] public string Slug { get; set; }
    [JsonProperty("display")] public string Display { get; set; }
    [JsonProperty("departments")] public List<string> Departments { get; set; }
    [JsonProperty("url")] public string Url { get; set; }
    [JsonProperty("parent_category")] public long? ParentCategory { get; set; }
}
