using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the service of the imported Kogan orders and their lines
/// </summary>
public class KoganOrderService
{
    #region Fields

    protected readonly IRepository<KoganOrder> _orderRepository;
    protected readonly IRepository<KoganOrderItem> _itemRepository;

    #endregion

    #region Ctor

    public KoganOrderService(IRepository<KoganOrder> orderRepository, IRepository<KoganOrderItem> itemRepository)
    {
        _orderRepository = orderRepository;
        _itemRepository = itemRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Inserts an order record
    /// </summary>
    public virtual async Task InsertAsync(KoganOrder record)
    {
        await _orderRepository.InsertAsync(record);
    }

    /// <summary>
    /// Updates an order record
    /// </summary>
    public virtual async Task UpdateAsync(KoganOrder record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderRepository.UpdateAsync(record);
    }

    /// <summary>
    /// Deletes an order record and its lines
    /// </summary>
    public virtual async Task DeleteAsync(KoganOrder record)
    {
        await _itemRepository.DeleteAsync(item => item.KoganOrderId == record.Id);
        await _orderRepository.DeleteAsync(record);
    }

    /// <summary>
    /// Gets the order records by identifiers
    /// </summary>
    public virtual async Task<IList<KoganOrder>> GetByIdsAsync(IList<int> recordIds)
    {
        return await _orderRepository.GetByIdsAsync(recordIds);
    }

    /// <summary>
    /// Gets the order record of a Kogan order
    /// </summary>
    public virtual async Task<KoganOrder> GetByKoganOrderIdAsync(string koganOrderId)
    {
        var id = koganOrderId?.Trim();
        return string.IsNullOrEmpty(id) ? null : await _orderRepository.Table.FirstOrDefaultAsync(record => record.KoganOrderId == id);
    }

    /// <summary>
    /// Gets the order records of the Kogan orders, by Kogan order ID
    /// </summary>
    public virtual async Task<IDictionary<string, KoganOrder>> GetByKoganOrderIdsAsync(IList<string> koganOrderIds)
    {
        var ids = koganOrderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).ToList();
        return (await _orderRepository.Table.Where(record => ids.Contains(record.KoganOrderId)).ToListAsync())
            .ToDictionary(record => record.KoganOrderId, StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets the order record of a shop order
    /// </summary>
    public virtual async Task<KoganOrder> GetByOrderIdAsync(int orderId)
    {
        return orderId > 0 ? await _orderRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId) : null;
    }

    /// <summary>
    /// Gets the lines of an order record
    /// </summary>
    public virtual async Task<IList<KoganOrderItem>> GetItemsAsync(int recordId)
    {
        return await _itemRepository.Table.Where(item => item.KoganOrderId == recordId).OrderBy(item => item.Id).ToListAsync();
    }

    /// <summary>
    /// Inserts an order line
    /// </summary>
    public virtual async Task InsertItemAsync(KoganOrderItem item)
    {
        await _itemRepository.InsertAsync(item);
    }

    /// <summary>
    /// Updates an order line
    /// </summary>
    public virtual async Task UpdateItemAsync(KoganOrderItem item)
    {
        await _itemRepository.UpdateAsync(item);
    }

    /// <summary>
    /// Gets the imported orders still waiting for shipment that have not been seen in the open orders feed since the date
    /// </summary>
    public virtual async Task<IList<KoganOrder>> GetMissingOpenOrdersAsync(int accountId, DateTime notSeenSinceUtc)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 && record.ImportStatusId == (int)KoganOrderImportStatus.Imported &&
                (record.KoganOrderShipmentStatusId == (int)KoganShipmentStatus.WaitingForShipment || record.KoganOrderShipmentStatusId == (int)KoganShipmentStatus.Pending ||
                    record.KoganOrderShipmentStatusId == (int)KoganShipmentStatus.Failed) &&
                (record.LastSeenOnUtc ?? record.OrderPlacedUtc ?? record.CreatedOnUtc) < notSeenSinceUtc)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the imported orders whose personal data is due to be removed
    /// </summary>
    public virtual async Task<IList<KoganOrder>> GetOrdersForPiiCleanupAsync(DateTime placedBeforeUtc, int maxCount)
    {
        return await _orderRepository.Table
            .Where(record => record.OrderId > 0 && record.PiiDeletedOnUtc == null && (record.OrderPlacedUtc ?? record.CreatedOnUtc) < placedBeforeUtc)
            .OrderBy(record => record.Id).Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders of the account whose shipments are due to be sent
    /// </summary>
    public virtual async Task<IList<KoganOrder>> GetOrdersForShipmentAsync(int accountId, DateTime utcNow, int maxCount)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.OrderId > 0 &&
                (record.KoganOrderShipmentStatusId == (int)KoganShipmentStatus.Pending ||
                    (record.KoganOrderShipmentStatusId == (int)KoganShipmentStatus.Failed && record.NextShipmentAttemptOnUtc != null && record.NextShipmentAttemptOnUtc <= utcNow)))
            .OrderBy(record => record.Id).Take(maxCount)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the orders of the account whose cancellation is waiting to be sent
    /// </summary>
    public virtual async Task<IList<KoganOrder>> GetOrdersToCancelAsync(int accountId)
    {
        return await _orderRepository.Table
            .Where(record => record.AccountId == accountId && record.CancelStatusId == (int)KoganCancelStatus.Pending)
            .OrderBy(record => record.Id)
            .ToListAsync();
    }

    #endregion
}
