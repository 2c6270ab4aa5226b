/*
 * Holds the filters for a listing search: an account, a status and a category, each chosen by id
 * from its own option list, plus free search text. Paging and sorting come from BaseSearchModel.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    public record ListingSearchModel : BaseSearchModel
    {
        #region Properties
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Account")]
        public int AccountId { get; set; }
        /// <summary>
        /// Option lists for the dropdowns; each pairs with the id property just above it.
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Status")]
        public int StatusId { get; set; }
        public IList<SelectListItem> AvailableStatuses { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.SearchText")]
        public string? SearchText { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Listing.Search.Category")]
        public int CategoryId { get; set; }
        public IList<SelectListItem> AvailableCategories { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Starts every option list empty so views can enumerate them before they are filled.
        /// </summary>
        public ListingSearchModel()
        {
            AvailableAccounts = [];
            AvailableStatuses = [];
            AvailableCategories = [];
        }

        #endregion
    }
}
