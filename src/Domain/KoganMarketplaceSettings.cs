/*
 * Plug-in-wide values saved through the setting service: log and personal-data retention in days,
 * the retry cap, per-run batch sizes and a debug flag.
 */
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents the plug-in settings
/// </summary>
public class KoganMarketplaceSettings : ISettings
{
    public bool showDebugInfo { get; set; }
    public int LogRetentionDays { get; set; }
    public int PiiRetentionDays { get; set; }
    public int MaxAttempts { get; set; }
    public int ListingsPerRun { get; set; }
    public int PriceStockPerRun { get; set; }
}
