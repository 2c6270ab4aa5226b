/*
 * Links a Kogan order to the shop order imported from it. It keeps the Kogan id, label, status,
 * currency and dates. It also keeps the plug-in's progress: the import outcome, shipment sending
 * with attempt count and next try, the cancellation, the last error and when personal data was
 * deleted. ImportStatus, ShipmentStatus and CancelStatus cast to and from their integer columns;
 * ShipmentStatus uses KoganOrderShipmentStatusId. A new row whose columns are 0 reads as Imported,
 * None and None.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents a Kogan order and the shop order it was imported as
/// </summary>
public class KoganOrder : BaseEntity
{
    public int AccountId { get; set; }
    public int StoreId { get; set; }
    public string KoganOrderId { get; set; }
    public string OrderLabel { get; set; }
    public int OrderId { get; set; }
    public string CurrencyCode { get; set; }
    public string KoganStatus { get; set; }
    public DateTime? OrderPlacedUtc { get; set; }
    public DateTime? DeliverByUtc { get; set; }
    public int ImportStatusId { get; set; }
    public int KoganOrderShipmentStatusId { get; set; }
    public int ShipmentAttempts { get; set; }
    public DateTime? NextShipmentAttemptOnUtc { get; set; }
    public int CancelStatusId { get; set; }
    public string LastError { get; set; }
    public DateTime? LastSeenOnUtc { get; set; }
    public DateTime? PiiDeletedOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public KoganOrderImportStatus ImportStatus
    {
        get => (KoganOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    public KoganShipmentStatus ShipmentStatus
    {
        get => (KoganShipmentStatus)KoganOrderShipmentStatusId;
        set => KoganOrderShipmentStatusId = (int)value;
    }

    public KoganCancelStatus CancelStatus
    {
        get => (KoganCancelStatus)CancelStatusId;
        set => CancelStatusId = (int)value;
    }
}
