// Stand-in for part of nopCommerce (the host): addresses and generic attributes (key/value pairs per entity), written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
}

public class AddressService(IRepository<Address> addresses) : IAddressService
{
    public Task<Address> GetAddressByIdAsync(int addressId) => addresses.GetByIdAsync(addressId);

    public Task InsertAddressAsync(Address address) => addresses.InsertAsync(address);

    public Task UpdateAddressAsync(Address address) => addresses.UpdateAsync(address);
}

public interface IGenericAttributeService
{
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

/// <summary>Values are kept as invariant text under the entity's type name, id, key and store</summary>
public class GenericAttributeService(IRepository<GenericAttribute> attributes) : IGenericAttributeService
{
    protected GenericAttribute Find(BaseEntity entity, string key, int storeId) => attributes.Table.FirstOrDefault(item =>
        item.EntityId == entity.Id && item.KeyGroup == entity.GetType().Name && item.StoreId == storeId &&
        string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase));

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        // A null entity gives defaultValue in this stub, unlike nopCommerce, which throws
        // ArgumentNullException.
        var attribute = entity == null ? null : Find(entity, key, storeId);
        return Task.FromResult(attribute == null || string.IsNullOrEmpty(attribute.Value)
            ? defaultValue
            : (TPropType)SettingValue.FromText(attribute.Value, typeof(TPropType)));
    }

    /// <summary>Stores the value; an empty or default value removes the attribute</summary>
    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // A default value such as 0 or false removes the attribute in this stub, unlike
        // nopCommerce, which stores it as text and removes the attribute only when that text is
        // empty or whitespace.
        var text = value == null || Equals(value, default(TPropType)) ? null : SettingValue.ToText(value);
        var attribute = Find(entity, key, storeId);

        if (string.IsNullOrEmpty(text))
        {
            if (attribute != null)
                await attributes.DeleteAsync(attribute);
        }
        else if (attribute != null)
        {
            attribute.Value = text;
            await attributes.UpdateAsync(attribute);
        }
        else
        {
            await attributes.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId
            });
        }
    }
}
