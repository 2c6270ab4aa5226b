using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Media;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the logic that builds a Kogan catalogue product and offer from a nopCommerce product
/// </summary>
public class KoganListingBuilder
{
    #region Fields

    protected readonly ICurrencyService _currencyService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IMeasureService _measureService;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;

    #endregion

    #region Ctor

    public KoganListingBuilder(ICurrencyService currencyService,
        IManufacturerService manufacturerService,
        IMeasureService measureService,
        IPictureService pictureService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        ISpecificationAttributeService specificationAttributeService)
    {
        _currencyService = currencyService;
        _manufacturerService = manufacturerService;
        _measureService = measureService;
        _pictureService = pictureService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _specificationAttributeService = specificationAttributeService;
    }

    #endregion

    #region Utilities

    protected static string GetProductKeyValue(ProductKey productKey, Product product)
    {
        var value = productKey switch
        {
            ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
            ProductKey.Gtin => product.Gtin,
            ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
            _ => product.Sku,
        };

        return value?.Trim() ?? string.Empty;
    }

    protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
    {
        var value = productKey switch
        {
            ProductKey.Gtin => combination.Gtin,
            ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
            ProductKey.Sku => combination.Sku,
            _ => null,
        };

        return value?.Trim() ?? string.Empty;
    }

    protected static string Cut(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            return text;

        return text[..maxLength].TrimEnd();
    }

    protected virtual async Task<IList<(string Name, string Value)>> GetCombinationValuesAsync(ProductAttributeCombination combination)
    {
        var attributes = new List<(int DisplayOrder, int MappingId, string Name, string Value)>();

        if (string.IsNullOrWhiteSpace(combination?.AttributesXml))
            return new List<(string Name, string Value)>();

        foreach (var attributeValue in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
        {
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(attributeValue.ProductAttributeMappingId);
            if (mapping == null)
                continue;

            var name = StripHtml((await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId))?.Name);
            var value = StripHtml(attributeValue.Name);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value) ||
                attributes.Any(item => item.MappingId == mapping.Id))
                continue;

