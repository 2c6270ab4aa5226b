/*
 * Carries the values of the plugin's admin settings page: licence details, debug and log options,
 * retention days, retry and per-run batch limits, account counts and one row per scheduled task.
 * The constructor fills both list properties with empty lists, so the rest of the code can add
 * items to them without creating them first.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models
{
    /// <summary>
    /// As a record it compares by value, but the list properties compare by reference, so two
    /// models whose lists were built separately are never equal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Empty lists let views loop over the options and task rows without null checks; code that
        /// sets these properties later can still replace them.
        /// </summary>
        public ConfigurationModel()
        {
            AvailableLogModes = new List<SelectListItem>();
            ScheduleTasks = new List<ScheduleTaskInfoModel>();
        }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.showDebugInfo")]
        public bool showDebugInfo { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.SerialNumber")]
        public string SerialNumber { get; set; } 
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Settings.StoreUrl")]
        public string StoreUrl { get; set; } 
        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Held as text, so any date formatting is done before the value is assigned.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        // --- Logging ---
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.LogMode")]
        public int LogModeId { get; set; }
        /// <summary>
        /// Options for the log mode dropdown; the string value of the chosen item binds back into
        /// LogModeId as an int.
        /// </summary>
        public IList<SelectListItem> AvailableLogModes { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.PiiRetentionDays")]
        public int PiiRetentionDays { get; set; }

        // --- Stateful resilience ---
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.MaxAttempts")]
        public int MaxAttempts { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.ListingsPerRun")]
        public int ListingsPerRun { get; set; }
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Fields.PriceStockPerRun")]
        public int PriceStockPerRun { get; set; }

        // --- Multi-account summary ---
        public int AccountCount { get; set; }
        public int ActiveAccountCount { get; set; }

        // --- Scheduled tasks ---
        public IList<ScheduleTaskInfoModel> ScheduleTasks { get; set; }

        public bool HideGeneralBlock { get; set; }
        public bool HideTasksBlock { get; set; }
        public bool HideLicenseBlock { get; set; }
    }
    /// <summary>
    /// Exists and Enabled are separate flags, so a row can show a missing task as well as one that
    /// is present but switched off. LastStart and LastSuccess are nullable, which allows a row with
    /// no recorded run.
    /// </summary>
    public record ScheduleTaskInfoModel : BaseNopModel
    {
        public string Name { get; set; }
        public bool Exists { get; set; }
        public bool Enabled { get; set; }
        public int IntervalMinutes { get; set; }
        public DateTime? LastStart { get; set; }
        public DateTime? LastSuccess { get; set; }
        public string RunButtonName { get; set; }
    }
}
