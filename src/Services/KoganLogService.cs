using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the service of the plug-in's activity log
/// </summary>
public class KoganLogService
{
    #region Fields

    protected readonly IRepository<KoganLog> _logRepository;

    #endregion

    #region Ctor

    public KoganLogService(IRepository<KoganLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Cuts a text to the maximum length
    /// </summary>
    public static string Truncate(string text, int maxLength)
    {
        return string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : text[..maxLength] + "...";
    }

    /// <summary>
    /// Writes a log entry
    /// </summary>
    public virtual async Task LogAsync(KoganAccount account, KoganLogType logType, KoganLogLevel logLevel, string message,
        string details = null, int orderId = 0, int productId = 0, string sku = null)
    {
        await _logRepository.InsertAsync(new KoganLog
        {
            AccountId = account?.Id ?? 0,
            LogType = logType,
            LogLevel = logLevel,
            Message = message,
            Details = Truncate(details, KoganDefaults.MaxLoggedBodyLength),
            OrderId = orderId,
            ProductId = productId,
            Sku = sku,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Counts the log entries of a product
    /// </summary>
    public virtual async Task<int> CountByProductAsync(int productId)
    {
        return await _logRepository.Table.CountAsync(log => log.ProductId == productId);
    }

    /// <summary>
    /// Deletes the log entries created before the date
    /// </summary>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }

    #endregion
}