            attributes.Add((mapping.DisplayOrder, mapping.Id, Cut(name, KoganDefaults.MaxFacetValueLength),
                Cut(value, KoganDefaults.MaxFacetValueLength)));
        }

        return attributes.OrderBy(item => item.DisplayOrder).ThenBy(item => item.MappingId)
            .Select(item => (item.Name, item.Value)).ToList();
    }

    protected virtual async Task<(decimal? Price, string Error)> ConvertAmountAsync(KoganAccount account, decimal amount)
    {
        amount *= 1 + account.PriceMarkupPercent / 100m;

        var currency = await _currencyService.GetCurrencyByCodeAsync(account.CurrencyCode);
        if (currency == null)
            return (null, $"Currency '{account.CurrencyCode}' was not found in nopCommerce");

        amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount, currency);

        return (Math.Round(amount, 2, MidpointRounding.AwayFromZero), null);
    }

    #endregion

    #region Methods (Field rules)

    /// <summary>
    /// Converts an HTML fragment into plain text
    /// </summary>
    /// <param name="html">HTML</param>
    /// <returns>Plain text</returns>
    public static string StripHtml(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var withoutTags = Regex.Replace(html, @"<[^>]+>", " ");

        return Regex.Replace(WebUtility.HtmlDecode(withoutTags), @"\s+", " ").Trim();
    }

    /// <summary>
    /// Removes the characters that Kogan doesn't allow in product titles
    /// </summary>
    /// <param name="text">Title</param>
    /// <returns>Title that is safe to send</returns>
    public static string SanitizeTitle(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var result = new StringBuilder();

        foreach (var character in text.Normalize(NormalizationForm.FormD))
        {
            // Drop combining accents that were split off from their letters
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;

            var replacement = character switch
            {
                '–' or '—' or '−' => "-",
                '‘' or '’' or '‚' or '′' => "'",
                '“' or '”' or '„' or '″' => "\"",
                '…' => "...",
                'ß' => "ss",
                '\\' => "/",
                '\u00A0' => " ",
                _ => null,
            };
            if (replacement != null)
            {
                result.Append(replacement);
                continue;
            }

            // Keep printable ASCII and tabs/new lines - everything else is unsupported and is dropped
            if ((character >= ' ' && character <= '~') || character == '\t' || character == '\n' || character == '\r')
                result.Append(character);
        }

        return Cut(Regex.Replace(result.ToString(), @"\s+", " ").Trim(), KoganDefaults.MaxTitleLength);
    }

    /// <summary>
    /// Removes unsupported markup from a product description
    /// </summary>
    /// <param name="html">HTML</param>
    /// <returns>Cleaned HTML</returns>
    public static string CleanDescription(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Scripts and styles aren't allowed at all
        var result = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1\s*>", string.Empty,
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // And neither are links or their attributes
        result = Regex.Replace(result, @"</?a\b[^>]*>", string.Empty, RegexOptions.IgnoreCase);

        return result.Trim();
    }

    /// <summary>
    /// Normalises a global trade identification number (GTIN/EAN)
    /// </summary>
    /// <param name="gtin">GTIN</param>
    /// <returns>Normalised GTIN or null if it's not valid</returns>
    public static string NormalizeGtin(string gtin)
    {
        if (string.IsNullOrWhiteSpace(gtin))
            return null;

        var digits = new string(gtin.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());
        if (digits.Length is not (8 or 12 or 13 or 14) || !digits.All(char.IsDigit))
            return null;

        return digits;
    }

    /// <summary>
    /// Determines whether two identifiers refer to the same code e.g. EAN ≈ UPC-A
    /// </summary>
    /// <param name="first">First identifier</param>
    /// <param name="second">Second identifier</param>
    /// <returns>true when the identifiers match</returns>
    public static bool IsSameIdentifier(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        return string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Formats an amount of money as Kogan expects it
    /// </summary>
    /// <param name="value">Amount</param>
    /// <returns>Formatted amount</returns>
    public static string FormatMoney(decimal value)
    {
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses an amount of money that Kogan returned (e.g. "12.99")
    /// </summary>
    /// <param name="value">Amount</param>
    /// <returns>Amount or null if it couldn't be parsed</returns>
    public static decimal? ParseMoney(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
    }

    /// <summary>
    /// Prepares the offer, price and stock part of the product (used both when creating and updating)
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="price">Price</param>
    /// <param name="rrp">Suggested retail price</param>
    /// <returns>Offer data for the account's currency</returns>
    public static Dictionary<string, OfferDataField> BuildOfferData(KoganAccount account, decimal price, decimal? rrp)
    {
        return new Dictionary<string, OfferDataField>
        {
            [account.CurrencyCode] = new()
            {
                Price = FormatMoney(price),
                Shipping = account.ShippingPrice is null ? null : FormatMoney(account.ShippingPrice.Value),
                HandlingDays = Math.Clamp(account.HandlingDays, 0, KoganDefaults.MaxHandlingDays),
                Rrp = rrp is null ? null : FormatMoney(rrp.Value),
            },
        };
    }

    /// <summary>
    /// Prepares the data that stops an item from being sold (sets the stock to zero)
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="sku">SKU</param>
    /// <returns>Kogan data</returns>
    public static ProductUpdate BuildDelist(KoganAccount account, string sku)
    {
        return new ProductUpdate
        {
            ProductSku = sku,
            Stock = 0,
            OfferData = new Dictionary<string, OfferDataField> { [account.CurrencyCode] = null },
        };
    }

    /// <summary>
    /// Calculates a hash of the data that is sent to Kogan (without the stock and price, because they're synchronised separately)
    /// </summary>
    /// <param name="product">Kogan product</param>
    /// <returns>Hash</returns>
    public static string ComputeDataHash(ProductCreate product)
    {
        var json = JObject.Parse(JsonConvert.SerializeObject(product, KoganHttpClient.SerializerSettings));
        json.Remove(nameof(ProductCreate.Stock));
        json.Remove(nameof(OfferDataField.Price));

        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json.ToString(Formatting.None))));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the SKU of the Kogan product (or its variant)
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <returns>SKU</returns>
    public virtual string GetSku(KoganAccount account, Product product, ProductAttributeCombination combination = null)
    {
        var parent = GetGroupSku(account, product);

        if (combination == null)
            return parent;

        var suffix = GetCombinationKeyValue(account.ProductKey, combination);

        if (!string.IsNullOrEmpty(suffix))
            return $"{account.SkuPrefix?.Trim()}{suffix}";

        return string.IsNullOrEmpty(parent) ? string.Empty : $"{parent}-{combination.Id}";
    }

    /// <summary>
    /// Gets the SKU of the group (parent product)
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <returns>SKU</returns>
    public virtual string GetGroupSku(KoganAccount account, Product product)
    {
        var identifier = GetProductKeyValue(account.ProductKey, product);

        return string.IsNullOrEmpty(identifier) ? string.Empty : $"{account.SkuPrefix?.Trim()}{identifier}";
    }

    /// <summary>
    /// Determines whether the product can currently be offered
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>true when the product can be sold</returns>
    public virtual bool IsAvailable(Product product)
    {
        if (product == null || product.Deleted || !product.Published || product.DisableBuyButton)
            return false;

        var now = DateTime.UtcNow;

        return (!product.AvailableStartDateTimeUtc.HasValue || product.AvailableStartDateTimeUtc.Value <= now)
            && (!product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now);
    }

    /// <summary>
    /// Gets the title presented to the customer
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <returns>Title</returns>
    public virtual async Task<string> GetTitleAsync(Product product, ProductAttributeCombination combination)
    {
        var title = product.Name?.Trim() ?? string.Empty;

        if (combination != null)
        {
            var values = await GetCombinationValuesAsync(combination);

            if (values.Any())
                title = $"{title} - {string.Join(", ", values.Select(value => value.Value))}";
        }

        return SanitizeTitle(title);
    }

    /// <summary>
    /// Gets the subtitle
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Subtitle or null</returns>
    public virtual string GetSubtitle(Product product)
    {
        var subtitle = Cut(StripHtml(product.ShortDescription), KoganDefaults.MaxSubtitleLength);

        return string.IsNullOrEmpty(subtitle) ? null : subtitle;
    }

    /// <summary>
    /// Gets the description
    /// </summary>
    /// <param name="product">Product</param>
    /// <returns>Description</returns>
    public virtual string GetDescription(Product product)
    {
        var description = CleanDescription(product.FullDescription);

        if (!string.IsNullOrWhiteSpace(StripHtml(description)))
            return description;

        return StripHtml(product.ShortDescription);
    }

    /// <summary>
    /// Gets the GTIN/EAN
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <returns>GTIN or null</returns>
    public virtual string GetGtin(Product product, ProductAttributeCombination combination)
    {
        return NormalizeGtin(combination?.Gtin) ?? NormalizeGtin(product.Gtin);
    }

    /// <summary>
    /// Gets the brand
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <returns>Brand name</returns>
    public virtual async Task<string> GetBrandAsync(KoganAccount account, Product product)
    {
        string brand = null;

        var mainManufacturer = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, showHidden: true))
            .OrderBy(item => item.DisplayOrder)
            .FirstOrDefault();

        if (mainManufacturer != null)
            brand = (await _manufacturerService.GetManufacturerByIdAsync(mainManufacturer.ManufacturerId))?.Name?.Trim();

        if (string.IsNullOrWhiteSpace(brand))
            brand = account.DefaultBrand?.Trim();

        brand = Cut(brand, KoganDefaults.MaxBrandLength);

        return brand?.Length >= KoganDefaults.MinBrandLength ? brand : null;
    }

    /// <summary>
    /// Gets the product's images (combination images first). The first image will be the main one.
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <param name="store">Store</param>
    /// <returns>Image URLs</returns>
    public virtual async Task<IList<string>> GetImageUrlsAsync(Product product, ProductAttributeCombination combination, Nop.Core.Domain.Stores.Store store)
    {
        var storeLocation = string.IsNullOrWhiteSpace(store?.Url) ? null : store.Url.TrimEnd('/') + "/";
        var pictureIds = new List<int>();

        if (combination != null)
        {
            foreach (var combinationPicture in await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id))
                pictureIds.Add(combinationPicture.PictureId);
        }

        foreach (var picture in await _pictureService.GetPicturesByProductIdAsync(product.Id, KoganDefaults.MaxImages))
            pictureIds.Add(picture.Id);

        var urls = new List<string>();

        foreach (var pictureId in pictureIds.Distinct().Take(KoganDefaults.MaxImages))
        {
            var url = await _pictureService.GetPictureUrlAsync(pictureId, showDefaultPicture: false, storeLocation: storeLocation);
            if (!string.IsNullOrWhiteSpace(url))
                urls.Add(url);
        }

        return urls;
    }

    /// <summary>
    /// Gets the dimensions and weight of the product
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Dimensions or null when the product has none</returns>
    public virtual async Task<DimensionsField> GetDimensionsAsync(Product product, IList<string> warnings)
    {
        if (product.Length <= 0 && product.Width <= 0 && product.Height <= 0 && product.Weight <= 0)
            return null;

        var meters = await _measureService.GetMeasureDimensionBySystemKeywordAsync("meters");
        var kilograms = await _measureService.GetMeasureWeightBySystemKeywordAsync("kg");

        if (meters == null)
            warnings.Add("Measure dimension 'meters' was not found, dimensions were sent without conversion");
        if (kilograms == null)
            warnings.Add("Measure weight 'kg' was not found, the weight was sent without conversion");

        async Task<decimal> convertDimension(decimal value)
        {
            if (value <= 0)
                return 0;

            var centimetres = meters == null ? value : await _measureService.ConvertFromPrimaryMeasureDimensionAsync(value, meters) * 100;

            return Math.Min(KoganDefaults.MaxDimensionCm, Math.Round(centimetres, 1));
        }

        var weight = product.Weight <= 0
            ? 0
            : Math.Min(KoganDefaults.MaxWeightKg, Math.Round(kilograms == null ? product.Weight : await _measureService.ConvertFromPrimaryMeasureWeightAsync(product.Weight, kilograms), 3));

        return new DimensionsField
        {
            Length = await convertDimension(product.Length),
            Width = await convertDimension(product.Width),
            Height = await convertDimension(product.Height),
            Weight = weight,
        };
    }

    /// <summary>
    /// Gets the searchable and filterable attributes (from the combination and the specification attributes shown on the product page)
    /// </summary>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <returns>Facets or null</returns>
    public virtual async Task<List<FacetList>> GetFacetsAsync(Product product, ProductAttributeCombination combination)
    {
        var facets = new List<FacetList>();

        foreach (var (name, value) in await GetCombinationValuesAsync(combination))
        {
            facets.Add(new FacetList
            {
                Group = name,
                Items = new List<Facet> { new() { Type = name, Value = value } },
            });
        }

        var specifications = new FacetList { Group = KoganDefaults.SpecificationsFacetGroup };

        foreach (var productSpecification in (await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id, showOnProductPage: true)).OrderBy(item => item.DisplayOrder))
        {
            var option = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(productSpecification.SpecificationAttributeOptionId);
            var specification = option == null ? null : await _specificationAttributeService.GetSpecificationAttributeByIdAsync(option.SpecificationAttributeId);

            var name = Cut(StripHtml(specification?.Name), KoganDefaults.MaxFacetValueLength);
            var value = Cut(StripHtml(productSpecification.AttributeType == Nop.Core.Domain.Catalog.SpecificationAttributeType.Option ? option?.Name : productSpecification.CustomValue), KoganDefaults.MaxFacetValueLength);

            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(value) ||
                specifications.Items.Any(item => string.Equals(item.Type, name, StringComparison.InvariantCultureIgnoreCase)))
                continue;

            specifications.Items.Add(new Facet { Type = name, Value = value });
        }

        if (specifications.Items.Any())
            facets.Add(specifications);

        return facets.Any() ? facets : null;
    }

    /// <summary>
    /// Gets the variant information when the product has variants
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <param name="warnings">Warnings</param>
    /// <returns>Variant info or null</returns>
    public virtual async Task<VariantGroupField> GetVariantAsync(KoganAccount account, Product product, ProductAttributeCombination combination, IList<string> warnings)
    {
        var attributes = (await GetCombinationValuesAsync(combination)).Select(item => item.Name).ToList();
        if (!attributes.Any())
            return null;

        if (attributes.Count > KoganDefaults.MaxVaryOnAttributes)
            warnings.Add($"The product has {attributes.Count} varying attributes, but Kogan supports only {KoganDefaults.MaxVaryOnAttributes} of them");

        VariantField getAttribute(int index) => attributes.Count > index ? new VariantField { Group = attributes[index], Type = attributes[index] } : null;

        return new VariantGroupField
        {
            GroupId = GetGroupSku(account, product),
            GroupTitle = SanitizeTitle(product.Name),
            VaryOn = getAttribute(0),
            VaryOn2 = getAttribute(1),
            VaryOn3 = getAttribute(2),
        };
    }

    /// <summary>
    /// Gets the price converted to the account's currency
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <returns>Price and error message (the one that is not null)</returns>
    public virtual async Task<(decimal? Price, string Error)> GetPriceAsync(KoganAccount account, Product product, ProductAttributeCombination combination)
    {
        var price = product.Price;

        if (combination != null)
        {
            if (combination.OverriddenPrice.HasValue)
                price = combination.OverriddenPrice.Value;
            else if (!string.IsNullOrEmpty(combination.AttributesXml))
            {
                foreach (var attributeValue in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
                    price += attributeValue.PriceAdjustmentUsePercentage ? product.Price * attributeValue.PriceAdjustment / 100 : attributeValue.PriceAdjustment;
            }
        }

        var (amount, error) = await ConvertAmountAsync(account, price);
        if (!string.IsNullOrEmpty(error))
            return (null, error);

        return amount <= 0 ? (null, "The price is zero") : (amount, null);
    }

    /// <summary>
    /// Gets the suggested retail price converted to the account's currency
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <param name="price">Price the product is sold for</param>
    /// <returns>RRP or null</returns>
    public virtual async Task<decimal?> GetRrpAsync(KoganAccount account, Product product, decimal price)
    {
        if (product.OldPrice <= 0)
            return null;

        var (amount, _) = await ConvertAmountAsync(account, product.OldPrice);
        return amount > price ? amount : null;
    }

    /// <summary>
    /// Gets the stock the product should have on Kogan
    /// </summary>
    /// <param name="account">Kogan account</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination or null</param>
    /// <param name="isCombinationRow">Whether the row is a product's variant</param>
    /// <returns>Stock</returns>
    public virtual async Task<int> GetStockAsync(KoganAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
    {
        if (!IsAvailable(product) || (isCombinationRow && combination == null))
            return 0;

        var stock = product.ManageInventoryMethod switch
        {
            Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
            Nop.Core.Domain.Catalog.ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
            _ => account.DefaultStock,
        };

        stock -= Math.Max(0, account.StockReserve);
        if (account.MaxStock > 0)
            stock = Math.Min(stock, account.MaxStock);

        return Math.Clamp(stock, 0, KoganDefaults.MaxStock);
    }

    /// <summary>
    /// Builds the full Kogan product and offer
    /// </summary>
    /// <param name="context">Product context</param>
    /// <param name="forUpdate">true when the data is for an existing catalogue entry</param>
    /// <returns>Build result</returns>
    public virtual async Task<KoganBuildResult> BuildProductAsync(KoganListingContext context, bool forUpdate)
    {
        var account = context.Account;
        var product = context.Product;
        var combination = context.Combination;
        var result = new KoganBuildResult();

        if (string.IsNullOrWhiteSpace(context.Category))
        {
            result.Reason = "Kogan category isn't set for the product";
            return result;
        }

        var description = GetDescription(product);
        if (string.IsNullOrWhiteSpace(description))
        {
            result.Reason = "The product doesn't have a description (Kogan listing requires one)";
            return result;
        }

        var images = await GetImageUrlsAsync(product, combination, context.Store);
        if (!images.Any())
        {
            result.Reason = "The product doesn't have an image (Kogan listing requires one)";
            return result;
        }

        var title = await GetTitleAsync(product, combination);
        if (string.IsNullOrWhiteSpace(title))
        {
            result.Reason = "The product doesn't have a title";
            return result;
        }

        ProductCreate data = forUpdate ? new ProductUpdate() : new ProductCreate();
        data.ProductSku = context.Listing.Sku;
        data.ProductTitle = title;
        data.ProductSubtitle = GetSubtitle(product);
        data.ProductDescription = description;
        data.ProductGtin = GetGtin(product, combination);
        data.ProductLocation = string.IsNullOrWhiteSpace(account.ProductLocation) ? null : account.ProductLocation.Trim().ToUpperInvariant();
        data.ProductCondition = KoganDefaults.ProductCondition;
        data.ItemKind = KoganDefaults.PhysicalItemKind;
        data.ProductDimensions = await GetDimensionsAsync(product, result.Warnings);
        data.Brand = await GetBrandAsync(account, product);
        data.Category = context.Category;
        data.Images = images.ToList();
        data.Facets = await GetFacetsAsync(product, combination);
        data.Variant = combination == null ? null : await GetVariantAsync(account, product, combination, result.Warnings);
        result.Hash = ComputeDataHash(data);

        if (!forUpdate || account.UploadPrices)
        {
            var (price, error) = await GetPriceAsync(account, product, combination);
            if (price == null)
            {
                result.Error = error;
                return result;
            }

            data.OfferData = BuildOfferData(account, price.Value, await GetRrpAsync(account, product, price.Value));
            result.Price = price;
        }

        if (!forUpdate || account.UploadStock)
        {
            data.Stock = await GetStockAsync(account, product, combination, combination != null);
            result.Stock = data.Stock;
        }

        result.Product = data;

        return result;
    }

    #endregion
}
