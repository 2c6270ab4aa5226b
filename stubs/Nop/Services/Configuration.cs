// Stand-in for part of nopCommerce (the host): settings classes stored as Setting rows ("typename.property" → text), written from the plug-in's calls.
using System.ComponentModel;
using System.Reflection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services
{
    /// <summary>Converts stored values to and from invariant text with the type's TypeDescriptor converter</summary>
    internal static class SettingValue
    {
        public static bool CanConvert(Type type)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string));
        }

        public static string ToText(object value) => value == null ? null : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);

        public static object FromText(string text, Type type) => TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>() where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
    }

    /// <summary>Each writable property whose type converts to and from text is one row; a property without a row keeps its default</summary>
    public class SettingService(IRepository<Setting> settings) : ISettingService
    {
        protected static IEnumerable<PropertyInfo> GetProperties(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && SettingValue.CanConvert(property.PropertyType));

        protected static string GetKey(Type type, PropertyInfo property) => $"{type.Name}.{property.Name}".ToLowerInvariant();

        /// <summary>Builds the settings class of the given type from the stored rows (hosts register settings classes with it)</summary>
        public object LoadSetting(Type type)
        {
            var rows = settings.Table.Where(setting => setting.StoreId == 0).GroupBy(setting => setting.Name.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => group.First().Value);
            var instance = Activator.CreateInstance(type);

            foreach (var property in GetProperties(type))
            {
                if (rows.TryGetValue(GetKey(type, property), out var text) && text != null)
                    property.SetValue(instance, SettingValue.FromText(text, property.PropertyType));
            }

            return instance;
        }

        public Task<T> LoadSettingAsync<T>() where T : ISettings, new() => Task.FromResult((T)LoadSetting(typeof(T)));

        public async Task SaveSettingAsync<T>(T settingsObject) where T : ISettings, new()
        {
            foreach (var property in GetProperties(typeof(T)))
            {
                var key = GetKey(typeof(T), property);
                var text = SettingValue.ToText(property.GetValue(settingsObject)) ?? string.Empty;
                var row = settings.Table.FirstOrDefault(setting => setting.StoreId == 0 && setting.Name.ToLower() == key);

                if (row == null)
                    await settings.InsertAsync(new Setting { Name = key, Value = text, StoreId = 0 });
                else
                {
                    row.Value = text;
                    await settings.UpdateAsync(row);
                }
            }
        }

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = typeof(T).Name.ToLowerInvariant() + ".";
            await settings.DeleteAsync(setting => setting.Name.ToLower().StartsWith(prefix));
        }
    }
}
