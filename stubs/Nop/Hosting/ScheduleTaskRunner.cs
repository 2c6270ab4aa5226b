// Stand-in for part of nopCommerce (the host): runs one schedule task as the host's task thread does, written from the plug-in's calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;

namespace Nop.Hosting;

public class ScheduleTaskRunner(IServiceScopeFactory scopeFactory)
{
    /// <summary>
    /// Creates the IScheduleTask named by task.Type in a new scope and runs it, recording
    /// its start, end and success times; returns null on success, else the error, which is also logged (a task set to stop on
    /// error is disabled)
    /// </summary>
    public async Task<string> RunAsync(ScheduleTask task)
    {
        using var scope = scopeFactory.CreateScope();
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        task.LastStartUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        string error = null;

        try
        {
            var type = Type.GetType(task.Type) ?? throw new NopException($"Schedule task type '{task.Type}' was not found.");

            await ((IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type)).ExecuteAsync();
            task.LastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            if (task.StopOnError)
                task.Enabled = false;
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
        }

        task.LastEndUtc = DateTime.UtcNow;
        await taskService.UpdateTaskAsync(task);
        return error;
    }
}
