using System.Collections.Generic;

namespace Engine.Application.Model;

/// <summary>
/// This is the payload that starts the engine: the tasks to run plus the configuration they share.
/// Either property may be null if the caller leaves it out, since neither has a default.
/// </summary>
public class TaskCoreStartRequest
{
    /// <summary>
    /// 任务列表
    /// </summary>
    public List<TaskModel> List { get; set; }

    /// <summary>
    /// 任务核心配置
    /// </summary>
    public ConfigModel Config { get; set; }
}
