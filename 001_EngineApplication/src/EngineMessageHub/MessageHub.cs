/*
 * Exposes a SignalR hub at /engine/message and a set of IHubContext<MessageHub> extension methods
 * that the rest of the engine calls to push progress to the UI. Every push goes to all connected
 * clients under the single client method name "Notice", wrapped in a NoticeModel whose Event tells
 * the receiver how to read Data. The hub's own methods are the ones clients can invoke, while the
 * helpers let server code broadcast without holding a hub instance. SendTaskUpdateAsync can also
 * change the current culture and overwrite the task's Info with localized text before sending.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using Furion.InstantMessaging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Linq;
using SubtitleConverter;
using Furion;
using Furion.Localization;
using System.Globalization;

namespace Engine.Application.EngineMessageHub;

/// <summary>
/// Signalr MessageHub
/// </summary>
[MapHub("/engine/message")]
public class MessageHub : Microsoft.AspNetCore.SignalR.Hub
{
    /// <summary>
    /// Injected per hub instance; used only to write client-invoked calls to the server log.
    /// </summary>
    private readonly ILogger<MessageHub> _logger;

    public MessageHub(ILogger<MessageHub> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// 发送通知
    /// </summary>
    /// <param name="notice"></param>
    /// <returns></returns>
    public async Task NoticeAsync(NoticeModel notice)
    {
        // Relays a notice from one client to every connected client, the caller included, on the
        // same "Notice" channel the server helpers use.
        await Clients.All.SendAsync("Notice", notice);
    }

    /// <summary>
    /// 获取字幕列表
    /// </summary>
    public async Task<List<string>> GetSubTitleListAsync()
    {
        await Task.Delay(1000);
        return new List<string>() { "11", "222" };
    }

    /// <summary>
    /// 接收信息回传
    /// </summary>
    /// <param name="user"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    public Task ReceiveMessage(string user, string message)
    {
        // Only logs the call and completes; nothing is stored or forwarded to other clients.
        _logger.LogInformation("ReceiveMessage:" + user + " | " + message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 发送消息
    /// </summary>
    /// <param name="user"></param>
    /// <param name="message"></param>
    /// <returns></returns>
    public Task SendMessage(string user, string message)
    {
        // Like ReceiveMessage, this only logs and sends nothing to any client.
        _logger.LogInformation("SendMessage:" + user + " | " + message);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Engine 事件对象
/// </summary>
public enum NoticeEvent
{
    /// <summary>
    /// 日志
    /// </summary>
    Log,

    /// <summary>
    /// 执行状态改变
    /// </summary>
    TaskCoreState,

    /// <summary>
    /// 任务信息修改
    /// </summary>
    TaskInfo,

    /// <summary>
    /// 增加一条字幕
    /// </summary>
    AddSubtitle,

    /// <summary>
    /// 翻译阶段-状态
    /// </summary>
    TranslationState,

    /// <summary>
    /// 字幕修改事件
    /// </summary>
    Subtitle,


    /// <summary>
    /// 时间轴校对
    /// </summary>
    AddAlignmentSubtitle,

    /// <summary>
    /// 没有时间了
    /// </summary>
    TimeNot,
}

/// <summary>
/// Envelope for every "Notice" push. The converter writes Event as its name, such as "TaskInfo",
/// not its number. Data is typed object, so each sender chooses its shape.
/// </summary>
public class NoticeModel
{
    /// <summary>
    /// 事件类型
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public NoticeEvent Event { get; set; }

    /// <summary>
    /// 数据
    /// </summary>
    public object Data { get; set; }
}

/// <summary>
/// 任务任务中心、字幕等信息推送
/// </summary>
public static class MessageHubHelper
{
    /// <summary>
    /// 发送日志信息
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="level">日志等级</param>
    /// <param name="message"></param>
    /// <param name="ex"></param>
    public static async Task SendLog(this IHubContext<MessageHub> hub, LogLevel level, string message, Exception ex = null)
    {
        // Stays null when no exception is passed, so clients then receive data as null next to the
        // level and message.
        object data = null;
        // Only the message and stack trace of the exception and of its first inner exception are
        // sent. Deeper inner exceptions are dropped.
        if (ex is not null)
        {
            //简化后数据输出
            data = new
            {
                ex.Message,
                ex.StackTrace,
                InnerExceptionMessage = ex.InnerException?.Message,
                InnerExceptionStackTrace = ex.InnerException?.StackTrace
            };
        }

        // Payload shape is { Level, message, data }.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.Log,
                Data = new
                {
                    Level = level,
                    message,
                    data
                }
            });
    }


    /// <summary>
    /// 发送任务核心基准线状态改变
    /// </summary>
    public static async Task SendTaskCoreStateAsync(this IHubContext<MessageHub> hub, TaskCoreState oldState, TaskCoreState newState)
    {
        // Both states are sent so a client can show the transition, for example from 运行中 to 停止中.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.TaskCoreState,
                Data = new
                {
                    OldState = oldState,
                    NewState = newState
                }
            });
    }


    /// <summary>
    /// 发送翻译信息
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="completeCount">完成数</param>
    /// <param name="TotalCount">所有数</param>
    public static async Task SendTranslationStateAsync(this IHubContext<MessageHub> hub, TaskCoreState newState, int completeCount, int TotalCount)
    {
        // Progress is sent as two counts, for example CompleteCount 3 and TotalCount 10, rather
        // than a percentage.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.TranslationState,
                Data = new
                {
                    TaskCoreState = newState,
                    CompleteCount = completeCount,
                    TotalCount = TotalCount
                }
            });
    }

    /// <summary>
    /// 发送任务核心信息修改
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="task"></param>
    /// <param name="messageCode">可选，如果需要改info信息，则传入该配置语言码</param>
    public static async Task SendTaskUpdateAsync(this IHubContext<MessageHub> hub, TaskModel task, string messageCode = null, params object[] objs)
    {
        // Without a messageCode, task.Info is left as the caller set it and the task is sent
        // unchanged.
        if (messageCode is not null)
        {
            //验证翻译语言，重设翻译
            if (System.Globalization.CultureInfo.CurrentUICulture.Name != TaskCore.Config.Language)
            {
                // The culture comes from the engine config so L.Text resolves in the configured
                // language. The assignment applies to the current thread and flows into code
                // continuing from it. An unknown language name makes the CultureInfo constructor
                // throw.
                var cultureinfo = new System.Globalization.CultureInfo(TaskCore.Config.Language);
                System.Globalization.CultureInfo.CurrentUICulture = cultureinfo;
                System.Globalization.CultureInfo.CurrentCulture = cultureinfo;
            }

            // Format arguments are used only when the first one is non-null. For example, objs =
            // [null, 5] takes the plain lookup, and the 5 is ignored.
            if (objs != null && objs.Length != 0 && objs.FirstOrDefault() != null)
            {
                // The localized template for messageCode is formatted with objs and stored on the
                // task itself, so the caller's object is changed.
                task.Info = L.Text[messageCode, objs];
            }
            else
            {
                task.Info = L.Text[messageCode];
            }
        }

        // The whole task is the payload. Its Subtitles and ShowSubtitles lists are marked
        // JsonIgnore, so they are not serialized.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.TaskInfo,
                Data = task
            });
    }

    /// <summary>
    /// 发送侧边中，一个任务的字幕修改
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="task"></param>
    /// <param name="subtitle"></param>
    public static async Task SendSubtitleUpdateAsync(this IHubContext<MessageHub> hub, TaskModel task, SubtitleModel subtitle)
    {
        // Only the subtitle is sent; it carries its own TaskId and Id.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.Subtitle,
                Data = subtitle
            });
    }

    /// <summary>
    /// 添加字幕
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="subtitle"></param>
    public static async Task SendAddSubtitleAsync(this IHubContext<MessageHub> hub, SubtitleModel subtitle)
    {
        // Uses AddSubtitle rather than Subtitle, so clients can tell a new line from an edit to an
        // existing one.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.AddSubtitle,
                Data = subtitle
            });
    }


    /// <summary>
    /// 配音对齐后推送
    /// </summary>
    /// <param name="hub"></param>
    /// <param name="subtitle"></param>
    public static async Task SendAddAlignmentSubtitleAsync(this IHubContext<MessageHub> hub, List<SubtitleModel> subtitle)
    {
        // The full list of aligned subtitles goes out in one message rather than one push per
        // subtitle.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.AddAlignmentSubtitle,
                Data = subtitle
            });
    }


    /// <summary>
    /// 没有时间了，不足以压制视频
    /// </summary>
    /// <param name="hub"></param>
    public static async Task SendTaskTimeNotAsync(this IHubContext<MessageHub> hub)
    {
        // Carries no payload; the TimeNot event kind is the whole message.
        await hub.Clients.All.SendAsync(
            "Notice", new NoticeModel()
            {
                Event = NoticeEvent.TimeNot,
                Data = null
            });
    }


}
