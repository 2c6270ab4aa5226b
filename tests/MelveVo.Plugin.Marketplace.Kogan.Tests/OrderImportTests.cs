/*
 * Tests how Kogan orders from the test host's backend become shop orders. The tests cover creating
 * the customer, addresses, totals and stock; splitting tax; converting currency; importing partial
 * quantities; handling unknown products; filtering by currency and import date; retrying skipped
 * imports; and following later dispatch and cancellation on Kogan. OrderFlow holds the shared
 * steps. It reaches shop orders, items and notes through the KoganOrder record, which links a
 * Kogan order id to a shop order id, and through KoganOrderItem lines found by their Kogan line
 * id. Several tests change the backend's order objects before importing, and the import sees those
 * changes.
 */
extern alias KoganApiStub;
using KoganApiStub::KoganApi;
using KoganApiStub::MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

/// <summary>Imports, ships and reads back the sample orders as the plug-in does</summary>
internal static class OrderFlow
{
    public static async Task AddSampleProductsAsync(TestHost host, params string[] skus)
    {
        // With no SKUs given, the three products the sample orders refer to are added.
        foreach (var sku in skus.Length > 0 ? skus : ["SKU-RED", "SKU-BLUE", "SKU-GREEN"])
            await host.AddProductAsync(sku);
    }

    public static async Task<KoganRunResult> ImportAsync(TestHost host, KoganAccount account)
    {
        var result = new KoganRunResult();
        // Only orders in the account's own currency are imported.
        await host.Manager().ImportAccountOrdersAsync(account, new HashSet<string> { account.CurrencyCode }, result);
        return result;
    }

    /// <summary>
    /// Returns null when no record exists for that Kogan order id.
    /// </summary>
    public static KoganOrder Record(TestHost host, string id) => host.Repo<KoganOrder>().Table.SingleOrDefault(record => record.KoganOrderId == id);

    public static Task<Order> OrderAsync(TestHost host, string id) => host.Repo<Order>().GetByIdAsync(Record(host, id).OrderId);

    public static List<OrderItem> Items(TestHost host, int orderId) => host.Repo<OrderItem>().Table.Where(item => item.OrderId == orderId).ToList();

    public static KoganOrderItem Line(TestHost host, string lineId) => host.Repo<KoganOrderItem>().Table.Single(item => item.KoganOrderItemId == lineId);

    public static List<string> Notes(TestHost host, int orderId) => host.Repo<OrderNote>().Table.Where(note => note.OrderId == orderId).Select(note => note.Note).ToList();

    public static KoganOrderDto KoganOrder(TestHost host, string id) => host.Kogan.Backend.FindOrder(host.Seller(), id);

    /// <summary>Ships the given quantities of the order's items (by Kogan line) through the shop's order processing</summary>
    public static async Task<Shipment> ShipAsync(TestHost host, string koganOrderId, string tracking, params (string Line, int Quantity)[] lines)
    {
        // The shipment is tied to the shop order behind the Kogan record, and each item to the
        // shop order item behind the Kogan line.
        var shipment = new Shipment { OrderId = Record(host, koganOrderId).OrderId, TrackingNumber = tracking, CreatedOnUtc = DateTime.UtcNow };
        await host.Repo<Shipment>().InsertAsync(shipment);
        foreach (var (line, quantity) in lines)
            await host.Repo<ShipmentItem>().InsertAsync(new ShipmentItem { ShipmentId = shipment.Id, OrderItemId = Line(host, line).OrderItemId, Quantity = quantity });
        // The false argument is nopCommerce's notifyCustomer flag, so no customer notification is
        // sent.
        await host.Get<IOrderProcessingService>().ShipAsync(shipment, false);
        return shipment;
    }

    /// <summary>Waits for the next second: the closed-orders feed is asked up to the run's start, to the second</summary>
    public static Task NextSecondAsync() => Task.Delay(1010 - DateTime.UtcNow.Millisecond);
}

public class OrderImportTests
{
    [Fact]
    public async Task ImportOrders_CreatesShopOrderAndFollowsKoganDispatchAndCancellation()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        await OrderFlow.AddSampleProductsAsync(host);

