// Stand-in for part of nopCommerce (the host): creating an entity's table in a migration, written from the plug-in's calls.
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data.Extensions;

public static class FluentMigratorExtensions
{
    private static readonly Type[] StoredTypes =
        [typeof(string), typeof(int), typeof(long), typeof(bool), typeof(decimal), typeof(double), typeof(DateTime), typeof(Guid)];

    /// <summary>
    /// Creates the entity's table: an identity primary key Id, then one column per public writable property of a
    /// simple type (strings and nullables may be null); enum-typed and other properties are not stored
    /// </summary>
    public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot create) where TEntity : BaseEntity
    {
        var table = create.Table(GetTableName(typeof(TEntity)));
        table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

        foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(property => property.CanWrite && property.Name != nameof(BaseEntity.Id)))
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (!StoredTypes.Contains(type))
                continue;

            var column = table.WithColumn(property.Name);
            ICreateTableColumnOptionOrWithColumnSyntax typed;
            if (type == typeof(string)) typed = column.AsString(int.MaxValue);
            else if (type == typeof(int)) typed = column.AsInt32();
            else if (type == typeof(long)) typed = column.AsInt64();
            else if (type == typeof(bool)) typed = column.AsBoolean();
            else if (type == typeof(decimal)) typed = column.AsDecimal(18, 4);
            else if (type == typeof(double)) typed = column.AsDouble();
            else if (type == typeof(DateTime)) typed = column.AsDateTime();
            else typed = column.AsGuid();

            if (type == typeof(string) || type != property.PropertyType)
                typed.Nullable();
            else
                typed.NotNullable();
        }

        return table;
    }

    /// <summary>The table name an INameCompatibility of the loaded assemblies gives the type, else the type name</summary>
    private static string GetTableName(Type entityType)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic))
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).ToArray(); }

            foreach (var type in types.Where(type => typeof(INameCompatibility).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract
                                                     && type.GetConstructor(Type.EmptyTypes) != null))
            {
                if (((INameCompatibility)Activator.CreateInstance(type)).TableNames.TryGetValue(entityType, out var name))
                    return name;
            }
        }

        return entityType.Name;
    }
}
