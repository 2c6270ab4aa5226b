/*
 * Holds one marketplace seller account's settings as an admin form model. The base entity model
 * supplies the record's id. Each selectable setting is stored as a scalar property holding the
 * chosen value, with a matching `SelectListItem` list that supplies the dropdown's options. The
 * constructor makes every option list empty, so they need to be filled before the form renders any
 * choices. The trailing plain strings carry text for display and have no display-name key.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;

/// <summary>
/// As a record, instances compare by member values, but the `IList` members compare by reference,
/// so two models with equal-looking option lists differ unless they share the same list instances.
/// </summary>
public record AccountModel : BaseNopEntityModel
{
    /// <summary>
    /// Starting each list empty rather than null lets a view enumerate it even when nothing has
    /// been added; an empty list renders a dropdown with no options.
    /// </summary>
    public AccountModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableKoganStores = new List<SelectListItem>();
        AvailableListingModes = new List<SelectListItem>();
        AvailableProductKeys = new List<SelectListItem>();
        AvailableUnknownProductBehaviours = new List<SelectListItem>();
        AvailableCancellationReasons = new List<SelectListItem>();
    }

    /// <summary>
    /// The attribute's key is looked up in the localization resources to get the field label.
    /// `default!` only silences the nullable warning, so `Name` is still null at runtime until
    /// something assigns it.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.Name")]
    public string Name { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.Active")]
    public bool Active { get; set; }

    /// <summary>
    /// `StoreId` is the bound selected value; the posted form sets it from whichever
    /// `AvailableStores` item's `Value` was chosen, parsed to an int.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.StoreId")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SellerId")]
    public string SellerId { get; set; } = default!;

    /// <summary>
    /// `NoTrim` keeps leading and trailing spaces in the posted token, and `DataType.Password`
    /// makes the default editor render a masked password input.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SellerToken")]
    [NoTrim]
    [DataType(DataType.Password)]
    public string? SellerToken { get; set; }
    /// <summary>
    /// This flag has no display key and is set independently of `SellerToken`; nothing in this
    /// model keeps the two in step.
    /// </summary>
    public bool HasSellerToken { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UseTestEnvironment")]
    public bool UseTestEnvironment { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CurrencyCode")]
    public string CurrencyCode { get; set; } = default!;
    /// <summary>
    /// The option list follows `CurrencyCode`, and the selected item's `Value` string is what binds
    /// to it, with no int conversion.
    /// </summary>
    public IList<SelectListItem> AvailableKoganStores { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ConnectionInfo")]
    public string ConnectionInfo { get; set; } = default!;

    /// <summary>
    /// The chosen mode is carried as an int id, parsed from the selected `AvailableListingModes`
    /// item's `Value`; a non-numeric value fails model binding for this field.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ListingMode")]
    public int ListingModeId { get; set; }
    public IList<SelectListItem> AvailableListingModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ProductKey")]
    public int ProductKeyId { get; set; }
    public IList<SelectListItem> AvailableProductKeys { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.SkuPrefix")]
    public string SkuPrefix { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCategory")]
    public string DefaultCategory { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCategoryName")]
    public string DefaultCategoryName { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultBrand")]
    public string DefaultBrand { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ProductLocation")]
    public string ProductLocation { get; set; } = default!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.HandlingDays")]
    public int HandlingDays { get; set; }

    /// <summary>
    /// `UIHint` picks the editor template named `DecimalNullable`; an empty input binds as null
    /// rather than zero.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ShippingPrice")]
    [UIHint("DecimalNullable")]
    public decimal? ShippingPrice { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CanDisableProducts")]
    public bool CanDisableProducts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadPrices")]
    public bool UploadPrices { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.PriceMarkupPercent")]
    public decimal PriceMarkupPercent { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadStock")]
    public bool UploadStock { get; set; }

    /// <summary>
    /// The stock fields are plain ints, so each one binds to 0 when the form leaves it unset.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.StockReserve")]
    public int StockReserve { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.MaxStock")]
    public int MaxStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultStock")]
    public int DefaultStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }

    /// <summary>
    /// `DateTimeNullable` selects the matching editor template, and a blank input leaves the value
    /// null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.ImportOrdersFrom")]
    [UIHint("DateTimeNullable")]
    public DateTime? ImportOrdersFrom { get; set; }

    /// <summary>
    /// No `UIHint` is given here, so the default editor for a nullable `DateTime` is used if the
    /// form renders one.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.LastOrdersSync")]
    public DateTime? LastOrdersSync { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.VirtualCustomerEmail")]
    public string VirtualCustomerEmail { get; set; } = default!;

    /// <summary>
    /// This follows the same id-plus-options pattern as `ListingModeId`, with the int parsed from
    /// the chosen option's `Value`.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UnknownProductBehaviour")]
    public int UnknownProductBehaviourId { get; set; }
    public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CancelOnKogan")]
    public bool CancelOnKogan { get; set; }

    /// <summary>
    /// The reason is kept as the selected option's `Value` string, not as an id.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CancellationReason")]
    public string CancellationReason { get; set; } = default!;
    public IList<SelectListItem> AvailableCancellationReasons { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.UploadShipments")]
    public bool UploadShipments { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.DefaultCarrierCode")]
    public string DefaultCarrierCode { get; set; } = default!;

    /// <summary>
    /// This is one free-text string; this model does not parse or check its format.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Kogan.Account.Fields.CarrierMapping")]
    public string CarrierMapping { get; set; } = default!;

    /// <summary>
    /// These four strings have no display-name attribute, so they get no localized label from this
    /// model.
    /// </summary>
    public string StoreName { get; set; } = default!;
    public string KoganStoreName { get; set; } = default!;
    public string ListingMode { get; set; } = default!;
    public string ListingCounts { get; set; } = default!;
}
