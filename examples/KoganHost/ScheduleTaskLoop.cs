// Example host (plays nopCommerce's part, see Program.cs): ScheduleTaskLoop.
using Nop.Hosting;
using Nop.Services.ScheduleTasks;

namespace KoganHost;

/// <summary>Runs each enabled schedule task when its period has passed since its last start (checked every few seconds)</summary>
public class ScheduleTaskLoop(IServiceScopeFactory scopeFactory, ScheduleTaskRunner runner) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            using var scope = scopeFactory.CreateScope();
            foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
            {
                if (task.LastStartUtc is not { } lastStart || lastStart.AddSeconds(task.Seconds) <= DateTime.UtcNow)
                    await runner.RunAsync(task);
            }
        }
    }
}
