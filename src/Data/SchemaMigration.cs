/*
 * Installs the marketplace schema as an installation-type migration. Up creates each of six tables
 * from its domain entity only when that table's Id column is missing, then adds indexes through a
 * helper that skips any index name already present, so running Up on a partly built database only
 * fills in what is absent. Down drops the tables in the reverse of the order Up creates them.
 */
using FluentMigrator;
using FluentMigrator.Builders.Create.Index;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.Kogan.Data;

/// <summary>
/// Creates the Kogan marketplace tables for a fresh nopCommerce database.
/// </summary>
[NopMigration("2026/10/12 20:00:00:0000000",
    "MelveVo.KoganMarketplace base schema",
    MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Constants

    /// <summary>
    /// Up tests whether a table exists against these names, so each must match the table its entity
    /// creates, or TableFor would run again for a table that is already there.
    /// </summary>
    public const string AccountTableName = "FNS_KoganMarketplace_Account";
    public const string CategoryMapTableName = "FNS_KoganMarketplace_CategoryMap";
    public const string ListingTableName = "FNS_KoganMarketplace_Listing";
    public const string OrderTableName = "FNS_KoganMarketplace_Order";
    public const string OrderItemTableName = "FNS_KoganMarketplace_OrderItem";
    public const string LogTableName = "FNS_KoganMarketplace_Log";

    /// <summary>
    /// Fixed index names let the existence checks in Up find an index again on a rerun.
    /// </summary>
    private const string CategoryMap_IxAccountCategory = "IX_FNS_KoganMarketplace_CategoryMap_AccountId_CategoryId";
    private const string Listing_IxAccountSku = "IX_FNS_KoganMarketplace_Listing_AccountId_Sku";
    private const string Listing_IxAccountStatus = "IX_FNS_KoganMarketplace_Listing_AccountId_StatusId";
    private const string Listing_IxProductId = "IX_FNS_KoganMarketplace_Listing_ProductId";
    private const string Order_IxKoganOrderId = "IX_FNS_KoganMarketplace_Order_KoganOrderId";
    private const string Order_IxOrderId = "IX_FNS_KoganMarketplace_Order_OrderId";
    private const string Order_IxAccountShipment = "IX_FNS_KoganMarketplace_Order_AccountId_ShipmentStatusId";
    private const string OrderItem_IxKoganOrderId = "IX_FNS_KoganMarketplace_OrderItem_KoganOrderId";
    private const string OrderItem_IxOrderItemId = "IX_FNS_KoganMarketplace_OrderItem_OrderItemId";
    private const string Log_IxCreatedOnUtc = "IX_FNS_KoganMarketplace_Log_CreatedOnUtc";
    private const string Log_IxOrderId = "IX_FNS_KoganMarketplace_Log_OrderId";
    private const string Log_IxProductId = "IX_FNS_KoganMarketplace_Log_ProductId";

    #endregion

    #region Methods

    /// <summary>
    /// Columns are added ascending in the order given, so the first column leads the key. Unique
    /// indexes get the unique flag, and both kinds are nonclustered. Every caller passes at least
    /// one column.
    /// </summary>
    private void CreateIndexIfNotExists(string tableName, string indexName, bool isUnique, params string[] columnNames)
    {
        // Returning early keeps Up repeatable when an index is already in place.
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;

        var indexCreateBuilder = Create.Index(indexName).OnTable(tableName);
        foreach (var columnName in columnNames)
            indexCreateBuilder.OnColumn(columnName).Ascending();

        if (isUnique)
            indexCreateBuilder.WithOptions().Unique().WithOptions().NonClustered();
        else
            indexCreateBuilder.WithOptions().NonClustered();
    }

    /// <summary>
    /// Collect the up migration expression
    /// </summary>
    public override void Up()
    {
        // A table counts as present only if its Id column exists, so a table with that name but no
        // Id column would be created again.
        if (!Schema.Table(AccountTableName).Column(nameof(Domain.KoganAccount.Id)).Exists())
            Create.TableFor<Domain.KoganAccount>();

        if (!Schema.Table(CategoryMapTableName).Column(nameof(Domain.KoganCategoryMap.Id)).Exists())
            Create.TableFor<Domain.KoganCategoryMap>();

        if (!Schema.Table(ListingTableName).Column(nameof(Domain.KoganListing.Id)).Exists())
            Create.TableFor<Domain.KoganListing>();

        if (!Schema.Table(OrderTableName).Column(nameof(Domain.KoganOrder.Id)).Exists())
            Create.TableFor<Domain.KoganOrder>();

        if (!Schema.Table(OrderItemTableName).Column(nameof(Domain.KoganOrderItem.Id)).Exists())
            Create.TableFor<Domain.KoganOrderItem>();

        if (!Schema.Table(LogTableName).Column(nameof(Domain.KoganLog.Id)).Exists())
            Create.TableFor<Domain.KoganLog>();

        // Allows at most one map row per account and category pair.
        CreateIndexIfNotExists(CategoryMapTableName, CategoryMap_IxAccountCategory, true,
            nameof(Domain.KoganCategoryMap.AccountId), nameof(Domain.KoganCategoryMap.CategoryId));

        // A SKU is unique within one account, but the same SKU may appear under different
        // accounts.
        CreateIndexIfNotExists(ListingTableName, Listing_IxAccountSku, true,
            nameof(Domain.KoganListing.AccountId), nameof(Domain.KoganListing.Sku));

        CreateIndexIfNotExists(ListingTableName, Listing_IxAccountStatus, false,
            nameof(Domain.KoganListing.AccountId), nameof(Domain.KoganListing.KoganStatusId));

        CreateIndexIfNotExists(ListingTableName, Listing_IxProductId, false,
            nameof(Domain.KoganListing.ProductId));

        // Uniqueness is on KoganOrderId alone, with no AccountId, so one Kogan order id can exist
        // only once across all accounts.
        CreateIndexIfNotExists(OrderTableName, Order_IxKoganOrderId, true,
            nameof(Domain.KoganOrder.KoganOrderId));

        CreateIndexIfNotExists(OrderTableName, Order_IxOrderId, false,
            nameof(Domain.KoganOrder.OrderId));

        // The leading AccountId lets this index serve lookups by account alone, as well as by
        // account and shipment status.
        CreateIndexIfNotExists(OrderTableName, Order_IxAccountShipment, false,
            nameof(Domain.KoganOrder.AccountId), nameof(Domain.KoganOrder.KoganOrderShipmentStatusId));

        CreateIndexIfNotExists(OrderItemTableName, OrderItem_IxKoganOrderId, false,
            nameof(Domain.KoganOrderItem.KoganOrderId));

        CreateIndexIfNotExists(OrderItemTableName, OrderItem_IxOrderItemId, false,
            nameof(Domain.KoganOrderItem.OrderItemId));

        // Built inline because the helper only makes ascending indexes. Descending CreatedOnUtc
        // suits reading the newest log rows first.
        if (!Schema.Table(LogTableName).Index(Log_IxCreatedOnUtc).Exists())
            Create.Index(Log_IxCreatedOnUtc).OnTable(LogTableName)
                .OnColumn(nameof(Domain.KoganLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();

        CreateIndexIfNotExists(LogTableName, Log_IxOrderId, false,
            nameof(Domain.KoganLog.OrderId));

        CreateIndexIfNotExists(LogTableName, Log_IxProductId, false,
            nameof(Domain.KoganLog.ProductId));
    }

    /// <summary>
    /// Collect the down migration expression
    /// </summary>
    public override void Down()
    {
        // Log and order item tables come first, the exact reverse of the order in which Up creates
        // the tables.
        foreach (var tableName in new[]
        {
            LogTableName,
            OrderItemTableName,
            OrderTableName,
            ListingTableName,
            CategoryMapTableName,
            AccountTableName
        })
        {
            // Skipping tables without an Id column lets Down finish on a partial install. The
            // literal "Id" must match the column name used in Up.
            if (Schema.Table(tableName).Column("Id").Exists())
                Delete.Table(tableName);
        }
    }

    #endregion
}
