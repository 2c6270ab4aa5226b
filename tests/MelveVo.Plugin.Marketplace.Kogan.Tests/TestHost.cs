/*
 * Builds a full in-process nopCommerce host for the plug-in tests. It starts a local Kogan API
 * server from sample-data.json, wires the services with the plug-in's NopStartup and a
 * configuration pointing at that server, seeds a minimal shop and installs the plug-in. Tests then
 * work inside one service scope at a time, reaching repositories, services, controllers and the
 * manager through the helpers, and create accounts and products with fixed defaults. Disposal
 * tears down the scope, the provider and the server in turn.
 */
extern alias KoganApiStub;
using KoganApiStub::KoganApi;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Hosting;
using Nop.Services.Configuration;
using Nop.Services.Messages;
using Nop.Services.Plugins;

// the host's EngineContext holds one provider at a time, as nopCommerce's does: hosts run one after the other
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

/// <summary>
/// Joins the plug-in as the program does: the Kogan stand-in on a free loopback port, the shared host wiring with the
/// plug-in's NopStartup (its setting points the plug-in at the stand-in), a small shop, and the installed plug-in
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// The seller id and token used to look up the sample seller in Seller(); CreateAccountAsync
    /// puts them on every account it creates.
    /// </summary>
    public const string SellerId = "sample-seller";
    public const string SellerToken = "sample-token-0123456789";
    /// <summary>
    /// The first Kogan store from KoganDefaults, whose currency and country the seeded shop and the
    /// default accounts use.
    /// </summary>
    public static readonly KoganStoreInfo Store1 = KoganDefaults.Stores[0];

    public KoganApiServer Kogan { get; private set; }
    public ServiceProvider Root { get; private set; }
    public IServiceScope Scope { get; private set; }
    public HttpContext HttpContext { get; private set; }
    /// <summary>
    /// Resolves from the current scope, so services fetched before a NewScope call belong to the
    /// disposed scope.
    /// </summary>
    public IServiceProvider Services => Scope.ServiceProvider;

    public static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        // sample-data.json is read from the test output folder, so it must be copied there.
        host.Kogan = await KoganApiServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "sample-data.json"));
        // This in-memory KoganApi:Url setting carries the local server's base URL into the host
        // configuration.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["KoganApi:Url"] = host.Kogan.BaseUrl })
            .Build();

        var services = new ServiceCollection();
        // Registers MVC, which controllers, view components and TempData depend on.
        services.AddControllersWithViews();
        services.AddNopHost(configuration, new NopStartup());
        host.Root = services.BuildServiceProvider();
        // Runs the host's startup steps on the built provider before any scope exists.
        host.Root.UseNopHost();
        // The scope must exist before seeding, since Repo and Get resolve from Scope and would
        // fail while it is null.
        host.NewScope();

        await host.SeedShopAsync();
        // Installs the plug-in into the seeded shop, in the same scope the tests then start in.
        await host.Get<BasePlugin>().InstallAsync();
        return host;
    }

    /// <summary>Starts a new request scope, as each admin request or task run has</summary>
    public void NewScope()
    {
        // Disposes the old scope and its scoped services; anything still held from it should not
        // be used afterwards.
        Scope?.Dispose();
        Scope = Root.CreateScope();
        HttpContext = new DefaultHttpContext { RequestServices = Scope.ServiceProvider };
        // Points the request accessor at the new context, so services that read the current
        // request see this scope.
        Get<IHttpContextAccessor>().HttpContext = HttpContext;
    }

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>The manager with its protected members callable</summary>
    public TestKoganManager Manager() => ActivatorUtilities.CreateInstance<TestKoganManager>(Services);

    /// <summary>The sample seller in the Kogan stand-in's state</summary>
    public KoganSeller Seller() => Kogan.Backend.FindSeller(SellerId, SellerToken);

    public IRepository<T> Repo<T>() where T : BaseEntity => Get<IRepository<T>>();

    /// <summary>Creates a controller of the request scope, as MVC does</summary>
    public T Controller<T>() where T : Controller
    {
        Get<IHttpContextAccessor>().HttpContext = HttpContext; // set in the caller's flow: an async StartAsync's setting does not flow back
        var controller = ActivatorUtilities.CreateInstance<T>(Services);
        // Gives the controller the context MVC would set, with empty route values.
        controller.ControllerContext = new ControllerContext { HttpContext = HttpContext, RouteData = new Microsoft.AspNetCore.Routing.RouteData() };
        // TempData comes from the same HttpContext, so Notifications can read what an action
        // stored.
        controller.TempData = Get<ITempDataDictionaryFactory>().GetTempData(HttpContext);
        return controller;
    }

    /// <summary>The notifications the next page shows</summary>
    public IList<NotifyData> Notifications() =>
        NotificationService.Read(Get<ITempDataDictionaryFactory>().GetTempData(HttpContext));

    /// <summary>Creates an active account of the sample seller for the first Kogan store</summary>
    public async Task<KoganAccount> CreateAccountAsync(Action<KoganAccount> configure = null)
    {
        // Every upload, import, cancellation and shipment option is on and the test environment
        // flag is set, so each sync path is open unless a test's configure turns it off.
        var account = new KoganAccount
        {
            Name = "Kogan", Active = true, StoreId = 1, SellerId = SellerId, SellerToken = SellerToken, UseTestEnvironment = true,
            CurrencyCode = Store1.CurrencyCode, ListingMode = ListingMode.Manual, ProductKey = ProductKey.Sku, SkuPrefix = string.Empty,
            DefaultCategory = "K101", ProductLocation = "AUSTRALIA", HandlingDays = 2, UploadPrices = true, UploadStock = true,
            ImportOrders = true, VirtualCustomerEmail = KoganDefaults.DefaultVirtualCustomerEmail, CancelOnKogan = true,
            CancellationReason = KoganDefaults.DefaultCancellationReason, UploadShipments = true,
            DefaultCarrierCode = KoganDefaults.DefaultCarrierCode, CarrierMapping = string.Empty,
            CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        // configure runs before the insert, so its changes are stored with the account.
        configure?.Invoke(account);
        await Repo<KoganAccount>().InsertAsync(account);
        return account;
    }

    /// <summary>Adds a published simple product with a description, a picture and a category</summary>
    public async Task<Product> AddProductAsync(string sku, decimal price = 20m, int stock = 10, int categoryId = 2, Action<Product> configure = null)
    {
        // Managed stock, a tax category, shipping enabled and publication give a listable simple
        // product, which tests vary through configure.
        var product = new Product
        {
            Name = $"Product {sku}", Sku = sku, ShortDescription = "Short", FullDescription = $"<p>Full description of {sku}</p>",
            Price = price, StockQuantity = stock, ManageInventoryMethod = ManageInventoryMethod.ManageStock, TaxCategoryId = 1,
            ProductType = ProductType.SimpleProduct, VisibleIndividually = true, Published = true, IsShipEnabled = true,
            OrderMaximumQuantity = 100, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
        };
        // Runs before the insert, so the stored product already carries the changes.
        configure?.Invoke(product);
        await Repo<Product>().InsertAsync(product);
        // The picture's SEO filename is the lowercased SKU, so a null SKU throws here, while an
        // empty one is fine.
        var picture = new Picture { MimeType = "image/jpeg", SeoFilename = sku.ToLowerInvariant() };
        await Repo<Picture>().InsertAsync(picture);
        await Repo<ProductPicture>().InsertAsync(new ProductPicture { ProductId = product.Id, PictureId = picture.Id });
        // A categoryId of 0 or less leaves the product without a category; the default 2 is
        // Shirts, a child of Apparel.
        if (categoryId > 0)
            await Repo<ProductCategory>().InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = categoryId });
        return product;
    }

    private async Task SeedShopAsync()
    {
        // Fixed ids let tests refer to store 1, categories 1 and 2, and the two currencies
        // directly.
        await Repo<Store>().InsertAsync(new Store { Id = 1, Name = "Shop", Url = "http://shop.test/" });
        await Repo<Language>().InsertAsync(new Language { Id = 1, Name = "English", LanguageCulture = "en-US" });
        await Repo<Currency>().InsertAsync(new Currency { Id = 1, Name = "Store 1", CurrencyCode = Store1.CurrencyCode, Rate = 1m });
        // The second currency's rate of 0.5 against primary currency 1 is what the tests'
        // converted prices are checked against.
        await Repo<Currency>().InsertAsync(new Currency { Id = 2, Name = "Store 2", CurrencyCode = KoganDefaults.Stores[1].CurrencyCode, Rate = 0.5m });
        await Get<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
        await Repo<Country>().InsertAsync(new Country { Id = 1, Name = Store1.CountryName, TwoLetterIsoCode = Store1.CountryCode });
        await Repo<StateProvince>().InsertAsync(new StateProvince { Id = 1, CountryId = 1, Name = "New South Wales", Abbreviation = "NSW" });
        await Repo<TaxCategory>().InsertAsync(new TaxCategory { Id = 1, Name = "Standard", Rate = 10m });
        await Repo<Category>().InsertAsync(new Category { Id = 1, Name = "Apparel", Published = true });
        await Repo<Category>().InsertAsync(new Category { Id = 2, Name = "Shirts", ParentCategoryId = 1, Published = true });

        var admin = new Customer { Email = "admin@shop.test", Username = "admin@shop.test", Active = true, CustomerGuid = Guid.NewGuid() };
        await Repo<Customer>().InsertAsync(admin);
        // Seeds an admin customer in the Administrators role, plus a Registered role that has no
        // customer yet.
        var role = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true, IsSystemRole = true };
        await Repo<CustomerRole>().InsertAsync(role);
        await Repo<CustomerCustomerRoleMapping>().InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });
        await Repo<CustomerRole>().InsertAsync(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true, IsSystemRole = true });
    }

    public async ValueTask DisposeAsync()
    {
        // Disposes in reverse order of creation: the scope, then the root provider, then the Kogan
        // server.
        Scope?.Dispose();
        await Root.DisposeAsync();
        await Kogan.DisposeAsync();
    }
}
