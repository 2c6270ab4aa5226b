/*
 * Makes the Kogan marketplace a shop plug-in and an admin widget. InstallAsync saves the default
 * KoganMarketplaceSettings, registers each recurring task in Tasks whose type is not yet
 * registered, and adds the English texts of the admin pages. UninstallAsync deletes the settings,
 * the tasks of those same types and every text under ResourcePrefixes. Both walk the same Tasks
 * array, so whatever install registers, uninstall can find again by type. As a widget it shows
 * KoganProductPanelViewComponent in the admin product details block, and its configuration link
 * opens the account list.
 */
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Kogan;

/// <summary>
/// Represents the Kogan marketplace plugin
/// </summary>
public class KoganPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    /// <summary>
    /// Services given by the constructor: localization stores the texts, the schedule task service
    /// holds the recurring tasks, and the setting service stores KoganMarketplaceSettings. Install
    /// and uninstall use all three, in the same order: settings, then tasks, then texts.
    /// </summary>
    protected readonly ILocalizationService _localizationService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    /// <summary>
    /// Type, name and period of each of the four recurring tasks, taken from KoganDefaults; install
    /// and uninstall both read this array. Type is the key: install skips a type already registered
    /// and uninstall deletes by type. If a type here is changed, a task registered under the old
    /// type is no longer found by either. Period is stored as the task's Seconds, which the host's
    /// loop waits after a task's last start before running it again.
    /// </summary>
    protected static readonly (string Type, string Name, int Period)[] Tasks =
    [
        KoganDefaults.ImportOrdersTask,
        KoganDefaults.SendShipmentsTask,
        KoganDefaults.UploadListingsTask,
        KoganDefaults.SyncPriceStockTask
    ];

    /// <summary>
    /// Key prefixes under which uninstall deletes texts. Every key InstallAsync adds starts with
    /// one of these five, so all of them go on uninstall, while a key added under any other prefix
    /// would stay. Texts of the shop or of other plug-ins whose keys start with none of these
    /// prefixes are left alone.
    /// </summary>
    protected static readonly string[] ResourcePrefixes =
    [
        "Plugins.MelveVo.Kogan.", "MelveVo.Kogan.", "Admin.Configuration.Kogan.", "Admin.MelveVo.Plugin.Marketplace.Kogan.",
        "Enums.MelveVo.Plugin.Marketplace.Kogan."
    ];

    #endregion

    #region Ctor

    /// <summary>
    /// Built by dependency injection, which supplies the three services kept in the fields.
    /// </summary>
    public KoganPlugin(ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// False leaves the widget listed among the shop's widgets rather than hidden.
    /// </summary>
    public bool HideInWidgetList => false;

    /// <summary>
    /// The widget asks for one zone only, the admin product details block, which the host's product
    /// edit page renders.
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.ProductDetailsBlock });
    }

    /// <summary>
    /// widgetZone is not checked: the only zone offered is the product details block, so every call
    /// returns the product panel component.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(KoganProductPanelViewComponent);
    }

    /// <summary>
    /// The settings link opens the account list, the same page the host's root address redirects
    /// to.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return "/Admin/KoganAccount/List";
    }

    /// <summary>
    /// Install the plugin: default settings, schedule tasks and locale resources
    /// </summary>
    public override async Task InstallAsync()
    {
        // Default settings: logs are kept 30 days and personal data 90 days, with 500 listings and
        // 1000 price and stock updates per run. MaxAttempts is the length of
        // KoganDefaults.RetryDelays, so a table of five delays allows five attempts. showDebugInfo
        // is not set and so saves as false.
        await _settingService.SaveSettingAsync(new KoganMarketplaceSettings
        {
            LogRetentionDays = 30,
            PiiRetentionDays = 90,
            MaxAttempts = KoganDefaults.RetryDelays.Length,
            ListingsPerRun = 500,
            PriceStockPerRun = 1000
        });

        // Each tuple is deconstructed into type, name and period. A task whose type is already
        // registered is left as it is, with its name, period and enabled flag unchanged. So
        // running install twice neither duplicates tasks nor resets them.
        foreach (var (type, name, period) in Tasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) != null)
                continue;

            // New tasks are enabled and have no last start time. The host's loop runs any listed
            // task with no last start at its next five-second check, so each new task first runs
            // within seconds and then once per period.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Type = type,
                Seconds = period,
                Enabled = true
            });
        }

        // Adds each English text, or overwrites the text of a key that already exists, so a
        // reinstall refreshes them. Some are labels looked up by key through
        // NopResourceDisplayName, such as the CategoryMap.Search keys on CategoryMapSearchModel.
        // Some are messages with placeholders, as TestSuccess with {0} and {1}. Keys of the form
        // Enums, then the enum's full name, then the member are what GetLocalizedEnumAsync reads.
        // So a listing whose KoganStatusId is 5 shows Error in its row.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Configuration.Kogan.Fields.CancellationReason.Invalid"] = "Select a cancellation reason.",
            ["Admin.Configuration.Kogan.Fields.Currency.Invalid"] = "Select a Kogan store.",
            ["Admin.Configuration.Kogan.Fields.DefaultBrand.Invalid"] = "The brand must be 2 to 255 characters long.",
            ["Admin.Configuration.Kogan.Fields.DefaultCarrier.Required"] = "Enter the default carrier code.",
            ["Admin.Configuration.Kogan.Fields.DefaultCategory.Invalid"] = "Enter a Kogan category ID, such as K1234.",
            ["Admin.Configuration.Kogan.Fields.DefaultStock.Range"] = "The default stock must be between 0 and 10000000.",
            ["Admin.Configuration.Kogan.Fields.HandlingDays.Range"] = "The handling time must be between 0 and 365 days.",
            ["Admin.Configuration.Kogan.Fields.MaxStock.Range"] = "The maximum stock must be between 0 and 10000000.",
            ["Admin.Configuration.Kogan.Fields.Name.Required"] = "Enter a name.",
            ["Admin.Configuration.Kogan.Fields.PriceMarkupPercent.Range"] = "The markup must be between -90 and 1000 percent.",
            ["Admin.Configuration.Kogan.Fields.ProductLocation.Format"] = "Enter the location as a place name, such as Australia.",
            ["Admin.Configuration.Kogan.Fields.SellerId.Required"] = "Enter the seller ID.",
            ["Admin.Configuration.Kogan.Fields.SellerToken.Required"] = "Enter the seller token.",
            ["Admin.Configuration.Kogan.Fields.ShippingPrice.Range"] = "The shipping price cannot be negative.",
            ["Admin.Configuration.Kogan.Fields.SkuPrefix.MaxLength"] = "The SKU prefix can be 20 characters at most.",
            ["Admin.Configuration.Kogan.Fields.StockReserve.Min"] = "The stock reserve cannot be negative.",
            ["Admin.Configuration.Kogan.Fields.Store.Required"] = "Select a store.",
            ["Admin.Configuration.Kogan.Fields.VirtualCustomerEmail.Required"] = "Enter a valid email address for the Kogan customer.",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.Active"] = "Active",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CanDisableProducts"] = "Can disable products",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CancelOnKogan"] = "Cancel on Kogan",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CancellationReason"] = "Cancellation reason",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CarrierMapping"] = "Carrier mapping",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ConnectionInfo"] = "Connection info",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CurrencyCode"] = "Kogan store",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultBrand"] = "Default brand",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCarrierCode"] = "Default carrier code",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCategory"] = "Default category",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCategoryName"] = "Default category name",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultStock"] = "Default stock",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DisplayOrder"] = "Display order",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.HandlingDays"] = "Handling days",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ImportOrders"] = "Import orders",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ImportOrdersFrom"] = "Import orders from",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.LastOrdersSync"] = "Last orders sync",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ListingMode"] = "Listing mode",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.MaxStock"] = "Max stock",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.Name"] = "Name",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.PriceMarkupPercent"] = "Price markup percent",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ProductKey"] = "Product key",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ProductLocation"] = "Product location",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SellerId"] = "Seller ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SellerToken"] = "Seller token",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ShippingPrice"] = "Shipping price",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SkuPrefix"] = "Sku prefix",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.StockReserve"] = "Stock reserve",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.StoreId"] = "Store ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UnknownProductBehaviour"] = "Unknown product behaviour",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadPrices"] = "Upload prices",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadShipments"] = "Upload shipments",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadStock"] = "Upload stock",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UseTestEnvironment"] = "Use test environment",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.VirtualCustomerEmail"] = "Virtual customer email",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.Account"] = "Account",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.CategoryName"] = "Category name",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.CategoryMap.Search.MappedOnly"] = "Mapped only",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.ListingsPerRun"] = "Listings per run",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.LogMode"] = "Log mode",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.LogRetentionDays"] = "Log retention days",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.MaxAttempts"] = "Max attempts",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.PiiRetentionDays"] = "Personal data retention days",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.PriceStockPerRun"] = "Price stock per run",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Category"] = "Category",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastError"] = "Last error",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastPrice"] = "Last price",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastStock"] = "Last stock",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Product"] = "Product",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.ProductUrl"] = "Product URL",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Account"] = "Account",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Category"] = "Category",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.SearchText"] = "Search text",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Status"] = "Status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Sku"] = "Sku",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Status"] = "Status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.TaskId"] = "Task ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.UpdatedOn"] = "Updated on",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.Account"] = "Account",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.CreatedFrom"] = "Created from",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.CreatedTo"] = "Created to",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.LogLevel"] = "Log level",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.LogType"] = "Log type",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.OrderId"] = "Order ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.ProductId"] = "Product ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.SearchText"] = "Search text",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.Account"] = "Account",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CancelStatus"] = "Cancel status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CurrencyCode"] = "Currency code",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.DeliverBy"] = "Deliver by",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ImportStatus"] = "Import status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganOrderId"] = "Kogan order ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganStatus"] = "Kogan status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganStore"] = "Kogan store",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.LastError"] = "Last error",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.OrderId"] = "Order ID",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.OrderPlaced"] = "Order placed",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.PiiDeletedOn"] = "Personal data deleted on",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ShipmentStatus"] = "Shipment status",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Order.Store"] = "Store",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.StoreUrl"] = "Store URL",
            ["Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.showDebugInfo"] = "Show debug information",
            ["MelveVo.Kogan.AccountConnection.NoAccount"] = "The Kogan account was not found.",
            ["MelveVo.Kogan.CategoryMap.DefaultFromParent"] = "Account default",
            ["MelveVo.Kogan.CategoryMap.InvalidCategory"] = "Enter a Kogan category ID, such as K1234.",
            ["MelveVo.Kogan.CategoryMap.NoResults"] = "No Kogan category matches the search.",
            ["MelveVo.Kogan.CategoryMap.Refreshed"] = "The Kogan categories will be read again.",
            ["MelveVo.Kogan.CategoryMap.Saved"] = "The category mapping has been saved.",
            ["Plugins.MelveVo.Kogan.Accounts.Added"] = "The Kogan account has been added.",
            ["Plugins.MelveVo.Kogan.Accounts.Deleted"] = "The Kogan account has been deleted.",
            ["Plugins.MelveVo.Kogan.Accounts.Store.Required"] = "Select an existing store.",
            ["Plugins.MelveVo.Kogan.Accounts.Updated"] = "The Kogan account has been updated.",
            ["Plugins.MelveVo.Kogan.Configuration.Production"] = "live",
            ["Plugins.MelveVo.Kogan.Configuration.Test"] = "test",
            ["Plugins.MelveVo.Kogan.Configuration.TestFailed"] = "The Kogan connection test failed: {0}",
            ["Plugins.MelveVo.Kogan.Configuration.TestSuccess"] = "Connected to {0} ({1} environment).",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ListingMode.Manual"] = "Manual",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ListingMode.Automatic"] = "Automatic",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ProductKey.Sku"] = "SKU",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ProductKey.Id"] = "Product ID",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ProductKey.Gtin"] = "GTIN",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.ProductKey.ManufacturerPartNumber"] = "Manufacturer part number",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.UnknownProductBehaviour.CreateUnpublishedProduct"] = "Create an unpublished product",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.UnknownProductBehaviour.UseOneVirtualProduct"] = "Use one virtual product",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.UnknownProductBehaviour.SkipOrder"] = "Skip the order",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Pending"] = "Pending",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Processing"] = "Processing",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Submitted"] = "Submitted",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Active"] = "Active",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Inactive"] = "Inactive",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Error"] = "Error",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Abandoned"] = "Abandoned",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Skipped"] = "Skipped",
            ["Enums.MelveVo.Plugin.Marketplace.Kogan.Domain.KoganListingStatus.Removed"] = "Removed",
        });

        // The base install runs after the plug-in's own steps.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin: remove what install added
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Deletes every stored KoganMarketplaceSettings value, not only those install wrote, so a
        // later install starts again from the defaults above.
        await _settingService.DeleteSettingAsync<KoganMarketplaceSettings>();

        // Finds each task by the type install registered it under. A type with no task is skipped,
        // so uninstall still completes when some or all of the tasks are already gone.
        foreach (var (type, _, _) in Tasks)
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task != null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        // One delete per prefix, each removing every text whose key starts with that prefix.
        foreach (var prefix in ResourcePrefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        // As with install, the base step runs last.
        await base.UninstallAsync();
    }

    #endregion
}
