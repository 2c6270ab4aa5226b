/*
 * Connects a Kogan account and keeps the category list it needs, and provides the shared listing
 * helpers used by the other KoganManager parts. TestConnectionAsync makes a light product request,
 * then loads categories through GetCategoriesAsync, which fills the static cache under a key built
 * from the store code and the test-environment flag. SearchCategoriesAsync and
 * GetCachedCategoryNameAsync read that same cache entry, and ClearCategoryCacheAsync and
 * ClearCacheAsync empty it. The remaining helpers hold rules shared by the listing code: product
 * eligibility, the carrier mapping for an order, whether a task response is final, and how a read
 * product detail sets a listing's status.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace MelveVo.Plugin.Marketplace.Kogan.Services
{
    public partial class KoganManager
    {
        /// <summary>
        /// Tests a pending or saved account's seller key and store settings.
        /// </summary>
        /// <param name="account">A validated account, which may not be saved yet.</param>
        /// <returns>
        /// A task that receives a tuple containing any connection error first and a non-fatal warning second.
        /// </returns>
        public virtual async Task<(string Error, string Warning)> TestConnectionAsync(KoganAccount account)
        {
            // The account may be a pending one from an admin form, so only null is rejected here;
            // the credential check below decides whether anything is sent.
            ArgumentNullException.ThrowIfNull(account);

            // The store is resolved before the credential check because its country, currency and
            // display name are all used in the messages further down.
            var store = KoganAccountService.GetStore(account);
            if (!KoganAccountService.HasCredentials(account))
                return ("Enter the Kogan seller credentials before testing the connection.", null);

            // Listing details are left out because this call only proves that the key works; any
            // failed response is logged with its details and returned as the error.
            var productsResponse = await _koganHttpClient.GetProductsAsync(account, includeListingDetails: false);
            if (!productsResponse.IsSuccess)
            {
                await _logService.LogAsync(account, KoganLogType.Connection, KoganLogLevel.Error,
                    "Connection test failed: " + productsResponse.Error, productsResponse.FormatDetails());

                return (productsResponse.Error, null);
            }

            var warnings = new List<string>();
            // A category failure does not fail the test; it only changes ConnectionInfo and adds a
            // warning, so the admin can still save a working key.
            var (categories, warning) = await GetCategoriesAsync(account);
            if (string.IsNullOrEmpty(warning))
            {
                account.ConnectionInfo = $"Categories loaded: {categories.Count} for {store.CountryName}.";
            }
            else
            {
                account.ConnectionInfo = "Connected, but Kogan categories could not be loaded.";
                warnings.Add("Kogan categories could not be loaded: " + warning + ". Retry when choosing a category.");
            }

            // A missing currency is only a warning, because the connection itself worked.
            if (await _currencyService.GetCurrencyByCodeAsync(store.CurrencyCode) == null)
            {
                warnings.Add("The store currency " + store.CurrencyCode + " is not configured in nopCommerce.");
            }

            // Only a saved account (Id above zero) is written back with the new ConnectionInfo; a
            // pending account just keeps the value on the object it was passed.
            if (account.Id > 0)
                await _accountService.UpdateAccountAsync(account);

            // The warnings are joined into one sentence, and their presence raises the log entry
            // from Information to Warning.
            var connectionWarning = warnings.Any() ? string.Join(' ', warnings) : null;
            await _logService.LogAsync(account, KoganLogType.Connection, string.IsNullOrEmpty(connectionWarning) ? KoganLogLevel.Information : KoganLogLevel.Warning,
                $"Connected to {store.DisplayName} ({(account.UseTestEnvironment ? "test" : "live")} environment), seller ID {account.SellerId?.Trim()} {account.ConnectionInfo}" +
                    (string.IsNullOrEmpty(connectionWarning) ? string.Empty : " " + connectionWarning),
                productsResponse.FormatDetails());

            // A null error means the connection worked, even when a warning is returned with it.
            return (null, connectionWarning);
        }

        /// <summary>
        /// Gets the Kogan category list, cached per store and environment.
        /// </summary>
        /// <param name="account">Validated account credentials.</param>
        /// <returns>A task that receives Kogan categories first and any user-facing warning second.</returns>
        public virtual async Task<(IList<KoganCategoryInfo> Categories, string Warning)> GetCategoriesAsync(KoganAccount account)
        {
            // Categories depend on the store and on the test or live environment, so both are part
            // of the cache key below.
            ArgumentNullException.ThrowIfNull(account);

            var store = KoganAccountService.GetStore(account);
            if (!KoganAccountService.HasCredentials(account))
                return ([], "Enter the Kogan seller credentials to load categories.");

            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(KoganDefaults.CategoriesCacheKey,
                store.StoreCode, account.UseTestEnvironment);
            // The cache time is set on the key, so entries written by SetAsync below expire after
            // the category cache period.
            cacheKey.CacheTime = KoganDefaults.CategoryCacheTime;

            var cachedCategories = await _staticCacheManager.GetAsync<List<KoganCategoryInfo>>(cacheKey);
            if (cachedCategories != null)
                return (cachedCategories, null);

            // Failed reads are returned without caching, so the next call tries the remote list
            // again instead of keeping an empty result.
            var (categories, warning) = await ReadCategoriesAsync(account, store);
            if (categories == null)
                return ([], warning);

            // Entries with a blank display name are dropped, only the first entry for each Id is
            // kept, and the rest are sorted by name ignoring case, so searches and pickers see a
            // stable order.
            categories = categories.Where(category => !string.IsNullOrWhiteSpace(category.Display))
                .DistinctBy(category => category.Id)
                .OrderBy(category => category.Display, StringComparer.InvariantCultureIgnoreCase)
                .ToList();

            await _staticCacheManager.SetAsync(cacheKey, categories);
            return (categories, null);
        }

        /// <summary>
        /// Searches cached Kogan categories by name or ID.
        /// </summary>
        /// <param name="account">Validated account credentials.</param>
        /// <param name="text">Admin-entered search text.</param>
        /// <param name="maxCount">Optional maximum number of matching categories.</param>
        /// <returns>A task that receives matching categories first and any refresh warning second.</returns>
        public virtual async Task<(IList<KoganCategoryInfo> Categories, string Warning)> SearchCategoriesAsync(KoganAccount account,
            string text, int? maxCount = null)
        {
            // Blank search text returns nothing without loading the category list.
            if (string.IsNullOrWhiteSpace(text))
                return ([], null);

            var (categories, warning) = await GetCategoriesAsync(account);
            if (!string.IsNullOrEmpty(warning))
                return ([], warning);

            text = text.Trim();
            // A category matches when its name contains the text, or when its Id equals the text
            // with or without the product category prefix, so an admin can type either a bare ID
            // or the full one; the result is cut to maxCount or to the default limit.
            var matches = categories.Where(category => category.Display.Contains(text, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(category.Id, text, StringComparison.InvariantCultureIgnoreCase) ||
                string.Equals(category.Id, KoganDefaults.ProductCategoryLevelIdPrefix + text, StringComparison.InvariantCultureIgnoreCase))
                .Take(maxCount ?? KoganDefaults.MaxCategorySearchResults)
                .ToList();

            return (matches, null);
        }

        /// <summary>
        /// Resolves a saved category identifier to its display path from the store's cached Kogan category list.
        /// </summary>
        /// <param name="account">Kogan account.</param>
        /// <param name="category">Saved category identifier.</param>
        /// <returns>Display path, or null when no cached category matches.</returns>
        public virtual async Task<string> GetCachedCategoryNameAsync(KoganAccount account, string category)
        {
            // Only the cache is read here, never the remote service, so the name stays null until
            // a call to GetCategoriesAsync has filled the cache.
            var store = KoganAccountService.GetStore(account);
            if (store == null || string.IsNullOrWhiteSpace(category))
                return null;

            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(KoganDefaults.CategoriesCacheKey,
                store.StoreCode, account.UseTestEnvironment);
            var categories = await _staticCacheManager.GetAsync<List<KoganCategoryInfo>>(cacheKey);

            // The saved identifier is trimmed and compared ignoring case, matching how search
            // compares IDs.
            return categories?.FirstOrDefault(item => string.Equals(item.Id, category.Trim(), StringComparison.InvariantCultureIgnoreCase))
                ?.Display;
        }

        public virtual async Task ClearCategoryCacheAsync(KoganAccount account)
        {
            var store = KoganAccountService.GetStore(account);
            if (store == null)
                return;

            // Only this store and environment's category entry is removed; other stores keep their
            // lists.
            await _staticCacheManager.RemoveAsync(KoganDefaults.CategoriesCacheKey, store.StoreCode, account.UseTestEnvironment);
        }

        public virtual async Task ClearCacheAsync()
        {
            // Every key under the plugin prefix is removed, which includes the category lists of
            // all stores and environments.
            await _staticCacheManager.RemoveByPrefixAsync(KoganDefaults.CacheKeyPrefix);
        }

        /// <summary>
        /// Picks the carrier code for an order's shipment from the account's mapping lines, falling
        /// back to the account default and then the plugin default.
        /// </summary>
        public static string ResolveCarrier(KoganAccount account, Order order)
        {
            // Each mapping line is "match=code", split at the first '='; a line with no '=' or one
            // starting with '=' is dropped, so "a=b=c" maps "a" to "b=c".
            var carrier = (account.CarrierMapping ?? string.Empty).Split(KoganDefaults.LineSeparators,
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line =>
                {
                    var separator = line.IndexOf('=');
                    return separator <= 0 ? (null, null) : (line[..separator].Trim(), line[(separator + 1)..].Trim());
                }).Where(line => !string.IsNullOrEmpty(line.Item1) && !string.IsNullOrEmpty(line.Item2))
                .Where(line => (order?.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Item1,
                        StringComparison.InvariantCultureIgnoreCase) ||
                    (order?.ShippingMethod ?? string.Empty).Contains(line.Item1, StringComparison.InvariantCultureIgnoreCase))
                .Select(line => line.Item2).FirstOrDefault();

            // A null order or no matching line leaves carrier null, which falls through to the
            // defaults.
            if (string.IsNullOrWhiteSpace(carrier))
            {
                carrier = string.IsNullOrWhiteSpace(account.DefaultCarrierCode)
                    ? KoganDefaults.DefaultCarrierCode
                    : account.DefaultCarrierCode;
            }

            return carrier.Trim();
        }

        public virtual async Task DeleteOldLogRecordsAsync()
        {
            // A retention of zero or less days turns log cleanup off.
            var settings = await LoadSettingsAsync();
            if (settings.LogRetentionDays <= 0) return;

            // With a retention of 30 days, every entry created more than 30 days before now is
            // deleted.
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }

        /// <summary>
        /// Returns the first reason a product cannot be listed, checked in this order, or null when
        /// it is eligible; a null product is handled by the first check.
        /// </summary>
        protected virtual async Task<string> GetIneligibilityReasonAsync(KoganAccount account, Product product)
        {
            if (product == null || product.Deleted)
                return "The product does not exist or has been deleted.";

            if (product.ProductType != ProductType.SimpleProduct)
                return "Only simple products can be listed on Kogan.";

            if (!product.Published)
                return "The product is not published.";

            if (!product.VisibleIndividually)
                return "The product is not visible individually.";

            if (product.IsDownload)
                return "Downloadable products cannot be listed on Kogan.";

            // The store check runs last because it is the only one that queries data.
            if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                return "The product is not available in the account's store.";

            return null;
        }

        /// <summary>
        /// Null and empty collections give null instead of an empty JSON array; otherwise null
        /// members are left out and the text is indented for reading in the admin.
        /// </summary>
        protected static string SerializeIssues(object issues)
        {
            return issues is null or System.Collections.ICollection { Count: 0 }
                ? null
                : JsonConvert.SerializeObject(issues, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.Indented });
        }

        protected static bool IsSameSku(string sku, KoganListing listing)
        {
            // Only the local SKU is trimmed; the listing's stored SKU is compared as it is,
            // ignoring case.
            return string.Equals(sku?.Trim(), listing.Sku, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A successful response is final once its task is no longer pending; a failed one counts
        /// as final only for status codes 200, 404 and 500, so any other failure code is treated as
        /// not final.
        /// </summary>
        protected static bool IsFinalTaskResponse(KoganResponse<KoganEnvelope<ProductEditResponse>> response)
        {
            return response.IsSuccess ? !KoganHttpClient.IsPending(response.Data) :
                response.StatusCode is 200 or 404 or 500;
        }

        protected static void SetReadValues(KoganListing listing, ProductReadDetail detail)
        {
            listing.Enabled = detail.Enabled;
            // The first non-blank store URL is trimmed and cut to 400 characters before it is
            // stored.
            listing.ProductUrl = CommonHelper.EnsureMaximumLength(detail.StoreUrls
                ?.FirstOrDefault(url => !string.IsNullOrWhiteSpace(url.Url))?.Url?.Trim(), 400);
        }

        /// <summary>
        /// Sets the listing's status from a read product detail after copying its enabled flag and
        /// URL.
        /// </summary>
        protected static void SetListedStatus(KoganListing listing, ProductReadDetail detail)
        {
            SetReadValues(listing, detail);
            // Only an explicit false counts as disabled; a null Enabled goes on to the URL check.
            if (detail.Enabled == false)
            {
                listing.Status = KoganListingStatus.Inactive;
                listing.LastError = "The listing is disabled on Kogan.";

                return;
            }

            // A listing counts as active only when it is enabled and has at least one URL;
            // otherwise it stays Inactive with the reason in LastError.
            if (detail.StoreUrls?.Any(url => !string.IsNullOrWhiteSpace(url.Url)) != true)
            {
                listing.Status = KoganListingStatus.Inactive;
                listing.LastError = "Kogan has not yet returned a product URL for this listing.";
                return;
            }

            listing.Status = KoganListingStatus.Active;
            listing.LastError = null;
        }
    }
}
