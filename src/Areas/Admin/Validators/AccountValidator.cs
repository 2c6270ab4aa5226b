/*
 * Checks the Kogan account settings form by registering FluentValidation rules in the constructor,
 * with each error message taken from a localization resource. Many rules run only when a related
 * flag is set or the field is non-blank, so those optional fields pass when left empty. Currency
 * and category checks hand the value to KoganDefaults.GetStore and
 * KoganListingService.NormalizeCategory and accept it only when they return non-null.
 */
using System;
using System.Linq;
using FluentValidation;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Validators;

/// <summary>
/// Validator de formulario de cuenta Kogan.
/// </summary>
public class AccountValidator : BaseNopValidator<AccountModel>
{
    /// <summary>
    /// Crea el validador con reglas condicionales y campos obligatorios.
    /// </summary>
    /// <param name="localizationService">Servicio localizacion</param>
    public AccountValidator(ILocalizationService localizationService)
    {
        // NotEmpty rejects null, empty and whitespace-only strings, so a name of only spaces
        // fails.
        RuleFor(x => x.Name)
            .NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.Name.Required"));

        // A default StoreId of 0 fails because the bound is strict.
        RuleFor(x => x.StoreId)
            .GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.Store.Required"));

        // There is no When here, so a null or blank currency code is still passed to GetStore and
        // fails if that returns null.
        RuleFor(x => x.CurrencyCode)
            .Must(currencyCode => KoganDefaults.GetStore(currencyCode) is not null)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.Currency.Invalid"));

        RuleFor(x => x.SellerId)
            .NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.SellerId.Required"));

        // A blank token passes whenever HasSellerToken is true and fails only when it is false.
        RuleFor(x => x.SellerToken)
            .NotEmpty().When(model => !model.HasSellerToken)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.SellerToken.Required"));

        // MaximumLength lets null through; a 21-character prefix fails and 20 passes.
        RuleFor(x => x.SkuPrefix)
            .MaximumLength(20)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.SkuPrefix.MaxLength"));

        // A blank or whitespace category skips the check; any other value must yield a non-null
        // normalized category.
        RuleFor(x => x.DefaultCategory)
            .Must(category => KoganListingService.NormalizeCategory(category) is not null).When(model => !string.IsNullOrWhiteSpace(model.DefaultCategory))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.DefaultCategory.Invalid"));

        // Both length bounds are inclusive, and a whitespace-only brand is not checked at all.
        RuleFor(x => x.DefaultBrand)
            .Length(KoganDefaults.MinBrandLength, KoganDefaults.MaxBrandLength).When(model => !string.IsNullOrWhiteSpace(model.DefaultBrand))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.DefaultBrand.Invalid"));

        RuleFor(x => x.ProductLocation)
            .Matches(KoganDefaults.ProductLocationRegex).When(model => !string.IsNullOrWhiteSpace(model.ProductLocation))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.ProductLocation.Format"));

        RuleFor(x => x.HandlingDays)
            .InclusiveBetween(0, KoganDefaults.MaxHandlingDays)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.HandlingDays.Range"));

        // A null price skips the rule; 0 passes and -0.01 fails.
        RuleFor(x => x.ShippingPrice)
            .GreaterThanOrEqualTo(decimal.Zero).When(model => model.ShippingPrice.HasValue)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.ShippingPrice.Range"));

        // Both bounds are inclusive: -90 and 1000 pass, while -90.01 and 1000.01 fail.
        RuleFor(x => x.PriceMarkupPercent)
            .InclusiveBetween(-90m, 1000m)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.PriceMarkupPercent.Range"));

        RuleFor(x => x.StockReserve)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.StockReserve.Min"));

        RuleFor(x => x.MaxStock)
            .InclusiveBetween(0, KoganDefaults.MaxStock)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.MaxStock.Range"));

        RuleFor(x => x.DefaultStock)
            .InclusiveBetween(0, KoganDefaults.MaxStock)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.DefaultStock.Range"));

        // The trailing When covers both NotEmpty and IsEmailAddress. With ImportOrders off and a
        // blank email, nothing is checked. With ImportOrders on, a blank email fails NotEmpty.
        // Both failures show the same message.
        RuleFor(x => x.VirtualCustomerEmail)
            .NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.VirtualCustomerEmail.Required"))
            .IsEmailAddress().WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.VirtualCustomerEmail.Required"))
            .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail));

        // The reason must match an entry in CancellationReasons, but only when CancelOnKogan is
        // set.
        RuleFor(x => x.CancellationReason)
            .Must(reason => KoganDefaults.CancellationReasons.Contains(reason)).When(model => model.CancelOnKogan)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.CancellationReason.Invalid"));

        // A carrier code is required only when UploadShipments is set.
        RuleFor(x => x.DefaultCarrierCode)
            .NotEmpty().When(model => model.UploadShipments)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Configuration.Kogan.Fields.DefaultCarrier.Required"));
    }
}
