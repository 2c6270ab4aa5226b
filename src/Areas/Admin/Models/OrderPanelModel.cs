/*
 * Two records carry display data for an admin panel about one marketplace order: one for the order
 * and one for each of its lines. They hold values only and have no logic. Each order holds its
 * lines in Items. Labelled properties take their captions from localized resource keys through
 * NopResourceDisplayName. Each status appears as a numeric id beside a text field.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;

public record OrderPanelModel : BaseNopEntityModel
{
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.Account")]
    public string? AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganStore")]
    public string? KoganStoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganOrderId")]
    public string? KoganOrderId { get; set; }

    public string? OrderLabel { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CurrencyCode")]
    public string? CurrencyCode { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganStatus")]
    public string? KoganStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.DeliverBy")]
    public DateTime? DeliverBy { get; set; }

    /// <summary>
    /// The id and the text beside it are set separately, and nothing here keeps them in step.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ImportStatus")]
    public string? ImportStatus { get; set; }

    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ShipmentStatus")]
    public string? ShipmentStatus { get; set; }

    public DateTime? NextShipmentAttemptOn { get; set; }

    public int CancelStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CancelStatus")]
    public string? CancelStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.LastError")]
    public string? LastError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Items starts as an empty list, so views can loop over it without a null check unless a
    /// caller sets it to null.
    /// </summary>
    public IList<OrderPanelItemModel> Items { get; set; } = new List<OrderPanelItemModel>();

    public bool CanSendShipments { get; set; }

    public int LogCount { get; set; }
}

/// <summary>
/// Has no entity id, unlike the order record, so lines are told apart only by KoganOrderItemId.
/// </summary>
public record OrderPanelItemModel : BaseNopModel
{
    public string? KoganOrderItemId { get; set; }
    public string? SellerSku { get; set; }
    /// <summary>
    /// These counts are plain ints with no checks, so nothing here stops dispatched, cancelled or
    /// sent from exceeding Quantity.
    /// </summary>
    public int Quantity { get; set; }
    public int QuantityDispatched { get; set; }
    public int QuantityCancelled { get; set; }
    public int QuantitySent { get; set; }
}
