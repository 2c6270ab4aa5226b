// Stand-in for part of nopCommerce (the host): the entity-to-table name map a plug-in supplies, written from the plug-in's calls.
namespace Nop.Data.Mapping;

/// <summary>Table names of entities that are not stored under their type name (found by FluentMigratorExtensions.TableFor)</summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }
}
