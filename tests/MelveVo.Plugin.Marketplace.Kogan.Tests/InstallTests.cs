/*
 * Exercises install in two ways. The first is a migration round trip on a throwaway SQLite file:
 * the schema is read from sqlite_master after the up run and again after the down run. The second
 * is an install and uninstall cycle through the test host, which inspects settings, scheduled
 * tasks and locale resources. The migration test takes its expected table and index names from the
 * constant fields of SchemaMigration, so each constant added there is checked as well.
 */
using System.Reflection;
using MelveVo.Plugin.Marketplace.Kogan.Data;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Services;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Kogan.Tests;

public class InstallTests
{
    /// <summary>
    /// Maps the name of each sqlite_master entry to its type, owning table and creating SQL. A
    /// later row with the same name would overwrite an earlier one. The sql column is null for
    /// entries SQLite creates itself, such as automatic indexes, hence the IsDBNull check.
    /// </summary>
    private static Dictionary<string, (string Type, string Table, string Sql)> ReadSchema(string connectionString)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name, type, tbl_name, sql FROM sqlite_master";
        using var reader = command.ExecuteReader();
        var schema = new Dictionary<string, (string, string, string)>();
        while (reader.Read())
            schema[reader.GetString(0)] = (reader.GetString(1), reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3));
        return schema;
    }

    [Fact]
    public void SchemaMigration_UpCreatesTablesAndIndexesDownDropsThem()
    {
        // Reads the string value of every literal field of SchemaMigration, public or private.
        // Names starting with IX_ count as indexes and the rest as tables.
        var constants = typeof(SchemaMigration).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(field => field.IsLiteral).Select(field => (string)field.GetRawConstantValue()).ToList();
        var tables = constants.Where(name => !name.StartsWith("IX_")).ToList();
        var indexes = constants.Except(tables).ToList();
        // A new GUID-named file per run means no run reuses a database left by another.
        var file = Path.Combine(Path.GetTempPath(), $"kogan-{Guid.NewGuid():N}.db");
        var connectionString = $"Data Source={file}";
        try
        {
            MigrationRunner.Run(connectionString, typeof(SchemaMigration).Assembly);
            var schema = ReadSchema(connectionString);

            Assert.All(tables, table => Assert.Equal("table", schema[table].Type));
            // Each index name must start with IX_ and the name of the table it belongs to. For
            // example, an index on FNS_KoganMarketplace_Order must begin
            // IX_FNS_KoganMarketplace_Order_.
            Assert.All(indexes, index => Assert.StartsWith($"IX_{schema[index].Table}_", index));
            // Exactly these three indexes must be unique. Order() sorts the unique ones so the
            // comparison does not depend on the order of sqlite_master.
            Assert.Equal(["IX_FNS_KoganMarketplace_CategoryMap_AccountId_CategoryId", "IX_FNS_KoganMarketplace_Listing_AccountId_Sku",
                "IX_FNS_KoganMarketplace_Order_KoganOrderId"], indexes.Where(index => schema[index].Sql.StartsWith("CREATE UNIQUE")).Order());
            Assert.Contains("\"Sku\"", schema[SchemaMigration.ListingTableName].Sql);

            MigrationRunner.Run(connectionString, typeof(SchemaMigration).Assembly, down: true);

            // After the down run, no constant name may remain among the schema entries.
            Assert.Empty(ReadSchema(connectionString).Keys.Intersect(constants));
        }
        finally
        {
            // Pooled connections can keep the file open, so the pools are cleared before the file
            // is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }

    [Fact]
    public async Task Install_AddsSettingsTasksAndResourcesOnceAndUninstallRemovesThem()
    {
        await using var host = await TestHost.StartAsync();
        var plugin = host.Get<KoganPlugin>();
        await plugin.InstallAsync();

        // Install stores ListingsPerRun as 500. After uninstall it loads as 0, the int default
        // when nothing is stored.
        Assert.Equal(500, (await host.Get<ISettingService>().LoadSettingAsync<KoganMarketplaceSettings>()).ListingsPerRun);
        // Type.GetType with throwOnError true fails the test if a stored task type name no longer
        // resolves. Sorting by name fixes the order for the comparison below.
        var taskTypes = host.Repo<ScheduleTask>().Table.Select(task => Type.GetType(task.Type, true)).OrderBy(type => type.Name).ToList();
        Assert.Equal([typeof(ImportOrdersTask), typeof(SendShipmentsTask), typeof(SyncPriceStockTask), typeof(UploadListingsTask)], taskTypes);
        Assert.All(taskTypes, type => Assert.True(typeof(IScheduleTask).IsAssignableFrom(type)));
        Assert.Equal("The Kogan account has been added.", await host.Get<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Kogan.Accounts.Added"));

        await plugin.UninstallAsync();

        Assert.Equal(0, (await host.Get<ISettingService>().LoadSettingAsync<KoganMarketplaceSettings>()).ListingsPerRun);
        // Uninstall must leave no scheduled task and no locale string resource at all in the test
        // database.
        Assert.Empty(host.Repo<ScheduleTask>().Table);
        Assert.Empty(host.Repo<LocaleStringResource>().Table);
    }
}
