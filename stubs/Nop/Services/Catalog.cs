// Stand-in for part of nopCommerce (the host): the catalog services over the in-memory repositories, written from the plug-in's calls.
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

public interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task<int> GetTotalStockQuantityAsync(Product product);
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
}

public class ProductService(IRepository<Product> products, IRepository<ProductAttributeCombination> combinations) : IProductService
{
    public Task<Product> GetProductByIdAsync(int productId) => products.GetByIdAsync(productId);

    public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds) => products.GetByIdsAsync(productIds);

    public Task<Product> GetProductBySkuAsync(string sku)
    {
        sku = sku?.Trim();
        return Task.FromResult(string.IsNullOrEmpty(sku) ? null
            : products.Table.Where(product => !product.Deleted && product.Sku == sku).OrderBy(product => product.Id).FirstOrDefault());
    }

    public Task InsertProductAsync(Product product) => products.InsertAsync(product);

    public Task<int> GetTotalStockQuantityAsync(Product product) => Task.FromResult(product.StockQuantity);

    /// <summary>Changes the stock of the product, or of its combination with the same attributes when stock is kept by attributes</summary>
    public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        if (quantityToChange == 0)
            return;

        if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
        {
            product.StockQuantity += quantityToChange;
            await products.UpdateAsync(product);
        }
        else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
        {
            var values = ProductAttributeParser.ParseValues(attributesXml);
            var combination = combinations.Table.Where(item => item.ProductId == product.Id).OrderBy(item => item.Id).ToList()
                .FirstOrDefault(item => ProductAttributeParser.ParseValues(item.AttributesXml).SetEquals(values));
            if (combination == null)
                return;

            combination.StockQuantity += quantityToChange;
            await combinations.UpdateAsync(combination);
        }
    }
}

public interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId);
}

public class ProductAttributeService(IRepository<ProductAttribute> attributes, IRepository<ProductAttributeMapping> mappings,
    IRepository<ProductAttributeCombination> combinations, IRepository<ProductAttributeCombinationPicture> combinationPictures,
    IRepository<Product> products) : IProductAttributeService
{
    public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => attributes.GetByIdAsync(productAttributeId);

    public Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) => mappings.GetByIdAsync(productAttributeMappingId);

    public Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        combinations.GetAllAsync(query => query.Where(item => item.ProductId == productId).OrderBy(item => item.Id));

    public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        combinations.GetByIdAsync(productAttributeCombinationId);

    /// <summary>The first combination with the SKU whose product is not deleted</summary>
    public Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        sku = sku?.Trim();
        var liveProductIds = products.Table.Where(product => !product.Deleted).Select(product => product.Id).ToHashSet();
        return Task.FromResult(string.IsNullOrEmpty(sku) ? null : combinations.Table
            .Where(item => item.Sku == sku && liveProductIds.Contains(item.ProductId)).OrderBy(item => item.Id).FirstOrDefault());
    }

    public Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId) =>
        combinationPictures.GetAllAsync(query => query.Where(item => item.ProductAttributeCombinationId == productAttributeCombinationId).OrderBy(item => item.Id));
}

public interface IProductAttributeParser
{
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml);
}

/// <summary>
/// Reads the attributes XML: &lt;Attributes&gt;&lt;ProductAttribute ID="mappingId"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;valueId&lt;/Value&gt;...
/// </summary>
public class ProductAttributeParser(IRepository<ProductAttributeValue> values) : IProductAttributeParser
{
    /// <summary>The (mapping id, value) pairs of the XML; empty for empty or malformed XML</summary>
    internal static HashSet<(int MappingId, string Value)> ParseValues(string attributesXml)
    {
        var pairs = new HashSet<(int, string)>();
        if (string.IsNullOrWhiteSpace(attributesXml))
            return pairs;

        try
        {
            foreach (var attribute in XElement.Parse(attributesXml).Elements("ProductAttribute"))
            {
                if (!int.TryParse(attribute.Attribute("ID")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var mappingId))
                    continue;
                foreach (var value in attribute.Elements("ProductAttributeValue").Elements("Value"))
                    pairs.Add((mappingId, value.Value.Trim()));
            }
        }
        catch (System.Xml.XmlException)
        {
        }

        return pairs;
    }

