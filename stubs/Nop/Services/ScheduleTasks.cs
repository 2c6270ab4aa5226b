// Stand-in for part of nopCommerce (the host): schedule task records and the task contract, written from the plug-in's calls.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>A job the host runs on its schedule task's period (the class named by ScheduleTask.Type)</summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public class ScheduleTaskService(IRepository<ScheduleTask> tasks) : IScheduleTaskService
{
    /// <summary>Enabled tasks (all with showHidden), shortest period first</summary>
    public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        tasks.GetAllAsync(query => query.Where(task => showHidden || task.Enabled).OrderBy(task => task.Seconds).ThenBy(task => task.Id));

    public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => tasks.GetByIdAsync(taskId);

    public Task<ScheduleTask> GetTaskByTypeAsync(string type) => Task.FromResult(string.IsNullOrWhiteSpace(type) ? null
        : tasks.Table.Where(task => string.Equals(task.Type, type.Trim(), StringComparison.OrdinalIgnoreCase)).OrderBy(task => task.Id).FirstOrDefault());

    public Task InsertTaskAsync(ScheduleTask task) => tasks.InsertAsync(task);

    public Task UpdateTaskAsync(ScheduleTask task) => tasks.UpdateAsync(task);

    public Task DeleteTaskAsync(ScheduleTask task) => tasks.DeleteAsync(task);
}
