/*
 * Coordinates Kogan marketplace work on top of nopCommerce by holding the injected store,
 * customer, catalog, order and Kogan API services and offering shared helpers to the rest of this
 * partial class. The helpers cover debug logging gated by plugin settings, private order notes, a
 * license gate, active-account selection, retry backoff lookup and flattening of error messages.
 * They also find or create the marketplace customer, read Kogan categories with a paged fallback
 * and round prices to cents. Plugin settings are loaded through LoadSettingsAsync on demand rather
 * than cached in a field, and LogMessageAsync reads them on every call.
 */
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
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
using System.Text.Json;

namespace MelveVo.Plugin.Marketplace.Kogan.Services
{
    public partial class KoganManager
    {
        #region Fields

        protected readonly AddressSettings _addressSettings;
        protected readonly CurrencySettings _currencySettings;
        protected readonly CustomerSettings _customerSettings;
        protected readonly FNSLogger _fnsLogger;
        protected readonly IAddressService _addressService;
        protected readonly ICountryService _countryService;
        protected readonly ICurrencyService _currencyService;
        protected readonly ICustomerService _customerService;
        protected readonly ICustomNumberFormatter _customNumberFormatter;
        protected readonly IEncryptionService _encryptionService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILanguageService _languageService;
        protected readonly ILogger _logger;
        protected readonly IOrderProcessingService _orderProcessingService;
        protected readonly IOrderService _orderService;
        protected readonly IProductAttributeFormatter _productAttributeFormatter;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly ISettingService _settingService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IStateProvinceService _stateProvinceService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IStoreMappingService _storeMappingService;
        protected readonly IStoreService _storeService;
        protected readonly ITaxService _taxService;
        protected readonly TaxSettings _taxSettings;
        protected readonly KoganAccountService _accountService;
        protected readonly KoganHttpClient _koganHttpClient;
        protected readonly KoganListingBuilder _listingBuilder;
        protected readonly KoganListingService _listingService;
        protected readonly KoganLogService _logService;
        protected readonly KoganOrderService _koganOrderService;
        /// <summary>
        /// Static with an initial and maximum count of one, so every KoganManager instance in the
        /// process shares it and only one caller at a time can hold it.
        /// </summary>
        private static readonly SemaphoreSlim _manualRunSemaphore = new(1, 1);
        /// <summary>
        /// License status and the licence message used by CheckLicenseAsync come from this
        /// dependency.
        /// </summary>
        protected readonly TestDataPlugin _vsn;

        #endregion

        #region Ctor
        /// <summary>
        /// Only stores each dependency in its matching field; no calls are made here, so
        /// construction has no side effects on the store or the Kogan API.
        /// </summary>
        public KoganManager(AddressSettings addressSettings
            , CurrencySettings currencySettings
            , CustomerSettings customerSettings
            , FNSLogger fnsLogger
            , IAddressService addressService
            , ICountryService countryService
            , ICurrencyService currencyService
            , ICustomerService customerService
            , ICustomNumberFormatter customNumberFormatter
            , IEncryptionService encryptionService
            , IEventPublisher eventPublisher
            , IGenericAttributeService genericAttributeService
            , ILanguageService languageService
            , ILogger logger
            , IOrderProcessingService orderProcessingService
            , IOrderService orderService
            , IProductAttributeFormatter productAttributeFormatter
            , IProductAttributeService productAttributeService
            , IProductService productService
            , IRepository<Product> productRepository
            , IRepository<ProductAttributeCombination> productAttributeCombinationRepository
            , ISettingService settingService
            , IShipmentService shipmentService
            , IStateProvinceService stateProvinceService
            , IStaticCacheManager staticCacheManager
            , IStoreMappingService storeMappingService
            , IStoreService storeService
            , ITaxService taxService
            , TaxSettings taxSettings
            , KoganAccountService accountService
            , KoganHttpClient koganHttpClient
            , KoganListingBuilder listingBuilder
            , KoganListingService listingService
            , KoganLogService logService
            , KoganOrderService koganOrderService
            , TestDataPlugin vsn)
        {
            _addressSettings = addressSettings;
            _currencySettings = currencySettings;
            _customerSettings = customerSettings;
            _fnsLogger = fnsLogger;
            _addressService = addressService;
            _countryService = countryService;
            _currencyService = currencyService;
            _customerService = customerService;
            _customNumberFormatter = customNumberFormatter;
            _encryptionService = encryptionService;
            _eventPublisher = eventPublisher;
            _genericAttributeService = genericAttributeService;
            _languageService = languageService;
            _logger = logger;
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _productAttributeFormatter = productAttributeFormatter;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _productRepository = productRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _settingService = settingService;
            _shipmentService = shipmentService;
            _stateProvinceService = stateProvinceService;
            _staticCacheManager = staticCacheManager;
            _storeMappingService = storeMappingService;
            _storeService = storeService;
            _taxService = taxService;
            _taxSettings = taxSettings;
            _accountService = accountService;
            _koganHttpClient = koganHttpClient;
            _listingBuilder = listingBuilder;
            _listingService = listingService;
            _logService = logService;
            _koganOrderService = koganOrderService;
            _vsn = vsn;
        }
        #endregion

