// Stand-in for part of nopCommerce (the host): stores and store mapping, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService(IRepository<Store> stores) : IStoreService
{
    public Task<IList<Store>> GetAllStoresAsync() => stores.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));

    public Task<Store> GetStoreByIdAsync(int storeId) => stores.GetByIdAsync(storeId);
}

public interface IStoreMappingService
{
    Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
}

public class StoreMappingService(IRepository<StoreMapping> storeMappings) : IStoreMappingService
{
    /// <summary>True for any store (0) or an entity not limited to stores; else the entity must be mapped to the store</summary>
    public Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported =>
        Task.FromResult(entity != null && (storeId == 0 || !entity.LimitedToStores || storeMappings.Table.Any(mapping =>
            mapping.EntityId == entity.Id && mapping.EntityName == typeof(TEntity).Name && mapping.StoreId == storeId)));
}
