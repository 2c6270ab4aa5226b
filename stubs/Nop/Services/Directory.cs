// Stand-in for part of nopCommerce (the host): countries, states, currencies and measures, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
}

public class CountryService(IRepository<Country> countries) : ICountryService
{
    public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) => Task.FromResult(string.IsNullOrEmpty(twoLetterIsoCode) ? null
        : countries.Table.FirstOrDefault(country => string.Equals(country.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false);
}

/// <summary>The stand-in keeps one name per state, so languageId changes nothing</summary>
public class StateProvinceService(IRepository<StateProvince> states) : IStateProvinceService
{
    public Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null) => Task.FromResult(
        string.IsNullOrEmpty(abbreviation) ? null : states.Table.FirstOrDefault(state =>
            string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase) && (countryId == null || state.CountryId == countryId)));

    /// <summary>
    /// The states are sorted by name only, whereas nopCommerce sorts by display order and then by
    /// name.
    /// </summary>
    public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
        states.GetAllAsync(query => query.Where(state => state.CountryId == countryId && (showHidden || state.Published)).OrderBy(state => state.Name));
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
    Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
}

public class CurrencyService(IRepository<Currency> currencies, CurrencySettings currencySettings) : ICurrencyService
{
    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencies.GetByIdAsync(currencyId);

    public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) => Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
        : currencies.Table.FirstOrDefault(currency => string.Equals(currency.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)));

    /// <summary>amount * target rate / primary store currency rate</summary>
    public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
    {
        var primary = await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
        if (primary == null || primary.Rate == decimal.Zero)
            throw new NopException("Primary store currency cannot be loaded");

        return amount * targetCurrency.Rate / primary.Rate;
    }
}

public interface IMeasureService
{
    Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
    Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
    Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension);
    Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight);
}

/// <summary>A unit's Ratio is its size in primary units, so a value in primary units is value / Ratio target units</summary>
public class MeasureService(IRepository<MeasureDimension> dimensions, IRepository<MeasureWeight> weights) : IMeasureService
{
    public Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword) => Task.FromResult(
        dimensions.Table.FirstOrDefault(item => string.Equals(item.SystemKeyword, systemKeyword, StringComparison.OrdinalIgnoreCase)));

    public Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword) => Task.FromResult(
        weights.Table.FirstOrDefault(item => string.Equals(item.SystemKeyword, systemKeyword, StringComparison.OrdinalIgnoreCase)));

    public Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension) =>
        Task.FromResult(Convert(value, targetMeasureDimension.Ratio));

    public Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight) =>
        Task.FromResult(Convert(value, targetMeasureWeight.Ratio));

    /// <summary>
    /// The stub divides by the ratio, whereas nopCommerce multiplies by it and returns the value
    /// unchanged for zero or for the primary measure: for value 2 and ratio 4 this stub gives 0.5
    /// and nopCommerce gives 8.
    /// </summary>
    protected static decimal Convert(decimal value, decimal ratio) =>
        ratio > decimal.Zero ? value / ratio : throw new NopException("The measure's ratio must be above zero");
}