        #region Utils

        protected async Task LogMessageAsync(string message)
        {
            // Settings are loaded on every call, so a change to showDebugInfo applies to the next
            // message without rebuilding the manager; when it is off the message is dropped.
            if ((await LoadSettingsAsync()).showDebugInfo)
                await _fnsLogger.LogMessageAsync(message);
        }

        protected async Task AddOrderNoteAsync(int orderId, string note)
        {
            // Ids of zero or below are skipped silently instead of raising an error, so callers
            // can pass an id before knowing whether an order was created.
            if (orderId <= 0)
                return;

            // The note gets a "Kogan: " prefix so marketplace entries stand out in the order
            // history, and it is hidden from the customer.
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = orderId,
                Note = "Kogan: " + note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Returns null when the plugin may run and a text to show otherwise; callers should treat
        /// any non-null result as a reason to stop.
        /// </summary>
        protected async Task<string> CheckLicenseAsync()
        {
            try
            {
                var license = await _vsn.GetLicenseStatusAsync();

                // Only the Expired and TrialExpired statuses block; every other status falls
                // through to the null result.
                if (license == LicenseStatus.Expired || license == LicenseStatus.TrialExpired)
                    return await _vsn.GetMessageAboutLicenceAsync();

                return null;
            }
            catch (Exception ex)
            {
                // A failure while checking the license is not rethrown; its message is returned,
                // so the caller sees it as a blocking message.
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns a materialised list so callers can count and re-enumerate it without calling the
        /// account service again.
        /// </summary>
        protected async Task<IList<KoganAccount>> GetActiveAccountsAsync(int? accountId = null, Func<KoganAccount, bool> predicate = null)
        {
            // A null or non-positive accountId disables the id filter, so passing 0 returns every
            // account from GetAllAccountsAsync(true), while passing 7 keeps only account 7. A null
            // predicate adds no further filter.
            return (await _accountService.GetAllAccountsAsync(true))
                .Where(account => !accountId.HasValue || accountId.Value <= 0 || account.Id == accountId.Value)
                .Where(account => predicate == null || predicate(account))
                .ToList();
        }

        protected static TimeSpan GetRetryDelay(int attempts)
        {
            // The attempt count is clamped into 1..Length before converting to a zero-based index,
            // so attempts of 0 or less use the first delay and overly high counts reuse the last.
            // With three entries, attempts 5 clamps to 3 and picks index 2.
            return KoganDefaults.RetryDelays[Math.Clamp(attempts, 1, KoganDefaults.RetryDelays.Length) - 1];
        }

        protected static string FlattenMessages(IDictionary<string, JToken> messages)
        {
            // Null and empty inputs both give an empty string rather than null, so callers can
            // append the result directly.
            if (messages == null || !messages.Any())
                return string.Empty;

            // Each entry becomes "key: text" and entries are joined with "; ". Two entries sku and
            // price give "sku: …; price: …", where each text comes from JsonTokenToText.
            return string.Join("; ", messages.Select(message => $"{message.Key}: {JsonTokenToText(message.Value)}"));
        }

        protected virtual async Task<bool> IsKoganCustomerAsync(Customer customer)
        {
            // Membership is tested against the Kogan role by system name, and the false argument
            // is passed through to the role lookup unchanged.
            return await _customerService.IsInCustomerRoleAsync(customer, KoganDefaults.CustomerRoleSystemName, false);
        }

        /// <summary>
        /// Returns the customer that marketplace orders are placed under, reusing an existing
        /// account when its email matches and creating one with registered and Kogan roles when
        /// none exists.
        /// </summary>
        protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
        {
            // A blank or whitespace email falls back to the shared default virtual email, so
            // orders without a buyer email all land on one customer. Other emails are trimmed
            // before lookup so surrounding spaces do not create duplicates.
            email = string.IsNullOrWhiteSpace(email) ? KoganDefaults.DefaultVirtualCustomerEmail : email.Trim();
            var customer = await _customerService.GetCustomerByEmailAsync(email);

            if (customer != null)
            {
                // An existing customer without the Kogan role is never taken over. Instead the
                // call throws, which keeps marketplace orders off an ordinary shopper's account.
                if (!await IsKoganCustomerAsync(customer))
                {
                    throw new NopException(
                        $"A customer with email '{email}' already exists but is not marked as a Kogan marketplace customer " +
                        $"(CustomerId={customer.Id}). Create the Kogan role or use an unused email address.");
                }

                // A soft-deleted Kogan customer is revived and saved rather than replaced, so the
                // same email keeps a single customer record.
                if (customer.Deleted)
                {
                    customer.Deleted = false;
                    await _customerService.UpdateCustomerAsync(customer);
                }
                return customer;
            }

            var utcNow = DateTime.UtcNow;
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = email,
                Username = email,
                VendorId = 0,
                AdminComment = "Kogan orders",
                IsTaxExempt = false,
                Active = true,
                CreatedOnUtc = utcNow,
                LastActivityDateUtc = utcNow,
                RegisteredInStoreId = storeId
            };
            // The customer is inserted first because the password and role mappings below need its
            // generated Id.
            await _customerService.InsertCustomerAsync(customer);

            // A random twelve-digit password is set so the account is a complete registered login;
            // it is not returned or stored anywhere else here.
            var password = CommonHelper.GenerateRandomDigitCode(12);
            var customerPassword = new CustomerPassword
            {
                CustomerId = customer.Id,
                PasswordFormat = _customerSettings.DefaultPasswordFormat,
                CreatedOnUtc = utcNow
            };
            // The password is stored according to the store's default format: as-is for Clear,
            // through the encryption service for Encrypted, or hashed with a new five-character
            // salt and the configured hash format for Hashed.
            switch (_customerSettings.DefaultPasswordFormat)
            {
                case PasswordFormat.Clear:
                    customerPassword.Password = password;
                    break;
                case PasswordFormat.Encrypted:
                    customerPassword.Password = _encryptionService.EncryptText(password);
                    break;
                case PasswordFormat.Hashed:
                    {
                        var saltKey = _encryptionService.CreateSaltKey(5);
                        customerPassword.PasswordSalt = saltKey;
                        customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                    }
                    break;
            }
            await _customerService.InsertCustomerPasswordAsync(customerPassword);

            // The registered role is required; if it cannot be loaded the call throws after the
            // customer and password rows have already been inserted.
            var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
                ?? throw new NopException("Registered customer role could not be loaded.");
            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
            {
                CustomerId = customer.Id,
                CustomerRoleId = registeredRole.Id
            });

            // A guest role mapping, if one exists, is removed so the customer is treated only as
            // registered.
            var guestRole = (await _customerService.GetCustomerRolesAsync(customer, false)).FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
            if (guestRole != null)
                await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

            // The Kogan role is created on first use as an active system role, which lets
            // IsKoganCustomerAsync recognise this customer on later calls.
            var koganRole = await _customerService.GetCustomerRoleBySystemNameAsync(KoganDefaults.CustomerRoleSystemName);
            if (koganRole == null)
            {
                koganRole = new CustomerRole
                {
                    Name = KoganDefaults.CustomerRoleName,
                    Active = true,
                    IsSystemRole = true,
                    SystemName = KoganDefaults.CustomerRoleSystemName
                };
                await _customerService.InsertCustomerRoleAsync(koganRole);
            }

            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
            {
                CustomerId = customer.Id,
                CustomerRoleId = koganRole.Id
            });

            return customer;
        }

