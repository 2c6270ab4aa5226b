// Stand-in for part of nopCommerce (the host): countries, states, currencies and measures, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }
    public string TwoLetterIsoCode { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }
    public string Name { get; set; }
    public string Abbreviation { get; set; }
    public bool Published { get; set; } = true;
}

public class Currency : BaseEntity
{
    public string Name { get; set; }
    public string CurrencyCode { get; set; }
    /// <summary>Exchange rate against the primary exchange rate currency</summary>
    public decimal Rate { get; set; } = 1;
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}

/// <summary>A length unit; Ratio is its size in the primary dimension's units</summary>
public class MeasureDimension : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; } = 1;
}

/// <summary>A weight unit; Ratio is its size in the primary weight's units</summary>
public class MeasureWeight : BaseEntity
{
    public string Name { get; set; }
    public string SystemKeyword { get; set; }
    public decimal Ratio { get; set; } = 1;
}
