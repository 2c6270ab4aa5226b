/*
 * Resolves a Kogan seller SKU back to a shop product and, where one applies, an attribute
 * combination. The account's SKU prefix is stripped first. The rest is matched against the field
 * chosen by the account's ProductKey: product id, GTIN, manufacturer part number or, by default,
 * SKU. A product matched directly is returned on its own only when its fulfillment type is
 * AutomaticThroughSettlement. Otherwise the matched combination and its owning product are used,
 * and a trailing dash-number is tried as a combination id as a last resort.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Stores;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core.Caching;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Marketplace.Kogan.Services
{
    /// <summary>
    /// Represents Kogan manager
    /// </summary>
    public partial class KoganManager
    {
        public async Task<(Product Product, ProductAttributeCombination ProductAttributeCombination)> GetProductAsync(KoganAccount account, string sku)
        {
            // A null SKU becomes empty, so it reaches the empty-key check below and yields (null,
            // null).
            var key = sku?.Trim() ?? string.Empty;
            var skuPrefix = account.SkuPrefix?.Trim();

            if (!string.IsNullOrEmpty(skuPrefix))
            {
                // SKUs without the configured prefix are rejected, ignoring case: prefix "KG-"
                // with SKU " kg-1234 " leaves key "1234".
                if (!key.StartsWith(skuPrefix, StringComparison.InvariantCultureIgnoreCase))
                    return default;

                key = key.Substring(skuPrefix.Length);
            }

            // A SKU that is exactly the prefix leaves an empty key and is not looked up.
            if (string.IsNullOrEmpty(key))
                return default;

            async Task<bool> isAutomaticThroughSettlementAsync(Product candidate)
            {
                return candidate != null && await GetProductFulfillmentTypeAsync(candidate) == FulfillmentType.AutomaticThroughSettlement;
            }

            async Task<(Product Product, ProductAttributeCombination ProductAttributeCombination)> getCombinationProductAsync(ProductAttributeCombination combination)
            {
                var combinationProduct = await GetProductFromProductAttributeCombinationAsync(combination);
                return (combinationProduct, combination);
            }

            Product product = null;
            ProductAttributeCombination productAttributeCombination = null;

            switch (account.ProductKey)
            {
                case ProductKey.Id:
                    // Id keys look only at products; a non-numeric key matches nothing here.
                    if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var productId))
                        product = await _productService.GetProductByIdAsync(productId);
                    break;
                case ProductKey.Gtin:
                    // Ordering by Id makes duplicate values resolve to the lowest-Id non-deleted
                    // product.
                    product = await _productRepository.Table
                        .Where(p => !p.Deleted && p.Gtin == key)
                        .OrderBy(p => p.Id)
                        .FirstOrDefaultAsync();

                    if (await isAutomaticThroughSettlementAsync(product))
                        break;

                    // Reached only when the product match is missing or has another fulfillment
                    // type; the combination with the lowest Id wins.
                    productAttributeCombination = await _productAttributeCombinationRepository.Table
                        .Where(p => p.Gtin == key)
                        .OrderBy(p => p.Id)
                        .FirstOrDefaultAsync();
                    break;
                case ProductKey.ManufacturerPartNumber:
                    product = await _productRepository.Table
                        .Where(p => !p.Deleted && p.ManufacturerPartNumber == key)
                        .OrderBy(p => p.Id)
                        .FirstOrDefaultAsync();

                    if (await isAutomaticThroughSettlementAsync(product))
                        break;

                    productAttributeCombination = await _productAttributeCombinationRepository.Table
                        .Where(p => p.ManufacturerPartNumber == key)
                        .OrderBy(p => p.Id)
                        .FirstOrDefaultAsync();
                    break;
                default:
                    product = await _productService.GetProductBySkuAsync(key);

                    if (await isAutomaticThroughSettlementAsync(product))
                        break;

                    productAttributeCombination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
                    break;
            }

            // Checked again after the switch because a break inside a case only leaves the switch.
            if (await isAutomaticThroughSettlementAsync(product))
                return (product, null);

            // A combination found above is returned together with the product it belongs to.
            var (foundProduct, foundCombination) = await getCombinationProductAsync(productAttributeCombination);
            if (foundProduct != null)
                return (foundProduct, foundCombination);

            // For key "ABC-57" the combination with id 57 is loaded; dashIndex > 0 skips keys like
            // "-57" that have nothing before the dash.
            var dashIndex = key.LastIndexOf('-');
            if (dashIndex > 0 && int.TryParse(key.Substring(dashIndex + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var productAttributeCombinationId))
            {
                productAttributeCombination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(productAttributeCombinationId);
                (product, productAttributeCombination) = await getCombinationProductAsync(productAttributeCombination);

                // The SKU rebuilt for the found product and combination must equal the trimmed
                // incoming SKU, prefix included and ignoring case. This rejects keys whose
                // trailing number merely coincides with some combination id.
                if (product != null && string.Equals(_listingBuilder.GetSku(account, product, productAttributeCombination), sku?.Trim(), StringComparison.InvariantCultureIgnoreCase))
                    return (product, productAttributeCombination);
            }

            return default;
        }
    }
}
