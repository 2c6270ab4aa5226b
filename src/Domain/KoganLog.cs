/*
 * One activity log entry: its account, type, level, message and details, and the order, product
 * and SKU it concerns. LogType and LogLevel cast to and from their integer columns, so LogLevelId
 * 3 reads as Error.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Kogan.Domain;

/// <summary>
/// Represents an entry of the plug-in's activity log
/// </summary>
public class KoganLog : BaseEntity
{
    public int AccountId { get; set; }
    public int LogTypeId { get; set; }
    public int LogLevelId { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public int OrderId { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public KoganLogType LogType
    {
        get => (KoganLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public KoganLogLevel LogLevel
    {
        get => (KoganLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
