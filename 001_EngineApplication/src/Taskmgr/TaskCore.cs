/*
 * Static coordinator for one batch of transcription and translation tasks. It holds the task list,
 * the transcription and translation states, the config, the SignalR hub, the cancellation source
 * and two completion sources, and a single-slot semaphore guards changes to them. StartAsync
 * installs a batch only when idle. StopAsync cancels, waits until both completion sources are
 * completed elsewhere, then resets to idle and notifies clients. AddSubtitleAsync appends
 * recognized segments and merges consecutive repeats, and SendNoticeAsync reports translation
 * progress across all tasks.
 */
using Microsoft.AspNetCore.SignalR;
using SubtitleConverter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Whisper;
using Whisper.net;
using System.Runtime;
using FFMpegCore;
using Microsoft.AspNetCore.Http;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// 任务核心
    /// </summary>
    public static class TaskCore
    {
        /// <summary>
        /// 线程锁
        /// </summary>
        private static readonly SemaphoreSlim _slimlock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 任务集合
        /// </summary>
        private static List<Model.TaskModel> Tasks { get; set; } = new List<Model.TaskModel>();

        /// <summary>
        /// 任务状态
        /// </summary>
        private static TaskCoreState State { get; set; }

        /// <summary>
        /// 翻译任务状态
        /// </summary>
        public static TaskCoreState TranslationState { get; set; }

        /// <summary>
        /// 翻译信息
        /// </summary>
        public static string TranslationInfo { get; set; }

        /// <summary>
        /// 客户端工作目录
        /// </summary>
        public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 取消令牌
        /// </summary>
        public static CancellationTokenSource CancelTokenSource { get; private set; }

        /// <summary>
        /// 取消令牌
        /// </summary>
        public static CancellationToken CancelToken => CancelTokenSource.Token;

        /// <summary>
        /// 等待任务执行完成
        /// </summary>
        public static TaskCompletionSource TaskCompletion { get; private set; }

        /// <summary>
        /// 翻译完成
        /// </summary>
        public static TaskCompletionSource TranslationCompletion { get; private set; }

        /// <summary>
        /// Read by ServerHttp and SystemAppService. It stays null until SetConfig or StartAsync
        /// assigns it.
        /// </summary>
        public static Model.ConfigModel Config { get; private set; }
        /// <summary>
        /// Assigned only by StartAsync, so every notification here uses the hub from the latest
        /// start.
        /// </summary>
        public static IHubContext<EngineMessageHub.MessageHub> Hub { get; private set; }

        /// <summary>
        /// 设置服务端配置项
        /// </summary>
        /// <param name="config"></param>
        public static void SetConfig(Model.ConfigModel config)
        {
            Config = config;
        }


        /// <summary>
        /// 初始化任务
        /// </summary>
        public static void InitTask()
        {
            // Resets both states and creates new cancellation and completion sources without
            // taking the semaphore, checking the current state or replacing the task list.
            State = TaskCoreState.运行中;
            TranslationState = TaskCoreState.运行中;
            CancelTokenSource = new CancellationTokenSource();
            TaskCompletion = new TaskCompletionSource();
            TranslationCompletion = new TaskCompletionSource();
        }

        /// <summary>
        /// 启动任务核心
        /// </summary>
        public static async Task StartAsync(List<Model.TaskModel> tasks, Model.ConfigModel config,
                                            IHubContext<EngineMessageHub.MessageHub> hubContext)
        {
            await _slimlock.WaitAsync();
            // Config and Hub are replaced before the state check, so even a start refused because
            // a batch is running updates them and reapplies the culture.
            Config = config;
            Hub = hubContext;
            try
            {
                SetLanguage();
                // A start proceeds only when idle; otherwise it returns quietly and leaves the
                // running batch untouched.
                if (State != TaskCoreState.未运行)
                    return;
                Tasks = tasks;
                State = TaskCoreState.运行中;
                TranslationState = TaskCoreState.运行中;
                CancelTokenSource = new CancellationTokenSource();
                TaskCompletion = new TaskCompletionSource();
                TranslationCompletion = new TaskCompletionSource();
                foreach (var i in tasks)
                {
                    i.Subtitles = i.InitSubtitles;//复制初始数据，防止取消时丢失
                    i.InitSubtitles = null;
                    // Failed or interrupted tasks go back to not-run so the new batch processes
                    // them again; tasks in any other state keep it.
                    if (i.State == Model.TaskState.失败 || i.State == Model.TaskState.运行中)
                        i.State = Model.TaskState.未运行;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _slimlock.Release();
            }
        }

        /// <summary>
        /// 停止任务核心
        /// </summary>
        public static async Task StopAsync(bool isForce = false)
        {
            // Returns at once unless running. The check happens before the semaphore is taken.
            if (State != TaskCoreState.运行中)
                return;
            await _slimlock.WaitAsync();
            try
            {
                State = TaskCoreState.停止中;
                if (isForce)//强制停止时同时停止翻译
                {
                    TranslationState = TaskCoreState.停止中;
                    // Clients get a translation-progress notice at this point only on a forced
                    // stop.
                    await SendNoticeAsync();
                }

                // Clients are told running→stopping before the token is cancelled.
                await EngineMessageHub.MessageHubHelper.SendTaskCoreStateAsync(Hub, TaskCoreState.运行中,
                                                                    TaskCoreState.停止中);
                // The cancelled token reaches Transcribe, whose onEncoderBegin then returns false.
                CancelTokenSource.Cancel();
            }
            catch (Exception)
            {

                throw;
            }   
            finally
            {
                _slimlock.Release();
            }

            // Waited after the semaphore is released, so workers that complete these sources can
            // still call locked getters. If either source is never completed, StopAsync never
            // returns.
            await TaskCompletion.Task;
            await TranslationCompletion.Task;

            // Both states go back to idle only after both sources finish, followed by a final
            // progress notice and a stopping→idle transition.
            State = TaskCoreState.未运行;
            TranslationState = TaskCoreState.未运行;
            await SendNoticeAsync();

            await EngineMessageHub.MessageHubHelper.SendTaskCoreStateAsync(Hub, TaskCoreState.停止中,
                                                                TaskCoreState.未运行);
            try
            {
                GC.Collect();
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// 修复字幕识别错误的问题
        /// </summary>
        private static string FixText(string text)
        {
            // Text shorter than 5 characters is returned unchanged. For longer text, each prefix
            // of 1 to 3 characters is tested. If the prefix's occurrences times its length, plus
            // spaces and commas, equals the whole length, the text is just that prefix repeated.
            // For "ha ha ha ha", 4×2+3 = 11 matches the length, so it returns "ha".
            if (text.Length < 5) return text;
            try
            {
                //第一步检查是否有重复单词
                for (int i = 1; i < 4; i++)
                {
                    var word = text.Substring(0, i);
                    var count = Regex.Matches(text, Regex.Escape(word)).Count * i;
                    var spaceCount = Regex.Matches(text, " ").Count;
                    var commaCount = Regex.Matches(text, @",").Count;
                    if (count + spaceCount + commaCount == text.Length)
                        return word;
                }
            }
            catch (Exception)
            { }

            return text;
        }

      

        /// <summary>
        /// 添加字幕记录
        /// </summary>
        /// <param name="task">任务</param>
        /// <param name="data">Whisper生成的字幕数据</param>
        public static async Task AddSubtitleAsync(Model.TaskModel task, SegmentData data)
        {
            //合并多余重复字幕
            var last = task.Subtitles.LastOrDefault();
            var text = data.Text;
            // The fix is applied before comparing with the last entry, so collapsed repeats can
            // merge.
            if (task.IsEnhance) text = FixText(text);
            // Identical consecutive text extends the previous entry instead of adding one. For
            // example, "hi" at 1–3 s followed by "hi" at 3–5 s becomes one entry from 1 to 5 s.
            // task.Subtitles must already be set, as StartAsync does.
            if (last != null && last.OriginalText == text)
            {
                last.EndTime = data.End;
            }
            else
            {
                var model = new Model.SubtitleModel
                {
                    TaskId = task.Id,
                    StartTime = data.Start,
                    EndTime = data.End,
                    OriginalText = text,
                    State = Model.SubtitleState.未翻译
                };
                if (!string.IsNullOrWhiteSpace(model.OriginalText))
                    model.IsMimetic = ((text.StartsWith("(") && text.EndsWith(")")) ||
                                    (text.StartsWith("[") && text.EndsWith("]")));
                last = model; //标记最后一个字幕元素
                if (task.SourceLanguage == task.ToLanguage)//原语言和翻译语言一样时设置翻译结果和原始结果一致
                {
                    model.State = Model.SubtitleState.已翻译;
                    model.Result = text;
                }
                task.Subtitles.Add(model);
            }
            // Sends either the merged previous entry or the new one, so clients also receive
            // extended end times.
            await EngineMessageHub.MessageHubHelper.SendAddSubtitleAsync(Hub,last);
        }

        /// <summary>
        /// 发送通知
        /// </summary>
        public static async Task SendNoticeAsync()
        {
            // Progress covers every task's ShowSubtitles. For example, two tasks with 10 and 5
            // subtitles, 6 of them translated, report 6 of 15.
            int all = Tasks.Sum(i => i.ShowSubtitles.Count);//总字幕显示总量
            int translationSum = Tasks.Sum(i => i.ShowSubtitles.Count(e =>
                                                    e.State == Model.SubtitleState.已翻译)); //统计已翻译的字幕数量
            await EngineMessageHub.MessageHubHelper.SendTranslationStateAsync(Hub, TranslationState,
                                                                translationSum, all);
        }

        /// <summary>
        /// 获取任务
        /// </summary>
        /// <returns></returns>
        public static List<Model.TaskModel> GetTasks()
        {
            // The live list itself is returned, so the lock covers only the read, and callers see
            // later changes to the list.
            _slimlock.Wait();
            try
            {
                return Tasks;
            }
            finally
            {
                _slimlock.Release();
            }
        }

        /// <summary>
        /// 获取服务端任务队列状况
        /// </summary>
        /// <returns></returns>
        public static TaskCoreState GetState()
        {
            _slimlock.Wait();
            try
            {
                return State;
            }
            finally
            {
                _slimlock.Release();
            }
        }

        /// <summary>
        /// 获取服务端任务队列状况 不加线程锁
        /// </summary>
        /// <returns></returns>
        public static TaskCoreState GetStateNoLock()
        {
            // Reads State without waiting on the semaphore, so it does not block while StartAsync
            // or StopAsync holds it.
            return State;
        }

        /// <summary>
        /// 获取翻译任务的状态
        /// </summary>
        /// <returns></returns>
        public static TaskCoreState GetTranslationState()
        {
            _slimlock.Wait();
            try
            {
                return TranslationState;
            }
            finally
            {
                _slimlock.Release();
            }
        }

        /// <summary>
        /// 按配置设置当前语言
        /// </summary>
        public static void SetLanguage()
        {
            
            // A null config or a blank language leaves the culture as it is; an unknown culture
            // name throws.
            if (Config != null&&!string.IsNullOrWhiteSpace(Config.Language))
            {
                CultureInfo cu = new CultureInfo(Config.Language);
                CultureInfo.CurrentCulture = cu;
                CultureInfo.CurrentUICulture = cu;
            }
        }


    }
}
