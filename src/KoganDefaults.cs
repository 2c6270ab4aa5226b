using System.Globalization;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Marketplace.Kogan;

/// <summary>
/// Represents plugin constants
/// </summary>
public class KoganDefaults
{
    #region Plugin

    /// <summary>
    /// Plugin system name
    /// </summary>
    public static string SystemName => "BrideTix.Marketplace.Kogan";

    /// <summary>
    /// Prefix for the localization resources of this plugin
    /// </summary>
    public static string ResourcePrefix => "Plugins.BrideTix.Marketplace.Kogan.";

    /// <summary>
    /// Name of the route used to open the plugin configuration page
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.BrideTix.Marketplace.Kogan.Configure";

    /// <summary>
    /// Name the plugin gives itself on the records it creates
    /// </summary>
    public static string PluginName => "Kogan.com";

    #endregion

    #region Schedule tasks

    /// <summary>
    /// Import orders schedule task (type, system name, default period in seconds)
    /// </summary>
    public static (string Type, string Name, int Period) ImportOrdersTask => ($"MelveVo.Plugin.Marketplace.Kogan.Services.ImportOrdersTask, MelveVo.Plugin.Marketplace.Kogan", "BrideTix.Marketplace.Kogan.ImportOrdersTask", 600);

    /// <summary>
    /// Send shipments schedule task
    /// </summary>
    public static (string Type, string Name, int Period) SendShipmentsTask => ($"MelveVo.Plugin.Marketplace.Kogan.Services.SendShipmentsTask, MelveVo.Plugin.Marketplace.Kogan", "BrideTix.Marketplace.Kogan.SendShipmentsTask", 600);

    /// <summary>
    /// Upload listings schedule task
    /// </summary>
    public static (string Type, string Name, int Period) UploadListingsTask => ($"MelveVo.Plugin.Marketplace.Kogan.Services.UploadListingsTask, MelveVo.Plugin.Marketplace.Kogan", "BrideTix.Marketplace.Kogan.UploadListingsTask", 1800);

    /// <summary>
    /// Sync stock and prices schedule task
    /// </summary>
    public static (string Type, string Name, int Period) SyncPriceStockTask => ($"MelveVo.Plugin.Marketplace.Kogan.Services.SyncPriceStockTask, MelveVo.Plugin.Marketplace.Kogan", "BrideTix.Marketplace.Kogan.SyncPriceStockTask", 900);

    #endregion

    #region Payment and shipping

    /// <summary>
    /// Payment method system name
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Shipping computation method system name
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    /// <summary>
    /// Shipping method name shown to the buyer
    /// </summary>
    public static string ShippingMethod => "Kogan Marketplace";

    #endregion

    #region API

    /// <summary>
    /// Production API host
    /// </summary>
    public static string ProductionApiHost => "https://api.merchants.kogan.com";

    /// <summary>
    /// Staging API host
    /// </summary>
    public static string TestApiHost => "https://api.merchants.staging.kogan.com";

    /// <summary>
    /// Gets the API host for the selected environment
    /// </summary>
    /// <param name="test">Whether the test environment is used</param>
    /// <returns>API host</returns>
    public static string GetApiHost(bool test)
    {
        return test ? TestApiHost : ProductionApiHost;
    }

    /// <summary>
    /// Test shopfront of the staging environment
    /// </summary>
    public static string TestShopfrontUrl => "https://api.merchants.staging.kogan.com/shopfront-staging";

    /// <summary>
    /// Seller portal URL where sellers manage their accounts
    /// </summary>
    public static string SellerPortalUrl => "https://merchant.kogan.com/s/login/";

    /// <summary>
    /// Kogan marketplace categories reference
    /// </summary>
    public static string CategoriesCsvUrl => "https://sellers.kogan.com/market-place-categories/kogan-com-categories.CSV";

    /// <summary>
    /// CSV list of carrier codes
    /// </summary>
    public static string CarrierCodesUrl => "https://sellers.kogan.com/market-place-categories/TrackingCodes.csv";

    /// <summary>
    /// Header carrying the seller id on every request
    /// </summary>
    public static string SellerIdHeader => "X-Kogan-SellerId";

    /// <summary>
    /// Header carrying the seller token on every request
    /// </summary>
    public static string SellerTokenHeader => "X-Kogan-SellerToken";