    public Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml)
    {
        var byId = values.Table.ToDictionary(value => value.Id);
        IList<ProductAttributeValue> found = ParseValues(attributesXml)
            .Select(pair => int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && byId.TryGetValue(id, out var value)
                && value.ProductAttributeMappingId == pair.MappingId ? value : null)
            .Where(value => value != null)
            .ToList();
        return Task.FromResult(found);
    }
}

public interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
}

/// <summary>Formats the attributes as "Name: Value [+price]" lines; the stand-in has no gift card attributes or hyperlinks</summary>
public class ProductAttributeFormatter(IProductAttributeParser parser, IProductAttributeService attributeService) : IProductAttributeFormatter
{
    public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />",
        bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var value in await parser.ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await attributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
            var name = mapping == null ? null : (await attributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId))?.Name;
            var line = $"{name}: {value.Name}";
            if (renderPrices && value.PriceAdjustment != decimal.Zero)
                line += value.PriceAdjustmentUsePercentage
                    ? $" [{value.PriceAdjustment.ToString("+0.##;-0.##", CultureInfo.InvariantCulture)}%]"
                    : $" [{value.PriceAdjustment.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)}]";
            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }

        return string.Join(separator, lines);
    }
}

public interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
}

/// <summary>The stand-in's manufacturers have no hidden state, so showHidden changes nothing</summary>
public class ManufacturerService(IRepository<Manufacturer> manufacturers, IRepository<ProductManufacturer> productManufacturers) : IManufacturerService
{
    public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => manufacturers.GetByIdAsync(manufacturerId);

    public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false) =>
        productManufacturers.GetAllAsync(query => query.Where(item => item.ProductId == productId).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));
}

public interface ISpecificationAttributeService
{
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId, bool? showOnProductPage = null);
    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
    Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId);
}

public class SpecificationAttributeService(IRepository<ProductSpecificationAttribute> productSpecifications,
    IRepository<SpecificationAttribute> specifications, IRepository<SpecificationAttributeOption> options) : ISpecificationAttributeService
{
    public Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId, bool? showOnProductPage = null) =>
        productSpecifications.GetAllAsync(query => query
            .Where(item => item.ProductId == productId && (showOnProductPage == null || item.ShowOnProductPage == showOnProductPage))
            .OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));

    public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) => specifications.GetByIdAsync(specificationAttributeId);

    public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId) => options.GetByIdAsync(specificationAttributeOptionId);
}

public interface ICategoryService
{
    Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false);
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
    Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>");
}

public class CategoryService(IRepository<Category> categories, IRepository<ProductCategory> productCategories) : ICategoryService
{
    /// <summary>Categories not deleted (and published unless showHidden)</summary>
    public Task<IList<Category>> GetAllCategoriesAsync(bool showHidden = false) =>
        categories.GetAllAsync(query => query.Where(category => !category.Deleted && (showHidden || category.Published))
            .OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id));

    public Task<Category> GetCategoryByIdAsync(int categoryId) => categories.GetByIdAsync(categoryId);

    /// <summary>The product's category mappings whose category is not deleted (and published unless showHidden)</summary>
    public async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
    {
        var categoryIds = (await GetAllCategoriesAsync(showHidden)).Select(category => category.Id).ToHashSet();
        return await productCategories.GetAllAsync(query => query.Where(item => item.ProductId == productId && categoryIds.Contains(item.CategoryId))
            .OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));
    }

    /// <summary>The names from the root down to the category ("Parent &gt;&gt; Child"), parents taken from allCategories when given</summary>
    public async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>")
    {
        allCategories ??= await GetAllCategoriesAsync(true);
        var byId = allCategories.GroupBy(item => item.Id).ToDictionary(group => group.Key, group => group.First());
        var names = new List<string>();
        var seen = new HashSet<int>();

        for (var current = category; current != null && seen.Add(current.Id); current = byId.GetValueOrDefault(current.ParentCategoryId))
            names.Insert(0, current.Name);

        return string.Join($" {separator} ", names);
    }
}