        var result = await OrderFlow.ImportAsync(host, account);
        // Two of the sample orders are imported in this run.
        Assert.Equal(2, result.Succeeded);
        var order = await OrderFlow.OrderAsync(host, "KO-1001");
        var customer = await host.Repo<Customer>().GetByIdAsync(order.CustomerId);
        // Orders are placed for a virtual customer with the default email and the plug-in's
        // customer role.
        Assert.Equal(KoganDefaults.DefaultVirtualCustomerEmail, customer.Email);
        Assert.True(await host.Get<ICustomerService>().IsInCustomerRoleAsync(customer, KoganDefaults.CustomerRoleSystemName));
        var shipping = await host.Repo<Address>().GetByIdAsync(order.ShippingAddressId);
        Assert.Equal(("Alex", "1 Sample Street", 1), (shipping.FirstName, shipping.Address1, shipping.CountryId));
        Assert.NotNull(await host.Repo<Address>().GetByIdAsync(order.BillingAddressId));
        // The subtotal including tax is 2 x 19.95 + 20.00 = 59.90, or 54.45 excluding tax. The tax
        // is 59.90 - 54.45 = 5.45, and the total is 59.90 + 9.95 shipping = 69.85.
        Assert.Equal((59.90m, 54.45m, 9.95m, 5.45m, 69.85m),
            (order.OrderSubtotalInclTax, order.OrderSubtotalExclTax, order.OrderShippingInclTax, order.OrderTax, order.OrderTotal));
        Assert.Equal((OrderStatus.Processing, ShippingStatus.NotYetShipped), (order.OrderStatus, order.ShippingStatus));
        Assert.Equal(new[] { 2, 1 }, OrderFlow.Items(host, order.Id).Select(item => item.Quantity));
        Assert.Contains(OrderFlow.Notes(host, order.Id), note => note.Contains("K1001"));
        // SKU-RED stock falls by the 2 units ordered in KO-1001, to 8.
        Assert.Equal(8, host.Repo<Product>().Table.Single(product => product.Sku == "SKU-RED").StockQuantity);
        Assert.Equal(KoganShipmentStatus.WaitingForShipment, OrderFlow.Record(host, "KO-1001").ShipmentStatus);

        //later on Kogan: KO-1001 fully dispatched, the rest of KO-1003 cancelled
        var backend = host.Kogan.Backend;
        backend.Fulfill(host.Seller(), new OrderFulfillment { Id = "KO-1001", Items =
        [
            new ItemTracking { OrderItemId = "KO-1001-1", Quantity = 2, TrackingNumber = "T-1" },
            new ItemTracking { OrderItemId = "KO-1001-2", Quantity = 1, TrackingNumber = "T-1" }
        ] });
        backend.Cancel(host.Seller(), OrderFlow.KoganOrder(host, "KO-1003"), new OrderCancellationRequest { Items =
        [
            new OrderItemCancellation { Id = "KO-1003-1", Quantity = 1, Reason = "OUT_OF_STOCK" },
            new OrderItemCancellation { Id = "KO-1003-2", Quantity = 1, Reason = "OUT_OF_STOCK" }
        ] });
        await OrderFlow.NextSecondAsync();
        await OrderFlow.ImportAsync(host, account);

