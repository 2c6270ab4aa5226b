/*
 * Holds one listing row for the admin pages: the account and product it belongs to, its SKU and
 * category, a status, and the latest price, stock, error and timing values recorded for it.
 * Properties with a NopResourceDisplayName attribute take their label from that localized resource
 * key.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    public record ListingModel : BaseNopEntityModel
    {
        #region Properties

        public int AccountId { get; set; }

        public int ProductId { get; set; }

        /// <summary>
        /// ProductName and Sku start as null! only to satisfy nullable checks, so whoever builds
        /// the model must set them or they stay null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Product")]
        public string ProductName { get; set; } = null!;

        public int CombinationId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Sku")]
        public string Sku { get; set; } = null!;

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Category")]
        public string? Category { get; set; }
        public bool CategoryOverride { get; set; }

        public bool Exists { get; set; }

        /// <summary>
        /// StatusId is the numeric form and Status the display text; nothing here keeps the two in
        /// step.
        /// </summary>
        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Status")]
        public string Status { get; set; } = null!;

        /// <summary>
        /// Nullable, so besides true and false it has a third, unset state.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Enabled")]
        public bool? Enabled { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.ProductUrl")]
        public string? ProductUrl { get; set; }

        /// <summary>
        /// Held as text rather than a number, so any formatting happens before the value is set.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastPrice")]
        public string? LastPrice { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastStock")]
        public int? LastStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.LastError")]
        public string? LastError { get; set; }
        /// <summary>
        /// LastIssues and the fields below without an attribute have no localized label.
        /// </summary>
        public string? LastIssues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.TaskId")]
        public string? TaskId { get; set; }
        public int Attempts { get; set; }
        /// <summary>
        /// These dates are nullable, so each can stay unset.
        /// </summary>
        public DateTime? NextAttemptOn { get; set; }
        public DateTime? SubmittedOn { get; set; }
        public DateTime? LastStatusCheck { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }

        #endregion
    }
}