        /// <summary>
        /// Returns either the category list with a null error or a null list with the API error
        /// text, so callers check which half is set.
        /// </summary>
        protected virtual async Task<(List<KoganCategoryInfo> Categories, string Error)> ReadCategoriesAsync(KoganAccount account, KoganStoreInfo store)
        {
            // The first attempt asks for all categories in one request (the true flag); its
            // success skips paging entirely.
            var first = await _koganHttpClient.GetCategoriesAsync(account, store.StoreCode, true);
            if (first.IsSuccess)
            {
                // A missing body or result list counts as zero categories, and entries that
                // ToCategoryInfo maps to null are dropped from the result.
                var loaded = (first.Data.Body?.Results ?? new List<CategoryDetail>())
                    .Select(ToCategoryInfo)
                    .Where(item => item != null)
                    .ToList();

                await _logService.LogAsync(account, KoganLogType.Catalog, KoganLogLevel.Information,
                    $"Kogan categories for {store.CountryName}: {loaded.Count} loaded.");
                return (loaded, null);
            }

            // A status from 1 to 499 is treated as a definite refusal and returned as an error
            // without trying pages. A status of 0 or of 500 and above falls through to
            // page-by-page reading.
            if (first.StatusCode is > 0 and < 500)
            {
                await _logService.LogAsync(account, KoganLogType.Catalog, KoganLogLevel.Error,
                    $"Kogan categories for {store.CountryName} were not read: {first.Error}", KoganLogService.Truncate(first.FormatDetails(), 20000));
                return (null, first.Error);
            }

            var categories = new List<KoganCategoryInfo>();
            var page = 1;
            // Pages are read from 1 upward until a response has no Next link or MaxCategoryPages
            // is reached; hitting the cap returns what was gathered without an error.
            while (page <= KoganDefaults.MaxCategoryPages)
            {
                var pageResponse = await _koganHttpClient.GetCategoriesAsync(account, store.StoreCode, false, page);
                // One failed page discards the pages already read and returns only the error, so
                // callers never receive a partial list flagged as complete.
                if (!pageResponse.IsSuccess)
                {
                    await _logService.LogAsync(account, KoganLogType.Catalog, KoganLogLevel.Error,
                        $"Kogan categories for {store.CountryName} page {page} were not read: {pageResponse.Error}", KoganLogService.Truncate(pageResponse.FormatDetails(), 20000));
                    return (null, pageResponse.Error);
                }

                categories.AddRange(pageResponse.Data.Body?.Results?.Select(ToCategoryInfo).Where(item => item != null) ?? Enumerable.Empty<KoganCategoryInfo>());
                // An empty or whitespace Next value marks the last page; for example, results on
                // pages 1 and 2 with no Next on page 2 end the loop after two requests.
                if (string.IsNullOrWhiteSpace(pageResponse.Data.Body?.Next))
                    break;
                page++;
            }

            await _logService.LogAsync(account, KoganLogType.Catalog, KoganLogLevel.Information,
                $"Kogan categories for {store.CountryName} read page by page: {categories.Count} loaded.");
            return (categories, null);
        }

