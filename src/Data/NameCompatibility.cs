/*
 * Tells the data layer which table each of the plug-in's six entity types uses, taking every name
 * from SchemaMigration. TableNames builds a new dictionary on each read, so changes made to a
 * returned dictionary are not kept.
 */
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.Kogan.Data;

/// <summary>
/// Maps the plug-in's entities to the table names of its schema
/// </summary>
public class NameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(KoganAccount), SchemaMigration.AccountTableName },
        { typeof(KoganCategoryMap), SchemaMigration.CategoryMapTableName },
        { typeof(KoganListing), SchemaMigration.ListingTableName },
        { typeof(KoganOrder), SchemaMigration.OrderTableName },
        { typeof(KoganOrderItem), SchemaMigration.OrderItemTableName },
        { typeof(KoganLog), SchemaMigration.LogTableName }
    };
}
