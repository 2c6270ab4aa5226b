using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Base of the plug-in's schedule tasks: a run with errors fails the task, as the host records it
/// </summary>
public abstract class KoganScheduleTask : IScheduleTask
{
    protected readonly KoganManager _koganManager;

    protected KoganScheduleTask(KoganManager koganManager)
    {
        _koganManager = koganManager;
    }

    protected abstract Task<KoganRunResult> RunAsync();

    public async Task ExecuteAsync()
    {
        var result = await RunAsync();
        if (result.Errors.Any())
            throw new NopException(string.Join(Environment.NewLine, result.Errors));
    }
}

/// <summary>
/// Imports Kogan orders, then removes old log entries and expired personal data
/// </summary>
public class ImportOrdersTask : KoganScheduleTask
{
    public ImportOrdersTask(KoganManager koganManager) : base(koganManager)
    {
    }

    protected override async Task<KoganRunResult> RunAsync()
    {
        await _koganManager.DeleteOldLogRecordsAsync();
        await _koganManager.DeletePersonalDataAsync();
        return await _koganManager.ImportOrdersAsync();
    }
}

/// <summary>
/// Sends the shipments of imported orders to Kogan
/// </summary>
public class SendShipmentsTask : KoganScheduleTask
{
    public SendShipmentsTask(KoganManager koganManager) : base(koganManager)
    {
    }

    protected override Task<KoganRunResult> RunAsync() => _koganManager.SendShipmentsAsync();
}

/// <summary>
/// Uploads the queued listings to Kogan
/// </summary>
public class UploadListingsTask : KoganScheduleTask
{
    public UploadListingsTask(KoganManager koganManager) : base(koganManager)
    {
    }

    protected override Task<KoganRunResult> RunAsync() => _koganManager.UploadListingsAsync();
}

/// <summary>
/// Synchronizes prices and stock of the listings on Kogan
/// </summary>
public class SyncPriceStockTask : KoganScheduleTask
{
    public SyncPriceStockTask(KoganManager koganManager) : base(koganManager)
    {
    }

    protected override Task<KoganRunResult> RunAsync() => _koganManager.SyncPriceStockAsync();
}
