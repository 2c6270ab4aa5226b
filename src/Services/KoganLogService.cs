using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the service of the plug-in's activity log
/// </summary>
public class KoganLogService
{
    protected readonly IRepository<KoganLog> _logRepository;

    public KoganLogService(IRepository<KoganLog> logRepository)
    {
        _logRepository = logRepository;
    }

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
            Message = Truncate(message, 4000),
            Details = Truncate(details, KoganDefaults.MaxLoggedBodyLength),
            OrderId = orderId,
            ProductId = productId,
            Sku = CommonHelper.EnsureMaximumLength(sku, 100),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual async Task<int> CountByProductAsync(int productId)
    {
        return await _logRepository.Table.CountAsync(log => log.ProductId == productId);
    }

    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
    {
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);
    }
}
