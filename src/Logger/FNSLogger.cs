using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Kogan.Logger;

/// <summary>
/// Represents the plug-in's debug logger: writes debug messages to the shop's log
/// </summary>
public class FNSLogger
{
    protected readonly ILogger _logger;

    public FNSLogger(ILogger logger)
    {
        _logger = logger;
    }

    public virtual async Task LogMessageAsync(string message)
    {
        await _logger.InformationAsync($"{KoganDefaults.SystemName}: {message}");
    }
}
