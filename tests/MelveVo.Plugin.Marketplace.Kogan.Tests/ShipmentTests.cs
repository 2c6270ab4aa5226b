/*
 * Checks how shop shipments and cancellations of imported Kogan orders reach Kogan and how the
 * order's sync record tracks them. Each test imports the sample orders through ImportedAsync, then
 * acts in the shop by shipping or cancelling order KO-1001, and calls the manager. It then reads
 * back both the record's status fields and the order as the local Kogan server now holds it.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Services.Orders;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class ShipmentTests
{
    /// <summary>
    /// Returns a started host with the sample products and the imported orders. The caller owns the
    /// host and disposes it with await using.
    /// </summary>
    private static async Task<(TestHost Host, KoganAccount Account)> ImportedAsync()
    {
        var host = await TestHost.StartAsync();
        var account = await host.CreateAccountAsync();
        await OrderFlow.AddSampleProductsAsync(host);
        await OrderFlow.ImportAsync(host, account);
        return (host, account);
    }

    [Fact]
    public async Task SendShipments_FulfilsShippedShipmentsOnKogan()
    {
        var (host, account) = await ImportedAsync();
        await using var _ = host;
        var manager = host.Manager();
        var record = OrderFlow.Record(host, "KO-1001");

        await OrderFlow.ShipAsync(host, "KO-1001", "T-1", ("KO-1001-1", 2));
        Assert.Equal((1, null), await manager.SendShipmentsAsync(record, account));
        Assert.Equal("PARTIALLY_SHIPPED", OrderFlow.KoganOrder(host, "KO-1001").OrderStatus);
        Assert.Equal(KoganShipmentStatus.Pending, record.ShipmentStatus);

        // Shipping the remaining line completes the order: Kogan reports SHIPPED and the record
        // becomes Completed.
        await OrderFlow.ShipAsync(host, "KO-1001", "T-2", ("KO-1001-2", 1));
        Assert.Equal((1, null), await manager.SendShipmentsAsync(record, account));
        var koganOrder = OrderFlow.KoganOrder(host, "KO-1001");
        Assert.Equal("SHIPPED", koganOrder.OrderStatus);
        // Each dispatched line keeps its own quantity and the tracking number of the shipment that
        // carried it.
        Assert.Equal(new[] { ("KO-1001-1", 2, "T-1", "australia_post"), ("KO-1001-2", 1, "T-2", "australia_post") },
            koganOrder.DispatchedItems.Select(line => (line.Id, line.Quantity, line.TrackingNumber, line.Carrier)));
        Assert.Equal(KoganShipmentStatus.Completed, record.ShipmentStatus);

        // the next import sees the order shipped on Kogan and keeps the sent shipments completed
        await OrderFlow.NextSecondAsync();
        await OrderFlow.ImportAsync(host, account);
        Assert.Equal((KoganShipmentStatus.Completed, "SHIPPED"), (record.ShipmentStatus, record.KoganStatus));
    }

    [Fact]
    public async Task ShipmentShipped_QueuesTheKoganShipment()
    {
        var (host, _) = await ImportedAsync();
        await using var __ = host;
        var record = OrderFlow.Record(host, "KO-1001");
        // Simulates a high attempt count left over from earlier failures.
        record.ShipmentAttempts = 3;

        // Shipping in the shop alone, with no manager call, queues the record and resets its
        // attempts to 0, so the new shipment gets a fresh series of tries.
        await OrderFlow.ShipAsync(host, "KO-1001", "T-1", ("KO-1001-1", 1));

        Assert.Equal((KoganShipmentStatus.Pending, 0), (record.ShipmentStatus, record.ShipmentAttempts));
    }

    [Fact]
    public async Task ShopOrderCancelled_QueuesAndSendsTheKoganCancellation()
    {
        var (host, account) = await ImportedAsync();
        await using var _ = host;
        var record = OrderFlow.Record(host, "KO-1001");

        // Cancelling in the shop with notification off only queues the cancellation; nothing
        // reaches Kogan until SendCancellationsAsync runs.
        await host.Get<IOrderProcessingService>().CancelOrderAsync(await OrderFlow.OrderAsync(host, "KO-1001"), false);
        Assert.Equal(KoganCancelStatus.Pending, record.CancelStatus);

        await host.Manager().SendCancellationsAsync(account);

        var koganOrder = OrderFlow.KoganOrder(host, "KO-1001");
        Assert.Equal("CANCELED", koganOrder.OrderStatus);
        Assert.Equal(new[] { ("KO-1001-1", 2), ("KO-1001-2", 1) }, koganOrder.CancelledItems.Select(line => (line.Id, line.Quantity)));
        Assert.Equal((KoganCancelStatus.Sent, KoganShipmentStatus.NotRequired), (record.CancelStatus, record.ShipmentStatus));
        Assert.Equal(2, OrderFlow.Line(host, "KO-1001-1").QuantityCancelled);
    }

    /// <summary>
    /// Each row gives the fault, the expected shipment status, the attempt count and whether a
    /// retry time lies ahead. A closed order needs no shipment, a quantity clash fails at once
    /// without retry, a missing order fails with a retry scheduled, the ninth attempt gives up, and
    /// a shipment without tracking waits.
    /// </summary>
    [Theory]
    [InlineData("closed", KoganShipmentStatus.NotRequired, 0, false)]
    [InlineData("permanent", KoganShipmentStatus.Failed, 1, false)]
    [InlineData("other", KoganShipmentStatus.Failed, 1, true)]
    [InlineData("last attempt", KoganShipmentStatus.Abandoned, 9, false)]
    [InlineData("no tracking", KoganShipmentStatus.Pending, 0, false)]
    public async Task SendShipments_FulfilmentErrors(string fault, KoganShipmentStatus status, int attempts, bool retry)
    {
        var (host, account) = await ImportedAsync();
        await using var _ = host;
        var record = OrderFlow.Record(host, "KO-1001");
        var koganOrder = OrderFlow.KoganOrder(host, "KO-1001");
        await OrderFlow.ShipAsync(host, "KO-1001", fault == "no tracking" ? null : "T-1", ("KO-1001-1", 2));
        switch (fault)
        {
            case "closed":
                koganOrder.OrderStatus = "CANCELED";
                break;
            case "permanent": //the units were dispatched on Kogan meanwhile: quantity error
                koganOrder.DispatchedItems.Add(new() { Id = "KO-1001-1", Quantity = 2 });
                break;
            case "no tracking":
                break;
            default: //the order can't be found
                host.Seller().Orders.Remove(koganOrder);
                // Starting at 8 makes the failure below the ninth attempt, which the "last
                // attempt" row expects to end as Abandoned with no retry.
                record.ShipmentAttempts = fault == "last attempt" ? 8 : 0;
                break;
        }

        var (sent, error) = await host.Manager().SendShipmentsAsync(record, account);

        Assert.Equal(0, sent);
        // Only NotRequired and Pending come back without an error. Even so, LastError is set in
        // every case and no quantity is marked as sent.
        Assert.Equal(status is KoganShipmentStatus.NotRequired or KoganShipmentStatus.Pending, error is null);
        Assert.Equal((status, attempts, retry), (record.ShipmentStatus, record.ShipmentAttempts, record.NextShipmentAttemptOnUtc > DateTime.UtcNow));
        Assert.NotNull(record.LastError);
        Assert.Equal(0, OrderFlow.Line(host, "KO-1001-1").QuantitySent);
    }
}
