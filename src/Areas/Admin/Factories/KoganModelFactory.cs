/*
 * Builds the admin models for the plug-in's pages: the account picker and the rows of the listing
 * grid. The account service supplies the picker's accounts. The localization service turns a
 * listing's status into text. The date-time helper converts each stored UTC time to the user's
 * time through ToUserTimeAsync. A listing row takes its product and account from the caller, and
 * the account is read only when the listing has a last price.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Catalog;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Kogan.Areas.Admin.Factories;

/// <summary>
/// Represents the factory of the plug-in's admin models
/// </summary>
public class KoganModelFactory
{
    /// <summary>
    /// Helpers given by the constructor: the date-time helper converts times, the localization
    /// service gives status texts, and the account service lists the accounts.
    /// </summary>
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly KoganAccountService _accountService;

    public KoganModelFactory(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        KoganAccountService accountService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _accountService = accountService;
    }

    /// <summary>
    /// A null time stays null; any other value is converted as UTC, so a non-null input always
    /// gives a non-null result.
    /// </summary>
    protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc)
    {
        return utc.HasValue ? await _dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;
    }

    /// <summary>
    /// Fills the account picker and returns the selected account: the requested one, else the first
    /// </summary>
    public virtual async Task<int> PrepareAccountsAsync(IList<SelectListItem> items, int accountId)
    {
        var accounts = await _accountService.GetAllAccountsAsync();
        // The requested id is kept only if it names one of the accounts, else the first account's
        // id is used, else 0 when there are none. Example: with accounts 3 and 5, a request for 9
        // selects 3.
        var selectedId = accounts.Any(account => account.Id == accountId) ? accountId : accounts.FirstOrDefault()?.Id ?? 0;

        // Items are appended to the caller's list, which is not cleared first, and exactly one
        // item is marked selected unless there are no accounts.
        foreach (var account in accounts)
        {
            items.Add(new SelectListItem
            {
                Text = account.Name,
                Value = account.Id.ToString(CultureInfo.InvariantCulture),
                Selected = account.Id == selectedId
            });
        }

        return selectedId;
    }

    /// <summary>
    /// Prepares the model of a listing row
    /// </summary>
    public virtual async Task<ListingModel> PrepareListingModelAsync(KoganListing listing, Product product, KoganAccount account)
    {
        // ProductName is null when no product is given. LastPrice reads as amount then currency
        // code, such as the formatted price followed by the account's code. UpdatedOn can take
        // .Value because UpdatedOnUtc is never null.
        return new ListingModel
        {
            Id = listing.Id,
            AccountId = listing.AccountId,
            ProductId = listing.ProductId,
            ProductName = product?.Name,
            CombinationId = listing.CombinationId,
            Sku = listing.Sku,
            Category = listing.Category,
            CategoryOverride = listing.CategoryOverride,
            Exists = listing.Exists,
            StatusId = listing.KoganStatusId,
            Status = await _localizationService.GetLocalizedEnumAsync(listing.Status),
            Enabled = listing.Enabled,
            ProductUrl = listing.ProductUrl,
            LastPrice = listing.LastPrice.HasValue ? $"{KoganListingBuilder.FormatMoney(listing.LastPrice.Value)} {account.CurrencyCode}" : null,
            LastStock = listing.LastStock,
            LastError = listing.LastError,
            LastIssues = listing.LastIssues,
            TaskId = listing.TaskId,
            Attempts = listing.Attempts,
            NextAttemptOn = await ToUserTimeAsync(listing.NextAttemptOnUtc),
            SubmittedOn = await ToUserTimeAsync(listing.SubmittedOnUtc),
            LastStatusCheck = await ToUserTimeAsync(listing.LastStatusCheckUtc),
            UpdatedOn = (await ToUserTimeAsync(listing.UpdatedOnUtc)).Value
        };
    }
}
