// Stand-in for part of nopCommerce (the host): languages, locale resources and localized enums, written from the plug-in's calls.
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        /// <summary>
        /// When no resource is found, the value's name comes back as it is, whereas nopCommerce
        /// splits it into words, so PartiallyShipped gives "Partially Shipped".
        /// </summary>
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>Resources of the working language (language 0 when there is none), by name regardless of case</summary>
    public class LocalizationService(IRepository<LocaleStringResource> resources, IRepository<Language> languages, IWorkContext workContext)
        : ILocalizationService
    {
        protected async Task<string> FindResourceAsync(string resourceKey)
        {
            var languageId = (await workContext.GetWorkingLanguageAsync())?.Id ?? 0;
            var name = resourceKey?.Trim();
            return resources.Table.FirstOrDefault(resource => resource.LanguageId == languageId &&
                string.Equals(resource.ResourceName, name, StringComparison.OrdinalIgnoreCase))?.ResourceValue;
        }

        /// <summary>The resource's value, else the key itself</summary>
        public async Task<string> GetResourceAsync(string resourceKey) => await FindResourceAsync(resourceKey) ?? resourceKey;

        /// <summary>The resource "Enums.{enum type full name}.{value}", else the value's name</summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue) where TEnum : struct =>
            await FindResourceAsync($"Enums.{typeof(TEnum).FullName}.{enumValue}") ?? enumValue.ToString();

        /// <summary>Adds or updates the resources in the given language, else in every language (language 0 when there is none)</summary>
        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> newResources, int? languageId = null)
        {
            var languageIds = languageId.HasValue ? new List<int> { languageId.Value } : languages.Table.Select(language => language.Id).DefaultIfEmpty(0).ToList();
            foreach (var id in languageIds)
            {
                foreach (var (name, value) in newResources)
                {
                    var resource = resources.Table.FirstOrDefault(item => item.LanguageId == id &&
                        string.Equals(item.ResourceName, name, StringComparison.OrdinalIgnoreCase));
                    if (resource == null)
                        await resources.InsertAsync(new LocaleStringResource { LanguageId = id, ResourceName = name, ResourceValue = value });
                    else
                    {
                        resource.ResourceValue = value;
                        await resources.UpdateAsync(resource);
                    }
                }
            }
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix) =>
            resources.DeleteAsync(resource => resource.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase));
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }

    public class LanguageService(IRepository<Language> languages, IStoreMappingService storeMappingService) : ILanguageService
    {
        /// <summary>Published languages (all with showHidden) available in the store (any store for 0), by display order</summary>
        public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            var found = new List<Language>();
            foreach (var language in languages.Table.Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id))
            {
                if (await storeMappingService.AuthorizeAsync(language, storeId))
                    found.Add(language);
            }

            return found;
        }
    }
}

namespace Nop.Services
{
    public static class EnumExtensions
    {
        /// <summary>The enum's values (their int values as strings) with localized texts, the current one selected</summary>
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = useLocalization ? EngineContext.Current.Resolve<ILocalizationService>() : null;
            var items = new List<SelectListItem>();

            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(id) == true)
                    continue;

                // Without localization the value's raw name becomes the text, whereas nopCommerce
                // splits that name into words here as well.
                items.Add(new SelectListItem(localizationService == null ? value.ToString() : await localizationService.GetLocalizedEnumAsync(value),
                    id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }

            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        }
    }
}
