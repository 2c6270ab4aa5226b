// Stand-in for part of nopCommerce (the host): the schedule task record, written from the plug-in's calls.
namespace Nop.Core.Domain.ScheduleTasks;

public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }
    /// <summary>Run period in seconds</summary>
    public int Seconds { get; set; }
    /// <summary>Assembly-qualified type name of the IScheduleTask</summary>
    public string Type { get; set; }
    public bool Enabled { get; set; }
    public bool StopOnError { get; set; }
    public DateTime? LastStartUtc { get; set; }
    public DateTime? LastEndUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}
