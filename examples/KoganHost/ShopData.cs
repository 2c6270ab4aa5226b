// Example host (plays nopCommerce's part, see Program.cs): ShopData.
using System.Text.Json;
using Nop.Core;
using Nop.Data;

namespace KoganHost;

/// <summary>
/// Loads the shop's data: a JSON object whose property names are entity type names (Store, Currency, Product, Setting, ...),
/// each an array of that entity, inserted as given (ids included, so the rows can refer to each other)
/// </summary>
public static class ShopData
{
    public static async Task LoadAsync(IServiceProvider services, string path)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var entityTypes = typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseEntity))).ToDictionary(type => type.Name);
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!entityTypes.TryGetValue(property.Name, out var type))
                throw new InvalidOperationException($"{path}: '{property.Name}' is not an entity type.");

            var entities = property.Value.Deserialize(typeof(List<>).MakeGenericType(type), options);
            var repository = services.GetRequiredService(typeof(IRepository<>).MakeGenericType(type));
            var insert = repository.GetType().GetMethod(nameof(IRepository<BaseEntity>.InsertAsync), [typeof(IList<>).MakeGenericType(type)]);
            await (Task)insert!.Invoke(repository, [entities])!;
        }
    }
}
