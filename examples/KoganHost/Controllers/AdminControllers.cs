// Example host (plays nopCommerce's part, see Program.cs): AdminControllers.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Hosting;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;

namespace KoganHost.Controllers;

/// <summary>The shop's product edit page: only the product's name and the widgets of the product details block</summary>
public class ProductController(IProductService productService) : BaseAdminController
{
    /// <summary>
    /// Looks the product up by id: an unknown id returns 404, and a found product renders the edit
    /// view at its app-root path with the product as model.
    /// </summary>
    public async Task<IActionResult> Edit(int id) =>
        await productService.GetProductByIdAsync(id) is { } product ? View("~/Views/Product/Edit.cshtml", product) : NotFound();
}

/// <summary>The installed schedule tasks, and running one now</summary>
public class ScheduleTaskController(IScheduleTaskService taskService, ScheduleTaskRunner runner) : BaseAdminController
{
    public async Task<IActionResult> List() => Json(await taskService.GetAllTasksAsync(true));

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        // An unknown task id gives 404 before anything runs. The runner reports failure as an
        // error string and success as null, so success is error == null. For example, an error
        // "timeout" replies success false with that error.
        if (await taskService.GetTaskByIdAsync(id) is not { } task)
            return NotFound();

        var error = await runner.RunAsync(task);
        return Json(new { success = error == null, error });
    }
}

/// <summary>The shop's order actions the plug-in listens to: cancel (OrderCancelledEvent) and ship (ShipmentSentEvent)</summary>
public class OrderController(IOrderService orderService, IOrderProcessingService orderProcessingService, IShipmentService shipmentService,
    IRepository<OrderItem> orderItems) : BaseAdminController
{
    [HttpPost]
    public async Task<IActionResult> Cancel(int id)
    {
        // An unknown order gives 404; the cancel runs through RunAsync, so a NopException becomes
        // a JSON error.
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return NotFound();

        return await RunAsync(() => orderProcessingService.CancelOrderAsync(order, true));
    }

    /// <summary>Adds a shipment of the order's items not in a shipment yet, with the tracking number, and ships it</summary>
    [HttpPost]
    public async Task<IActionResult> Ship(int id, string trackingNumber)
    {
        if (await orderService.GetOrderByIdAsync(id) is not { } order)
            return NotFound();

        // Totals each order item's quantity across all the order's existing shipments: item 7 with
        // 2 in one shipment and 1 in another maps to 3.
        var inShipments = new Dictionary<int, int>();
        foreach (var shipment in await shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            foreach (var item in await shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
                inShipments[item.OrderItemId] = inShipments.GetValueOrDefault(item.OrderItemId) + item.Quantity;

        // ToList loads the rows before the projection, so the dictionary lookup runs in memory.
        // Each open quantity is the ordered quantity minus the shipped total, and only positive
        // ones stay: 5 ordered and 3 shipped leaves 2.
        var open = orderItems.Table.Where(item => item.OrderId == order.Id).ToList()
            .Select(item => (item.Id, Quantity: item.Quantity - inShipments.GetValueOrDefault(item.Id))).Where(item => item.Quantity > 0).ToList();
        // With nothing left open, no shipment is created and the reply has success false.
        if (open.Count == 0)
            return Json(new { success = false, error = "The order has no items left to ship." });

        var newShipment = new Shipment { OrderId = order.Id, TrackingNumber = trackingNumber, CreatedOnUtc = DateTime.UtcNow };
        // The shipment is inserted before its items because each item takes newShipment.Id.
        await shipmentService.InsertShipmentAsync(newShipment);
        foreach (var (orderItemId, quantity) in open)
            await shipmentService.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = newShipment.Id, OrderItemId = orderItemId, Quantity = quantity });

        // Ships the new shipment only once all its items are stored.
        return await RunAsync(() => orderProcessingService.ShipAsync(newShipment, true));
    }

    /// <summary>
    /// Returns success true with a null error when the action completes, and success false with the
    /// message when it throws NopException. Any other exception propagates.
    /// </summary>
    protected async Task<IActionResult> RunAsync(Func<Task> action)
    {
        try
        {
            await action();
            return Json(new { success = true, error = (string)null });
        }
        catch (NopException exception)
        {
            return Json(new { success = false, error = exception.Message });
        }
    }
}
