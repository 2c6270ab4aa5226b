namespace MelveVo.Plugin.Marketplace.Kogan;

/// <summary>
/// Represents a Kogan store setup: the store code, its currency and its country
/// </summary>
public class KoganStoreInfo
{
    public KoganStoreInfo(string storeCode, string currencyCode, string countryCode, string countryName, string displayName)
    {
        StoreCode = storeCode;
        CurrencyCode = currencyCode;
        CountryCode = countryCode;
        CountryName = countryName;
        DisplayName = displayName;
    }

    public string StoreCode { get; }
    public string CurrencyCode { get; }
    public string CountryCode { get; }
    public string CountryName { get; }
    public string DisplayName { get; }
}
