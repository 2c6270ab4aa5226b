/*
 * Holds the admin filter for searching log entries: a creation date range, account, log type, log
 * level, order id, product id and free text, plus the paging fields from BaseSearchModel.
 * AccountId, LogTypeId and LogLevelId are plain ints, so an unselected value binds as 0. OrderId
 * and ProductId are nullable, so an empty box binds as null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    public record LogSearchModel : BaseSearchModel
    {
        #region Properties

        /// <summary>
        /// The DateNullable hint picks the nullable date editor template, so the field may be left
        /// blank and bind to null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.Account")]
        public int AccountId { get; set; }        
        /// <summary>
        /// Options for the AccountId dropdown; the constructor creates the list empty, and it must
        /// be filled before the view renders.
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.LogType")]
        public int LogTypeId { get; set; }
        public IList<SelectListItem> AvailableLogTypes { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }
        public IList<SelectListItem> AvailableLogLevels { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.OrderId")]
        [UIHint("Int32Nullable")]
        public int? OrderId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.ProductId")]
        [UIHint("Int32Nullable")]
        public int? ProductId { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Log.Search.SearchText")]
        public string? SearchText { get; set; }

        #endregion

        #region Ctor

        /// <summary>
        /// Creates all three option lists up front, so a view can enumerate them and a caller can
        /// add items without checking for null.
        /// </summary>
        public LogSearchModel()
        {
            AvailableAccounts = new List<SelectListItem>();
            AvailableLogTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
        }

        #endregion
    }
}
