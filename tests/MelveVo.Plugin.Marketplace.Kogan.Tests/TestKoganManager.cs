/*
 * Lets tests build a real manager. The constructor takes the base manager's dependencies in the
 * same order and hands each one straight to the base constructor, with no wrapping or
 * substitution. No logic of its own runs here. The other partial declarations of this class add
 * public forwarding wrappers, so tests exercise the base implementation with whatever
 * collaborators they supply.
 */
using MelveVo.Plugin.Marketplace.Kogan.Logger;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

/// <summary>
/// Test-only subclass: it only makes protected members of the manager callable (the licence check stays in force)
/// </summary>
public partial class TestKoganManager : KoganManager
{
    /// <summary>
    /// Arguments reach the base constructor by position, so this parameter list must track the
    /// manager's own. Adding, removing or reordering a dependency there needs the same change here
    /// and in the base call, or the class stops compiling. The body is empty, so nothing is set up
    /// beyond what the base constructor does. The last argument is a TestDataPlugin instance, so
    /// the object a test creates is what the base receives in that position.
    /// </summary>
    public TestKoganManager(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        CustomerSettings customerSettings,
        FNSLogger fnsLogger,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEncryptionService encryptionService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILogger logger,
        IOrderProcessingService orderProcessingService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        ISettingService settingService,
        IShipmentService shipmentService,
        IStateProvinceService stateProvinceService,
        IStaticCacheManager staticCacheManager,
        IStoreMappingService storeMappingService,
        IStoreService storeService,
        ITaxService taxService,
        TaxSettings taxSettings,
        KoganAccountService accountService,
        KoganHttpClient koganHttpClient,
        KoganListingBuilder listingBuilder,
        KoganListingService listingService,
        KoganLogService logService,
        KoganOrderService koganOrderService,
        TestDataPlugin vsn)
        : base(addressSettings, currencySettings, customerSettings, fnsLogger, addressService, countryService, currencyService, customerService, customNumberFormatter, encryptionService, eventPublisher, genericAttributeService, languageService, logger, orderProcessingService, orderService, productAttributeFormatter, productAttributeService, productService, productRepository, productAttributeCombinationRepository, settingService, shipmentService, stateProvinceService, staticCacheManager, storeMappingService, storeService, taxService, taxSettings, accountService, koganHttpClient, listingBuilder, listingService, logService, koganOrderService, vsn)
    {
    }
}
