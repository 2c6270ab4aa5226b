// Stand-in for part of nopCommerce (the host): tax by a fixed rate per tax category, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

public interface ITaxService
{
    Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax,
        Customer customer, bool priceIncludesTax);
    Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer);
}

/// <summary>The rate is the tax category's Rate (0 for a tax-exempt customer or an unknown category); shipping prices exclude tax</summary>
public class TaxService(IRepository<TaxCategory> taxCategories, TaxSettings taxSettings) : ITaxService
{
    protected async Task<(decimal price, decimal taxRate)> CalculateAsync(int taxCategoryId, decimal price, bool includingTax,
        Customer customer, bool priceIncludesTax)
    {
        var rate = customer?.IsTaxExempt == true ? decimal.Zero : (await taxCategories.GetByIdAsync(taxCategoryId))?.Rate ?? decimal.Zero;
        if (includingTax == priceIncludesTax)
            return (price, rate);

        return (includingTax ? price * (1 + rate / 100m) : price / (1 + rate / 100m), rate);
    }

    public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax,
        Customer customer, bool priceIncludesTax) => CalculateAsync(taxCategoryId, price, includingTax, customer, priceIncludesTax);

    public Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, bool includingTax, Customer customer) =>
        taxSettings.ShippingIsTaxable
            ? CalculateAsync(taxSettings.ShippingTaxClassId, price, includingTax, customer, false)
            : Task.FromResult((price, decimal.Zero));
}
