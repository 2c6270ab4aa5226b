/*
 * Carries one marketplace order to the admin views as a nopCommerce entity model, with the Id
 * inherited from BaseNopEntityModel. It links the external KoganOrderId to a local OrderId and
 * tracks import, shipment and cancellation state. Each of those three states is held twice, as a
 * numeric id and as display text, and nothing here derives one from the other, so whoever fills
 * the model must keep each pair consistent.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    public record KoganOrderModel : BaseNopEntityModel
    {
        public int AccountId { get; set; }
        /// <summary>
        /// The attribute takes the label from a locale resource key; properties without it, such as
        /// AccountId and OrderLabel, get no localized label.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.Account")]
        public string AccountName { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganOrderId")]
        public string KoganOrderId { get; set; }
        public string OrderLabel { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.OrderId")]
        public int OrderId { get; set; }
        public string CustomOrderNumber { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.Store")]
        public string StoreName { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CurrencyCode")]
        public string CurrencyCode { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.KoganStatus")]
        public string KoganStatus { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.OrderPlaced")]
        public DateTime? OrderPlaced { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.DeliverBy")]
        public DateTime? DeliverBy { get; set; }
        /// <summary>
        /// Raw id paired with ImportStatus below; the record does not keep the two in step.
        /// </summary>
        public int ImportStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ImportStatus")]
        public string ImportStatus { get; set; }
        public int ShipmentStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.ShipmentStatus")]
        public string ShipmentStatus { get; set; }
        /// <summary>
        /// Nullable like the other dates here; only UpdatedOn is always required to hold a value.
        /// </summary>
        public DateTime? NextShipmentAttemptOn { get; set; }
        public int CancelStatusId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.CancelStatus")]
        public string CancelStatus { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Order.LastError")]
        public string? LastError { get; set; }
        public DateTime UpdatedOn { get; set; }
    }
}