        /// <summary>
        /// Rounds a price to cents, halves away from zero
        /// </summary>
        protected virtual Task<decimal> NormalizePriceAsync(decimal price)
        {
            // Rounding is away from zero rather than to even, so 2.345 becomes 2.35 and -2.345
            // becomes -2.35 instead of 2.34 and -2.34. The result is already completed, so
            // awaiting it does no asynchronous work.
            return Task.FromResult(Math.Round(price, 2, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Gets how the product is sold: as itself when it has no attribute combinations, else through them
        /// </summary>
        protected virtual async Task<FulfillmentType> GetProductFulfillmentTypeAsync(Product product)
        {
            // Only whether any combination exists matters; one combination or fifty both select
            // AttributeCombinations.
            return (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).Any()
                ? FulfillmentType.AttributeCombinations
                : FulfillmentType.AutomaticThroughSettlement;
        }

        /// <summary>
        /// Gets the product of an attribute combination, or null when it is deleted
        /// </summary>
        protected virtual async Task<Product> GetProductFromProductAttributeCombinationAsync(ProductAttributeCombination combination)
        {
            if (combination == null)
                return null;

            var product = await _productService.GetProductByIdAsync(combination.ProductId);
            // A product that is missing or flagged Deleted both give null, so callers need only
            // one check.
            return product is { Deleted: false } ? product : null;
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// Loads plugin settings.
        /// </summary>
        public virtual async Task<KoganMarketplaceSettings> LoadSettingsAsync()
        {
            // Each call goes back to the setting service rather than a stored copy, so callers
            // receive current values.
            return await _settingService.LoadSettingAsync<KoganMarketplaceSettings>();
        }

        #endregion
    }
}