    /// <summary>
    /// Accept header value of API requests
    /// </summary>
    public static string HeaderApplicationJson => "application/json";

    /// <summary>
    /// Content type of request bodies
    /// </summary>
    public static string ContentTypeJson => "application/json";

    /// <summary>
    /// Date format of the orders API
    /// </summary>
    public static string DateFormat => "yyyy-MM-dd'T'HH:mm:ss'Z'";

    /// <summary>
    /// Date and time format of order notes
    /// </summary>
    public static string Timestamp => "yyyy-MM-dd HH:mm";

    /// <summary>
    /// User agent sent with API requests
    /// </summary>
    public static string UserAgent => string.Format(CultureInfo.InvariantCulture, "{0}/{1} (nopCommerce; +{2})", SystemName, 1m, "https://store.melvevo.com/product/kogan/");

    /// <summary>
    /// Products endpoint path
    /// </summary>
    public static string ProductsPath => "/products";

    /// <summary>
    /// Stock and price endpoint path
    /// </summary>
    public static string StockPricePath => "/stock-price";

    /// <summary>
    /// Product status endpoint path
    /// </summary>
    public static string ProductStatusPath => "/products/status";

    /// <summary>
    /// Categories endpoint path
    /// </summary>
    public static string CategoriesPath => "/categories";

    /// <summary>
    /// Multi orders list endpoint path
    /// </summary>
    public static string OrdersPath => "/orders-v2";

    /// <summary>
    /// Fulfillment endpoint path
    /// </summary>
    public static string FulfillPath => "/fulfill-v2";

    /// <summary>
    /// Single order endpoint path
    /// </summary>
    public static string OrderPath => "/orders-v2/{0}";

    /// <summary>
    /// Order cancellation endpoint path
    /// </summary>
    public static string CancelOrderPath => "/orders-v2/{0}/cancel";

    /// <summary>
    /// Task status endpoint path
    /// </summary>
    public static string TaskPath => "/tasks/{0}";

    /// <summary>
    /// HTTP request timeout in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// HTTP request timeout, in seconds, for the category directory call, which can be large
    /// </summary>
    public static int CategoriesTimeoutSeconds => 120;

    /// <summary>
    /// Maximum number of attempts per API request
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Maximum delay between retries, including Retry-After header values
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Maximum length of a request or response body stored in the API log
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    /// <summary>
    /// Seconds between task status polls
    /// </summary>
    public static TimeSpan TaskPollInterval => TimeSpan.FromSeconds(3);

    /// <summary>
    /// Maximum total time to wait for a task to complete
    /// </summary>
    public static TimeSpan TaskWaitTimeout => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Task status value: pending
    /// </summary>
    public static string StatusPending => "PENDING";

    /// <summary>
    /// Task or order status value: complete
    /// </summary>
    public static string StatusComplete => "COMPLETE";

    /// <summary>
    /// Task status value: completed with errors
    /// </summary>
    public static string StatusCompleteWithErrors => "COMPLETE_WITH_ERRORS";

    /// <summary>
    /// Task status value: failed
    /// </summary>
    public static string StatusFailed => "FAILED";

    /// <summary>
    /// Order status value: released for shipment
    /// </summary>
    public static string OrderStatusReleasedForShipment => "RELEASED_FOR_SHIPMENT";

    /// <summary>
    /// Order status value: partially shipped
    /// </summary>
    public static string OrderStatusPartiallyShipped => "PARTIALLY_SHIPPED";

    /// <summary>
    /// Order status value: shipped
    /// </summary>
    public static string OrderStatusShipped => "SHIPPED";

    /// <summary>
    /// Order status value: canceled
    /// </summary>
    public static string OrderStatusCanceled => "CANCELED";

    /// <summary>
    /// Successful fulfillment status value
    /// </summary>
    public static string FulfillmentSuccess => "SUCCESS";

    /// <summary>
    /// Default cancellation reason, used when none can be mapped
    /// </summary>
    public static string DefaultCancellationReason => "OUT_OF_STOCK";

    /// <summary>
    /// Default carrier code, used when the shipping method cannot be mapped
    /// </summary>
    public static string DefaultCarrierCode => "australia_post";

