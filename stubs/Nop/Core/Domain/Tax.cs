// Stand-in for part of nopCommerce (the host): tax settings and tax categories, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxDisplayType { IncludingTax, ExcludingTax }

public class TaxSettings : ISettings
{
    public TaxDisplayType TaxDisplayType { get; set; }
    public bool ShippingIsTaxable { get; set; }
    public int ShippingTaxClassId { get; set; }
}

/// <summary>A tax category; Rate is its tax rate in percent (the stand-in's fixed-rate tax)</summary>
public class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public decimal Rate { get; set; }
}
