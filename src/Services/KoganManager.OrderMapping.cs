/*
 * Converts Kogan order data into nopCommerce objects during import. It picks the order language,
 * resolves each ordered SKU to a product (creating a placeholder when needed), builds addresses,
 * splits tax-inclusive amounts and saves the tracking record that links a Kogan order to a nop
 * order. Product resolution tries several lookups in a fixed order. PrepareAddressAsync appends to
 * a caller-owned notes list instead of failing when a country is unknown.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

public partial class KoganManager
{
    #region Helpers

    /// <summary>
    /// Uses the store's enabled languages, falls back to those of all stores (store id 0), and
    /// throws when both lists are empty. An English culture such as "en-AU" is preferred; otherwise
    /// the first language returned is used.
    /// </summary>
    protected virtual async Task<Language> GetOrderLanguageAsync(int storeId)
    {
        var languages = await _languageService.GetAllLanguagesAsync(false, storeId);
        if (!languages.Any())
            languages = await _languageService.GetAllLanguagesAsync(false, 0);

        if (!languages.Any())
            throw new NopException("Kogan requires at least one enabled language.");

        return languages.FirstOrDefault(language => language.LanguageCulture?.StartsWith("en", StringComparison.InvariantCultureIgnoreCase) ?? false)
               ?? languages.First();
    }

    /// <summary>
    /// Resolves a Kogan line in this order: the account's listing for the trimmed SKU,
    /// GetProductAsync, a product whose SKU is the unknown-product prefix plus the Kogan SKU, and
    /// finally the account's UnknownProductBehaviour. A null SKU is treated as empty.
    /// </summary>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindOrderItemProductAsync(KoganAccount account, KoganOrderItemDto item, decimal unitPrice)
    {
        var sku = item.SellerSku?.Trim() ?? string.Empty;
        var listing = await _listingService.GetListingBySkuAsync(account.Id, sku);
        // A listing flagged as a skipped-product marker is ignored here, so its SKU falls through
        // to the other lookups.
        if (listing is not null && !KoganListingService.IsSkippedProductMarker(listing))
        {
            var listingProduct = await _productService.GetProductByIdAsync(listing.ProductId);
            // The listing's combination is loaded only for a positive CombinationId; otherwise the
            // combination is null.
            if (IsValidOrderProduct(listingProduct))
                return (listingProduct, listing.CombinationId > 0 ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(listing.CombinationId) : null);
        }

        var (matchedProduct, matchedCombination) = await GetProductAsync(account, sku);
        if (matchedProduct is not null)
            return (matchedProduct, matchedCombination);

        var unknownSku = KoganDefaults.UnknownProductSkuPrefix + sku;
        var unknownProduct = await _productService.GetProductBySkuAsync(unknownSku);
        if (IsValidOrderProduct(unknownProduct))
            return (unknownProduct, null);

        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
                var virtualProduct = await _productService.GetProductBySkuAsync(KoganDefaults.VirtualProductSku);
                if (IsValidOrderProduct(virtualProduct))
                    return (virtualProduct, null);

                // The shared virtual product is created with a zero price the first time it is
                // needed, and later calls find it by SKU.
                virtualProduct = CreateUnpublishedProduct(KoganDefaults.VirtualProductSku, KoganDefaults.VirtualProductName, decimal.Zero);
                await _productService.InsertProductAsync(virtualProduct);

                return (virtualProduct, null);
            case UnknownProductBehaviour.SkipOrder:
                return (null, null);
            default:
                // By default a per-SKU unpublished product is created at the order's unit price.
                // Its SKU carries the unknown-product prefix, so a later import of the same SKU
                // can find it at the prefix lookup above instead of creating another. For an empty
                // SKU the trim reduces the name to the plain virtual product name.
                var name = (KoganDefaults.VirtualProductName + " " + sku).Trim();
                var createdProduct = CreateUnpublishedProduct(unknownSku, name, unitPrice);
                await _productService.InsertProductAsync(createdProduct);

                await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Information,
                    $"Kogan SKU '{sku}' was not found. Created unpublished product '{name}'.",
                    productId: createdProduct.Id, sku: sku);

                return (createdProduct, null);
        }
    }

    protected virtual async Task<Address> PrepareAddressAsync(KoganAddress address, string email, KoganStoreInfo store, IList<string> notes)
    {
        var country = string.IsNullOrWhiteSpace(address?.Country)
            ? null
            : await _countryService.GetCountryByTwoLetterIsoCodeAsync(address.Country.Trim());
        // A blank or unrecognised country falls back to the store's country, and a note is always
        // added, even when Kogan sent no country.
        if (country is null)
        {
            country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(store.CountryCode);
            notes.Add($"Kogan country '{address?.Country}' was not found in nopCommerce. Store country '{store.CountryCode}' was used instead.");
        }

        StateProvince state = null;
        if (!string.IsNullOrWhiteSpace(address?.StateOrProvince) && country is not null)
        {
            var inputState = address.StateOrProvince.Trim();
            // For an input such as "AU-NSW", the text after the last hyphen ("NSW") is tried as
            // the abbreviation. If that fails, the full input is matched against state names,
            // ignoring case.
            var abbreviation = inputState.Contains('-') ? inputState[(inputState.LastIndexOf('-') + 1)..] : inputState;
            state = await _stateProvinceService.GetStateProvinceByAbbreviationAsync(abbreviation, country.Id)
                    ?? (await _stateProvinceService.GetStateProvincesByCountryIdAsync(country.Id, 0, true))
                    .FirstOrDefault(item => item.Name.Equals(inputState, StringComparison.InvariantCultureIgnoreCase));
        }

        var line1 = address?.AddressLine1?.Trim();
        var line2 = address?.AddressLine2?.Trim();
        // When the second street line is disabled, it is appended to the first so its text is
        // kept. For example, "1 Main St" and "Unit 4" become "1 Main St, Unit 4".
        if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(line2))
        {
            line1 = $"{line1}, {line2}".Trim();
            line2 = null;
        }

        // Names and company are capped at 400 characters. The evening phone is used only when the
        // daytime phone is blank.
        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(address?.FirstName?.Trim(), 400),
            LastName = CommonHelper.EnsureMaximumLength(address?.LastName?.Trim(), 400),
            Email = email,
            Company = CommonHelper.EnsureMaximumLength(address?.CompanyName?.Trim(), 400),
            CountryId = country?.Id,
            StateProvinceId = state?.Id,
            City = address?.City?.Trim(),
            Address1 = line1,
            Address2 = line2,
            ZipPostalCode = address?.PostalCode?.Trim(),
            PhoneNumber = string.IsNullOrWhiteSpace(address?.DaytimePhone) ? address?.EveningPhone?.Trim() : address.DaytimePhone.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Asks the tax service to strip tax from a tax-inclusive amount. For example, 110 with a
    /// reported 10% rate gives (100, 10). A zero amount returns (0, 0) without calling the service.
    /// </summary>
    protected virtual async Task<(decimal Excluding, decimal Rate)> GetAmountExclTaxAsync(Product product, decimal amountInclTax, Customer customer)
    {
        if (amountInclTax == decimal.Zero)
            return (decimal.Zero, decimal.Zero);

        try
        {
            var (excluding, rate) = await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, amountInclTax, includingTax: false, customer, priceIncludesTax: true);
            // A zero rate, or any exception from the tax service, returns the inclusive amount
            // unchanged with a zero rate, so tax calculation never aborts the import.
            return rate > decimal.Zero ? (excluding, rate) : (amountInclTax, decimal.Zero);
        }
        catch
        {
            return (amountInclTax, decimal.Zero);
        }
    }

    /// <summary>
    /// Creates the record when none is passed, setting account, Kogan id and creation time only
    /// then. Otherwise it updates the given record. Text fields are trimmed and cut to 50, 50, 3,
    /// 30 and 4000 characters.
    /// </summary>
    protected virtual async Task<KoganOrder> SaveOrderRecordAsync(KoganAccount account, KoganOrder record, KoganOrderDto koganOrder,
        KoganOrderImportStatus importStatus, int orderId, KoganShipmentStatus shipmentStatus, string error = null)
    {
        var now = DateTime.UtcNow;
        var isNew = record is null;
        record ??= new KoganOrder
        {
            AccountId = account.Id,
            KoganOrderId = CommonHelper.EnsureMaximumLength(koganOrder.Id.Trim(), 50),
            CreatedOnUtc = now
        };

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.OrderLabel = CommonHelper.EnsureMaximumLength(koganOrder.OrderLabel?.Trim(), 50);
        record.CurrencyCode = CommonHelper.EnsureMaximumLength(koganOrder.Currency?.Trim().ToUpperInvariant(), 3);
        record.KoganStatus = CommonHelper.EnsureMaximumLength(koganOrder.OrderStatus?.Trim(), 30);
        // When ParseDate yields null, the previously stored date is kept rather than cleared.
        record.OrderPlacedUtc = ParseDate(koganOrder.OrderDateUtc) ?? record.OrderPlacedUtc;
        record.DeliverByUtc = ParseDate(koganOrder.DeliverByDateUtc) ?? record.DeliverByUtc;
        record.ImportStatus = importStatus;
        record.ShipmentStatus = shipmentStatus;
        // LastError is overwritten on every save, so a call without an error clears an earlier
        // one.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.UpdatedOnUtc = now;

        if (isNew)
            await _koganOrderService.InsertAsync(record);
        else
            await _koganOrderService.UpdateAsync(record);

        return record;
    }

    #endregion
}
