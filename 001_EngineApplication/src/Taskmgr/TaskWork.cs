/*
 * Background service that polls TaskCore once a second. While the core is not 未运行, it runs every
 * task still in 未运行 state, one at a time. Each task uses a GPU or CPU runner chosen by
 * Config.IsGpu, and failures are recorded on the task itself. After each pass it completes
 * TaskCompletion and stops the core. A cancelled task is reset to 未运行, and the rethrown
 * cancellation is swallowed by the outer loop.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion.Localization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Q.Subtitle.Common;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr
{
    public class TaskWork : BackgroundService
    {
        DateTime _nextRunTime = DateTime.Now;
        private readonly ILogger<TaskWork> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        public TaskWork(ILogger<TaskWork> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogError("TaskWork Stop");
            return base.StopAsync(cancellationToken);
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // One scope serves the whole life of the service, and the hub context is resolved from
            // it once.
            using var scope = _scopeFactory.CreateScope();
            var _hubContext = scope.ServiceProvider.GetRequiredService<IHubContext<MessageHub>>();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    TaskCore.SetLanguage();
                    await Task.Delay(1000);
                    // An idle core (未运行) only keeps polling.
                    if (TaskCore.GetState() == TaskCoreState.未运行)
                    {
                        continue;
                    }
                    //如果还没启动
                    var list = TaskCore.GetTasks().Where(i => i.State == TaskState.未运行).ToList();

                    // If cancellation is already requested, no task is started; completion is
                    // signalled and the core is stopped instead.
                    if (TaskCore.CancelToken.IsCancellationRequested)
                    {
                        TaskCore.TaskCompletion.TrySetResult();
                        await TaskCore.StopAsync(false);
                        continue;
                    }
                    foreach (var item in list)
                    {
                        try
                        {
                            TaskRunBase run;
                            if (TaskCore.Config.IsGpu)
                            {
                                run = new TaskRunGpu(item);
                            }
                            else
                            {
                                run = new TaskRunCpu(item);
                            }
                            await run.StartAsync();
                        }
                        catch (TaskCanceledException)
                        {
                            // The cancelled task goes back to 未运行. Rethrowing skips the remaining
                            // tasks and the stop call after the loop.
                            item.State = TaskState.未运行;
                            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item);
                            TaskCore.TaskCompletion.TrySetResult();
                            throw;
                        }
                        catch (TaskException tex)
                        {
                            // The message and any inner exception go to the hub and file logs only
                            // when IsLog is set. In every case the message becomes the task's Info
                            // and the task is marked 失败.
                            if (tex.IsLog)
                            {
                                await MessageHubHelper.SendLog(TaskCore.Hub, Microsoft.Extensions.Logging.LogLevel.Error, tex.Message, tex);
                                Furion.Logging.Log.Error("task2", tex);
                                if (tex.InnerException != null)
                                {
                                    await MessageHubHelper.SendLog(TaskCore.Hub, Microsoft.Extensions.Logging.LogLevel.Error, tex.Message, tex.InnerException);
                                    Furion.Logging.Log.Error("taskInnerException", tex.InnerException);
                                }
                            }
                            item.Info = tex.Message;
                            item.State = TaskState.失败;
                            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item);
                        }
                        catch (Exception ex)
                        {
                            // Unexpected exceptions get the generic localized UnknownError text
                            // and are written to the file log.
                            item.Info = L.Text["UnknownError"];
                            item.State = TaskState.失败;
                            await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item);
                            Furion.Logging.Log.Error("UnknownError", ex);
                        }
                    }

                    // Each pass handles only the tasks that were pending when it began, then
                    // signals completion and stops the core.
                    TaskCore.TaskCompletion.TrySetResult();
                    await TaskCore.StopAsync(false);
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Other errors are logged, and polling continues on the next loop.
                    _logger.LogError(ex, "任务线程:" + ex.ToString());
                }
            }

        }
    }
}
