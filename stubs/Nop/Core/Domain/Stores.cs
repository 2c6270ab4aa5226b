// Stand-in for part of nopCommerce (the host): stores and store mapping, written from the plug-in's calls.
namespace Nop.Core.Domain.Stores;

public class Store : BaseEntity
{
    public string Name { get; set; }
    public string Url { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>An entity that can be limited to some stores through StoreMapping rows</summary>
public interface IStoreMappingSupported
{
    bool LimitedToStores { get; set; }
}

/// <summary>Makes the entity (EntityName is its type name) available in one store</summary>
public class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public int StoreId { get; set; }
}