    /// <summary>
    /// Accepted cancellation reasons
    /// </summary>
    public static string[] CancellationReasons { get; } =
    {
        "CANCELLATION_REASON_1",
        "CANCELLATION_REASON_2",
        "CANCELLATION_REASON_3",
        "CANCELLATION_REASON_4",
        "CANCELLATION_REASON_5",
        "CANCELLATION_REASON_6",
        "CANCELLATION_REASON_7",
        "CANCELLATION_REASON_8",
        "CANCELLATION_REASON_9",
        "CANCELLATION_REASON_10"
    };

    /// <summary>
    /// Fulfillment errors that are not retried
    /// </summary>
    public static string[] PermanentFulfillmentErrors { get; } =
    {
        "PERMANENT_FULFILLMENT_ERROR_1",
        "PERMANENT_FULFILLMENT_ERROR_2",
        "PERMANENT_FULFILLMENT_ERROR_3",
        "PERMANENT_FULFILLMENT_ERROR_4",
        "PERMANENT_FULFILLMENT_ERROR_5",
        "PERMANENT_FULFILLMENT_ERROR_6",
        "PERMANENT_FULFILLMENT_ERROR_7"
    };

    /// <summary>
    /// Errors indicating that the order is already closed
    /// </summary>
    public static string[] OrderClosedErrors { get; } =
    {
        "ORDER_CLOSED_ERROR_1",
        "ORDER_CLOSED_ERROR_2"
    };

    /// <summary>
    /// Commonly used carrier codes
    /// </summary>
    public static string[] CommonCarrierCodes { get; } =
    {
        "CARRIER_CODE_1",
        "CARRIER_CODE_2",
        "CARRIER_CODE_3",
        "CARRIER_CODE_4",
        "CARRIER_CODE_5"
    };

    /// <summary>
    /// Currency code of the Kogan marketplace
    /// </summary>
    public static string DefaultCurrencyCode => "AUD";

    /// <summary>
    /// Supported store setups
    /// </summary>
    public static IReadOnlyList<KoganStoreInfo> Stores { get; } =
    [
        new KoganStoreInfo("STORE_1_VALUE_1", "STORE_1_VALUE_2", "STORE_1_VALUE_3", "STORE_1_VALUE_4", "STORE_1_VALUE_5"),
        new KoganStoreInfo("STORE_2_VALUE_1", "STORE_2_VALUE_2", "STORE_2_VALUE_3", "STORE_2_VALUE_4", "STORE_2_VALUE_5")
    ];