        // Full dispatch on Kogan completes and ships the shop order. The record reads SHIPPED, no
        // shop shipment is needed any more, and the line counts 2 as sent.
        Assert.Equal((OrderStatus.Complete, ShippingStatus.Shipped), (order.OrderStatus, order.ShippingStatus));
        Assert.Equal(("SHIPPED", KoganShipmentStatus.NotRequired), (OrderFlow.Record(host, "KO-1001").KoganStatus, OrderFlow.Record(host, "KO-1001").ShipmentStatus));
        Assert.Equal(2, OrderFlow.Line(host, "KO-1001-1").QuantitySent);
        // Cancelling the remaining KO-1003 items cancels the shop order.
        Assert.Equal(OrderStatus.Cancelled, (await OrderFlow.OrderAsync(host, "KO-1003")).OrderStatus);
        Assert.Equal("CANCELED", OrderFlow.Record(host, "KO-1003").KoganStatus);
    }

    [Fact]
    public async Task ImportOrders_SplitsTaxByProductRateAndTaxesShipping()
    {
        await using var host = await TestHost.StartAsync();
        await host.Get<ISettingService>().SaveSettingAsync(new TaxSettings { ShippingIsTaxable = true });
        host.NewScope();
        var account = await host.CreateAccountAsync();
        await host.AddProductAsync("SKU-RED");
        // Tax category 0 leaves BLUE's 20.00 untaxed.
        await host.AddProductAsync("SKU-BLUE", configure: product => product.TaxCategoryId = 0);
        await host.AddProductAsync("SKU-GREEN");

        await OrderFlow.ImportAsync(host, account);

        //RED 2 x 19.95 at 10 %, BLUE 20.00 untaxed, shipping 9.95 at the items' 10 %
        var order = await OrderFlow.OrderAsync(host, "KO-1001");
        // RED's line is 39.90 / 1.1 = 36.27 excluding tax, so the subtotal is 36.27 + 20.00 =
        // 56.27. Shipping is 9.95 / 1.1 = 9.045..., rounded to 9.05. The tax is (39.90 - 36.27) +
        // (9.95 - 9.05) = 3.63 + 0.90 = 4.53, all at the single 10 rate.
        Assert.Equal((56.27m, 9.05m, 4.53m, "10:4.53;"), (order.OrderSubtotalExclTax, order.OrderShippingExclTax, order.OrderTax, order.TaxRates));
        var items = OrderFlow.Items(host, order.Id);
        // The unit price excluding tax is 19.95 / 1.1 = 18.14. The line price is 36.27, taken from
        // the line total rather than 2 x 18.14 = 36.28.
        Assert.Equal((19.95m, 18.14m, 36.27m), (items[0].UnitPriceInclTax, items[0].UnitPriceExclTax, items[0].PriceExclTax));
        Assert.Equal(20m, items[1].PriceExclTax);
    }

    [Fact]
    public async Task ImportOrders_StoresAmountsOfAnotherCurrencyInThePrimaryCurrency()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.CurrencyCode = KoganDefaults.Stores[1].CurrencyCode);
        await host.AddProductAsync("SKU-RED");
        // Sets KO-1002 to the released-for-shipment status, under which it is imported here.
        OrderFlow.KoganOrder(host, "KO-1002").OrderStatus = KoganDefaults.OrderStatusReleasedForShipment;

        await OrderFlow.ImportAsync(host, account);

        //3 x 29.90 in the Kogan store's currency at a rate of 0.5 to the primary currency
        var order = await OrderFlow.OrderAsync(host, "KO-1002");
        // Amounts are divided by the rate: 89.70 / 0.5 = 179.40 for the total and 29.90 / 0.5 =
        // 59.80 for the unit price.
        Assert.Equal((179.40m, 0.5m), (order.OrderTotal, order.CurrencyRate));
        Assert.Equal(59.80m, OrderFlow.Items(host, order.Id).Single().UnitPriceInclTax);
        // The converted total must not produce a note about a differing amount.
        Assert.DoesNotContain(OrderFlow.Notes(host, order.Id), note => note.Contains("differs"));
    }

    [Fact]
    public async Task ImportOrders_OrdersOnlyOpenQuantitiesAndRecordsDispatchedAsSent()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        await OrderFlow.AddSampleProductsAsync(host);
        //KO-1003: BLUE 2 of which 1 cancelled, GREEN 1 already dispatched, and a fully cancelled RED line
        var koganOrder = OrderFlow.KoganOrder(host, "KO-1003");
        koganOrder.Items.Add(new KoganOrderItemDto { Id = "KO-1003-3", SellerSku = "SKU-RED", Quantity = 1, UnitPrice = 5m });
        koganOrder.CancelledItems.Add(new OrderItemCancellation { Id = "KO-1003-3", SellerSku = "SKU-RED", Quantity = 1, Reason = "OUT_OF_STOCK" });
        koganOrder.DispatchedItems.Add(new DispatchedLine { Id = "KO-1003-2", SellerSku = "SKU-GREEN", Quantity = 1, TrackingNumber = "T-9" });

        await OrderFlow.ImportAsync(host, account);

        var order = await OrderFlow.OrderAsync(host, "KO-1003");
        // Only open quantities become shop items. BLUE gives 2 - 1 cancelled = 1, GREEN gives its
        // 1 even though it is already dispatched, and RED (1 - 1 = 0) is left out.
        Assert.Equal(new[] { 1, 1 }, OrderFlow.Items(host, order.Id).Select(item => item.Quantity));
        Assert.Equal(ShippingStatus.PartiallyShipped, order.ShippingStatus);
        var red = OrderFlow.Line(host, "KO-1003-3");
        // The cancelled RED line still gets a KoganOrderItem, with no shop order item and its
        // cancelled quantity. SKU-RED stock is 8 only because of KO-1001's two units.
        Assert.Equal((0, 1), (red.OrderItemId, red.QuantityCancelled));
        Assert.Equal(8, host.Repo<Product>().Table.Single(product => product.Sku == "SKU-RED").StockQuantity);
        // The GREEN quantity already dispatched on Kogan is also recorded as sent.
        Assert.Equal((1, 1), (OrderFlow.Line(host, "KO-1003-2").QuantityDispatched, OrderFlow.Line(host, "KO-1003-2").QuantitySent));
        // The order still waits for shipment of the open BLUE unit.
        Assert.Equal(KoganShipmentStatus.WaitingForShipment, OrderFlow.Record(host, "KO-1003").ShipmentStatus);
    }

    /// <summary>
    /// Only SKU-RED and SKU-BLUE exist, so KO-1003's SKU-GREEN line is unknown. Each case gives the
    /// product SKU that behaviour should create, or null when the order is skipped.
    /// </summary>
    [Theory]
    [InlineData(UnknownProductBehaviour.CreateUnpublishedProduct, "KOGAN-UNKNOWN-SKU-GREEN")]
    [InlineData(UnknownProductBehaviour.UseOneVirtualProduct, "KOGAN-VIRTUAL-PRODUCT")]
    [InlineData(UnknownProductBehaviour.SkipOrder, null)]
    public async Task ImportOrders_UnknownProductBehaviour(UnknownProductBehaviour behaviour, string sku)
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.UnknownProductBehaviour = behaviour);
        await OrderFlow.AddSampleProductsAsync(host, "SKU-RED", "SKU-BLUE");

        await OrderFlow.ImportAsync(host, account);

        var record = OrderFlow.Record(host, "KO-1003");
        if (sku is null)
        {
            // Skipping records the order as Skipped with no shop order.
            Assert.Equal((KoganOrderImportStatus.Skipped, 0), (record.ImportStatus, record.OrderId));
            return;
        }

        var product = host.Repo<Product>().Table.Single(item => item.Sku == sku);
        // A product created for an unknown line is unpublished and appears on the shop order.
        Assert.False(product.Published);
        Assert.Contains(OrderFlow.Items(host, record.OrderId), item => item.ProductId == product.Id);
    }

    [Fact]
    public async Task ImportOrders_IgnoresOtherCurrenciesAndOrdersBeforeImportFrom()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.ImportOrdersFromUtc = new DateTime(2025, 1, 11, 0, 0, 0, DateTimeKind.Utc));
        await OrderFlow.AddSampleProductsAsync(host);
        OrderFlow.KoganOrder(host, "KO-1002").OrderStatus = KoganDefaults.OrderStatusReleasedForShipment;

        await OrderFlow.ImportAsync(host, account);

        // KO-1002 is in another currency. It gets no record, but a warning in the order-import log
        // names its currency code.
        Assert.Null(OrderFlow.Record(host, "KO-1002"));
        Assert.Contains(host.Repo<KoganLog>().Table, log => log.LogType == KoganLogType.OrderImport && log.LogLevel == KoganLogLevel.Warning && log.Message.Contains("STORE_2_VALUE_2"));
        // KO-1001 is placed before ImportOrdersFromUtc, so it is recorded as Skipped with no shop
        // order. KO-1003 is imported.
        Assert.Equal((KoganOrderImportStatus.Skipped, 0), (OrderFlow.Record(host, "KO-1001").ImportStatus, OrderFlow.Record(host, "KO-1001").OrderId));
        Assert.True(OrderFlow.Record(host, "KO-1003").OrderId > 0);
    }

    [Fact]
    public async Task RetryImport_DeletesRecordsWithoutShopOrderSoTheyImportAgain()
    {
        await using var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync(a => a.UnknownProductBehaviour = UnknownProductBehaviour.SkipOrder);
        await OrderFlow.AddSampleProductsAsync(host, "SKU-RED", "SKU-BLUE");
        await OrderFlow.ImportAsync(host, account);
        var imported = OrderFlow.Record(host, "KO-1001");
        var skipped = OrderFlow.Record(host, "KO-1003");

        await host.AddProductAsync("SKU-GREEN");
        // Only the skipped record, which has no shop order, is deleted. The imported record stays
        // as the same instance.
        Assert.Equal(1, await host.Manager().RetryImportAsync([imported.Id, skipped.Id]));
        Assert.Null(OrderFlow.Record(host, "KO-1003"));
        Assert.Same(imported, OrderFlow.Record(host, "KO-1001"));

        // Now that SKU-GREEN exists, the next import brings KO-1003 in, giving two shop orders in
        // all.
        await OrderFlow.ImportAsync(host, account);
        Assert.Equal(KoganOrderImportStatus.Imported, OrderFlow.Record(host, "KO-1003").ImportStatus);
        Assert.Equal(2, host.Repo<Order>().Table.Count());
    }
}
