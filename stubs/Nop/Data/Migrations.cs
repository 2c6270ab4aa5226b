// Stand-in for part of nopCommerce (the host): migration attributes, table names and a runner over FluentMigrator, written from the plug-in's calls.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

public enum MigrationProcessType { NoMatter, Installation, Update }

/// <summary>A migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff") in ticks</summary>
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    public MigrationProcessType TargetMigrationProcess { get; }
}

/// <summary>Runs the migrations of an assembly on a SQLite database with FluentMigrator's runner</summary>
public static class MigrationRunner
{
    /// <summary>Applies the assembly's migrations not applied yet, or (down) rolls back all of them</summary>
    public static void Run(string sqliteConnectionString, Assembly assembly, bool down = false)
    {
        using var provider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(sqliteConnectionString).ScanIn(assembly).For.Migrations())
            .BuildServiceProvider(false);
        using var scope = provider.CreateScope();
        var migrationRunner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();

        if (down)
            migrationRunner.MigrateDown(0);
        else
            migrationRunner.MigrateUp();
    }
}
