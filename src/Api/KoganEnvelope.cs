using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Api;

/// <summary>
/// Represents the Kogan Seller API response envelope.
/// </summary>
public class KoganEnvelope<TBody>
{
    [JsonProperty("status")] public string Status { get; set; }
    [JsonProperty("pending_url")] public string PendingUrl { get; set; }
    [JsonProperty("body")] public TBody Body { get; set; }
    [JsonProperty("error")] public string Error { get; set; }
}

/// <summary>
/// Represents the flat wire error Kogan returns on authentication failure.
/// </summary>
public class AuthenticationError
{
    [JsonProperty("detail")] public string Detail { get; set; }
}