    /// <summary>
    /// Gets the store setup that trades in the given presentment currency
    /// </summary>
    /// <param name="currencyCode">Presentment currency code</param>
    /// <returns>Store setup, or null when the currency is not supported</returns>
    public static KoganStoreInfo GetStore(string currencyCode)
    {
        return Stores.FirstOrDefault(store => store.CurrencyCode.Equals(currencyCode?.Trim(), StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Retry delays in order
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    {
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    };

    #endregion

    #region Catalogue

    /// <summary>
    /// Product condition value
    /// </summary>
    public static string ProductCondition => "New";

    /// <summary>
    /// Prefix of the saved Kogan category identifiers
    /// </summary>
    public static string ProductCategoryLevelIdPrefix => "K";

    /// <summary>
    /// Pattern of the product location
    /// </summary>
    public static string ProductLocationRegex => "^[A-Za-z][A-Za-z .,'-]{1,99}$";

    /// <summary>
    /// Physical item kind value
    /// </summary>
    public static string PhysicalItemKind => "item";

    /// <summary>
    /// Maximum SKU length
    /// </summary>
    public static int MaxSkuLength => 45;

    /// <summary>
    /// Maximum title length
    /// </summary>
    public static int MaxTitleLength => 255;

    /// <summary>
    /// Maximum subtitle length
    /// </summary>
    public static int MaxSubtitleLength => 200;

    /// <summary>
    /// Maximum number of images per product
    /// </summary>
    public static int MaxImages => 10;

    /// <summary>
    /// Maximum allowed stock value
    /// </summary>
    public static int MaxStock => 10000000;

    /// <summary>
    /// Maximum handling time in days
    /// </summary>
    public static int MaxHandlingDays => 365;

    /// <summary>
    /// Default handling time in days when none is configured
    /// </summary>
    public static int DefaultHandlingDays => 2;

    /// <summary>
    /// Default product location
    /// </summary>
    public static string DefaultProductLocation => "Australia";

    /// <summary>
    /// Maximum allowed dimension in centimetres
    /// </summary>
    public static decimal MaxDimensionCm => 500;

    /// <summary>
    /// Maximum allowed weight in kilograms
    /// </summary>
    public static decimal MaxWeightKg => 9999;

    /// <summary>
    /// Maximum number of vary-on attributes per product
    /// </summary>
    public static int MaxVaryOnAttributes => 3;

    /// <summary>
    /// Maximum length of a specification facet value
    /// </summary>
    public static int MaxFacetValueLength => 255;

    /// <summary>
    /// Minimum brand length
    /// </summary>
    public static int MinBrandLength => 2;

    /// <summary>
    /// Maximum brand length
    /// </summary>
    public static int MaxBrandLength => 255;

    /// <summary>
    /// Name of the facet group holding the Kogan specifications
    /// </summary>
    public static string SpecificationsFacetGroup => "Specifications";

    /// <summary>
    /// Regex used to strip prohibited currency words and symbols from titles
    /// </summary>
    public static string TitlePattern => "\\b(aud|usd|eur|gbp|cad|nzd|jpy|cny|inr)\\b|[$€£¥₹]";

    /// <summary>
    /// Prefix of the internal marker stored on products that cannot be uploaded
    /// </summary>
    public static string SkippedProductMarkerPrefix => "KoganSkipped:";

    /// <summary>
    /// Line separator characters
    /// </summary>
    public static char[] LineSeparators { get; } = { '\r', '\n' };

    #endregion

    #region Catalogue uploads

    /// <summary>
    /// Maximum number of products per upload request
    /// </summary>
    public static int UploadBatchSize => 100;

    /// <summary>
    /// Maximum number of SKUs per stock and price request
    /// </summary>
    public static int StockPriceBatchSize => 100;

    /// <summary>
    /// Number of SKUs per product lookup request used for reconciliation
    /// </summary>
    public static int ProductLookupBatchSize => 50;

    /// <summary>
    /// Number of products per page used when checking existing listings
    /// </summary>
    public static int ProductsPageSize => 200;

    /// <summary>
    /// Maximum number of detail pages fetched per click of the show more administration button
    /// </summary>
    public static int MaxLinkPagesPerClick => 25;

    /// <summary>
    /// Maximum number of category directory pages fetched per sync
    /// </summary>
    public static int MaxCategoryPages => 200;

    /// <summary>
    /// Processing time of a submitted upload
    /// </summary>
    public static TimeSpan SubmissionProcessingTime => TimeSpan.FromHours(24);

    /// <summary>
    /// Maximum number of new products enqueued per upload task run when auto-upload is enabled
    /// </summary>
    public static int AutoEnqueuePerRun => 1000;

    /// <summary>
    /// Maximum number of uploaded products checked for changed status per status refresh task run
    /// </summary>
    public static int StatusRefreshPerRun => 200;

    /// <summary>
    /// Minimum time before an uploaded product is checked again
    /// </summary>
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);

    /// <summary>
    /// Delay after a successful upload before its status is refreshed
    /// </summary>
    public static TimeSpan SubmittedRefreshDelay => TimeSpan.FromMinutes(5);

    #endregion

    #region Orders

    /// <summary>
    /// Order status change window passed to the multi orders endpoint
    /// </summary>
    public static TimeSpan OrdersChangeWindow => TimeSpan.FromDays(14);

    /// <summary>
    /// Time after purchase before a linked open order with no Kogan payment triggers a warning
    /// </summary>
    public static TimeSpan OpenOrderMissingWarningAfter => TimeSpan.FromDays(15);

    /// <summary>
    /// Maximum number of shipment queue items processed per run
    /// </summary>
    public static int ShipmentBatchSize => 100;

    #endregion

    #region Inventory administration

    /// <summary>
    /// Maximum number of SKUs sent in a single administration request
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Page size used when loading the product list on the price and stock page
    /// </summary>
    public static int PriceStockPageSize => 500;

    /// <summary>
    /// Maximum number of categories returned by a category search
    /// </summary>
    public static int MaxCategorySearchResults => 50;

    /// <summary>
    /// Maximum number of sibling category suggestions offered alongside a search match
    /// </summary>
    public static int MaxCategorySuggestions => 10;

    #endregion

    #region System user

    /// <summary>
    /// Email of the virtual customer
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "kogan-virtual@store.melvevo.com";

    /// <summary>
    /// System name of the role allowing a customer account to act as the virtual customer
    /// </summary>
    public static string CustomerRoleSystemName => "Kogan Virtual Customer";

    /// <summary>
    /// Display name of the virtual customer role
    /// </summary>
    public static string CustomerRoleName => "Kogan Virtual";

    /// <summary>
    /// Built-in product used for marketplace-only items that have no matching store product
    /// </summary>
    public static string VirtualProductSku => "KOGAN-VIRTUAL-PRODUCT";

    /// <summary>
    /// Name of the built-in virtual marketplace product
    /// </summary>
    public static string VirtualProductName => "Kogan Marketplace Product";

    /// <summary>
    /// Prefix of the SKU of order line items that could not be matched to a local product
    /// </summary>
    public static string UnknownProductSkuPrefix => "KOGAN-UNKNOWN-";

    /// <summary>
    /// Value replacing personal data after cleanup
    /// </summary>
    public static string PiiRemovedText => "[removed]";

    /// <summary>
    /// Maximum number of orders processed per personal data cleanup run
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    #endregion

    #region Locking

    /// <summary>
    /// Time to wait for a running scheduled task when a configuration screen runs it manually
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    #endregion

    #region Category cache

    /// <summary>
    /// How long the remote category list is cached before refreshing it, in minutes
    /// </summary>
    public static int CategoryCacheTime => 60 * 24;

    /// <summary>
    /// Cache key for the remote category list
    /// </summary>
    public static CacheKey CategoriesCacheKey => new("Nop.plugin.bridetix.kogan.categories.{0}.{1}");

    /// <summary>
    /// Prefix of the plugin cache keys
    /// </summary>
    public static string CacheKeyPrefix => "Nop.plugin.bridetix.kogan.";

    #endregion

    #region Generic attributes

    /// <summary>
    /// Prefix of the generic attribute holding the shipment sent checkpoint for an order
    /// </summary>
    public static string GenericAttributePrefix => "KoganShipSent";

    /// <summary>
    /// Generic attribute key of the shipment sent checkpoint for an order
    /// </summary>
    public static string ShipmentSentAttribute => "KoganShipSent.Order";

    #endregion

    #region UI blocks

    /// <summary>
    /// Path of the plugin's admin views that the host renders from the plugin folder
    /// </summary>
    public static string AdminViewPath => "~/Plugins/MelveVo.Kogan/Views/";

    /// <summary>
    /// Path of the view of the Kogan panel on the product edit page
    /// </summary>
    public static string ProductPanelViewPath => "~/Plugins/MelveVo.Kogan/Views/ProductPanel.cshtml";

    /// <summary>
    /// Gets the name of the setting that hides the general block on a store setup details screen
    /// </summary>
    public static string HideGeneralBlock => "HideKoganGeneralBlock";

    /// <summary>
    /// Gets the name of the setting that hides the tasks block on a store setup details screen
    /// </summary>
    public static string HideTasksBlock => "HideKoganTasksUploadBlock";

    /// <summary>
    /// Gets the name of the setting that hides the license block on a store setup details screen
    /// </summary>
    public static string HideLicenseBlock => "HideKoganLicenseBlock";

    /// <summary>
    /// Gets the name of the setting that hides the listing search block on a store setup details screen
    /// </summary>
    public static string HideListingSearchBlock => "HideKoganListingSearchBlock";

    /// <summary>
    /// Gets the name of the setting that hides the order search block on a store setup details screen
    /// </summary>
    public static string HideOrderSearchBlock => "HideKoganOrderSearchBlock";

    /// <summary>
    /// Gets the name of the setting that hides the API log search block on a store setup details screen
    /// </summary>
    public static string HideLogSearchBlock => "HideKoganLogSearchBlock";

    /// <summary>
    /// Gets the name of the setting that hides the product block on a store setup details screen
    /// </summary>
    public static string HideProductBlock => "HideKoganProductBlock";

    /// <summary>
    /// Gets the name of the setting that hides the category block on a store setup details screen
    /// </summary>
    public static string HideCategoryBlock => "HideKoganProductCategoryBlock";

    /// <summary>
    /// Gets the name of the setting that hides the orders block on a store setup details screen
    /// </summary>
    public static string HideOrderBlock => "HideKoganOrderBlock";

    #endregion
}
