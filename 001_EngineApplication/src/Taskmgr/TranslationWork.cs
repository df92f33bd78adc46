/*
 * Hosted background service that translates task subtitles in batches through the server and
 * completes tasks when nothing is left. ExecuteAsync polls about once a second while
 * TaskCore.TranslationState is not 未运行, looping over tasks in state 未运行, 等待翻译 or 运行中. A task with
 * no 未翻译 subtitles goes to TaskComplete; otherwise TranslationAsync sends one batch if
 * _nextRunTime has passed. TranslationAsync picks the batch, TranslationList calls ServerHttp and
 * turns failures into retryable results, and HandleTranslationListResult updates each subtitle and
 * sets the next run time. The static ErrorCount rises on failures, resets on success and is sent
 * with every request.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion;
using Furion.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Q.Subtitle.Common.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr
{
    public class TranslationWork : BackgroundService
    {
        private readonly ILogger<TranslationWork> _logger;
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// This is the back-off gate: batches are only sent once the clock passes it, and
        /// HandleTranslationListResult sets it after each batch.
        /// </summary>
        DateTime _nextRunTime = DateTime.Now;
        public TranslationWork(ILogger<TranslationWork> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
        }
        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogError("TranslationWork Stop");

            return base.StopAsync(cancellationToken);
        }


        /// <summary>
        /// The static counter starts at 1, is reset to 1 after a successful batch, and is sent to
        /// the server with each request.
        /// </summary>
        private static int ErrorCount = 1;
      

        /// <summary>
        /// TaskComplete only acts on tasks in 等待翻译. It marks them 已完成, or 失败 when any subtitle is
        /// 翻译出错, generates subtitle output when there are no errors, and sends the task update. The
        /// state changes before the first await, so the next poll already sees the new state even
        /// though ExecuteAsync does not await this call.
        /// </summary>
        private async void TaskComplete(TaskModel item)
        {
            if (item.State == TaskState.等待翻译)
            {
                item.State = TaskState.已完成;

                string? infoCode = null;
                object[]? infoObjs = null;

                try
                {

                    var errorCount = item.ShowSubtitles.Where(i => i.State == SubtitleState.翻译出错).Count();
                    if (errorCount > 0)
                    {
                        infoCode = "TaskInfo_Translation_ErrorCount";
                        infoObjs = [errorCount];
                        item.State = TaskState.失败;

                        await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item, infoCode, infoObjs);
                        return;
                    }

                    SubtitleGenerate g = new SubtitleGenerate(item);
                    g.GenerateSubtitles(null, null);
                }
                catch (Exception ex)
                {
                    // A save failure still sends the task update with the save error code, and the
                    // state stays 已完成.
                    infoCode = "TaskInfo_Translation_SaveError";
                    infoObjs = null;
                    await MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Warning, "TaskInfo_Translation_SaveError", ex);

                    Log.Error("保存字幕出错", ex);
                }

                await MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, item, infoCode, infoObjs);

            }
        }

        protected  override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // One service scope is created for the whole lifetime of the loop.
            using var scope = _scopeFactory.CreateScope();

            while (true)
            {
                try
                {
                    // Cancellation is checked only here, once per pass, after the previous pass
                    // has finished.
                    if (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }

                    TaskCore.SetLanguage();
                    await Task.Delay(1000);
                    if (TaskCore.Config != null && (TaskCore.TranslationState != TaskCoreState.未运行))
                    {
                        var waitList = TaskCore.GetTasks().Where(i => i.State == TaskState.未运行 || i.State == TaskState.等待翻译 || i.State == TaskState.运行中).ToList();
                        // Stopping, or having no waiting tasks, signals TranslationCompletion and
                        // sets the worker back to 未运行 until it is started again.
                        if (TaskCore.TranslationState == TaskCoreState.停止中 || waitList.Count == 0)
                        {
                            TaskCore.TranslationCompletion.TrySetResult();
                            TaskCore.TranslationState = TaskCoreState.未运行;
                            continue;
                        }

                        foreach (var item in waitList)
                        {
                            TaskCore.TranslationState = TaskCoreState.运行中;
                            await TaskCore.SendNoticeAsync();

                            int untranslatedCount = 0;
                            // When source and target language match, the count stays 0 and the
                            // task completes without translation.
                            if (item.ToLanguage != item.SourceLanguage)
                            {
                                untranslatedCount = item.ShowSubtitles.Where(i => i.State == SubtitleState.未翻译 ).Count();
                            }                           

                            if (untranslatedCount == 0)
                            {
                                TaskComplete(item);
                            }
                            else
                            {
                                // During a back-off, tasks that still have untranslated text are
                                // skipped until a later pass.
                                if (DateTime.Now >= _nextRunTime)
                                {
                                    await TranslationAsync(item);
                                }
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error in a pass is logged, and the loop continues with the next pass.
                    _logger.LogError(ex, "翻译线程:" + ex.ToString());
                }
                 
               
            }

           
        }

        /// <summary>
        /// Applies one batch result. It first sets the back-off, then for each subtitle stores the
        /// translation found at the same index, or records the failure.
        /// </summary>
        private async void HandleTranslationListResult(TaskModel taskFile,List<SubtitleModel> list, TranslationListResult res)
        {
            // The back-off defaults to 10 seconds; a failed result "[wait]30s" sets 30, and an
            // unparsable one makes TryParse set 0, so the next batch may go at once.
            int second = 10;
            if (!res.IsSuccess)
            {        
                //等待n秒        
                if (res.Result.StartsWith("[wait]"))
                {
                    int.TryParse(res.Result.Replace("[wait]", "").Replace("s", ""), out second);
                }

                _logger.LogError("error" + res.Result);
            }

            // This also applies after a success, so consecutive batches are at least 10 seconds
            // apart.
            _nextRunTime = DateTime.Now.AddSeconds(second);

            //执行翻译
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                // Results match subtitles by position; a null entry counts as a failure for that
                // subtitle only.
                var translated = res.IsSuccess ? res.ResultList?[i] : null;

                if (translated != null)
                {
                    item.State = SubtitleState.已翻译;
                    item.Result = translated;
                    item.IsGpt = res.IsGpt;
                    //任务页面显示
                    await MessageHubHelper.SendSubtitleUpdateAsync(TaskCore.Hub, taskFile, item);
                }
                else
                {                
                    if (res.IsCanRetry)
                    {
                        // When TranslationList throws, TranslationAsync has already added one, so
                        // each subtitle gains two for that failure.
                        item.ErrorCount++;
                    }

                    // A non-retryable failure marks the subtitle at once; a retryable one leaves
                    // it 未翻译 to be sent again until its count passes 10.
                    if (!res.IsCanRetry || item.ErrorCount > 10)
                    {
                        item.Result = res.Result;
                        item.State = SubtitleState.翻译出错;

                        await MessageHubHelper.SendSubtitleUpdateAsync(TaskCore.Hub, taskFile, item);
                    }
                    
                }
            }
        }

        /// <summary>
        /// TranslationAsync builds and sends one batch from the 未翻译 subtitles in start-time order.
        /// </summary>
        async Task TranslationAsync(TaskModel taskFile)
        {
            TranslationListResult? res = null;

            var waitList = taskFile.ShowSubtitles.Where(i => i.State == SubtitleState.未翻译).OrderBy(i => i.StartTime).ToList() ;

            var untranslatedCount = waitList.Count();
            if (untranslatedCount == 0)
            {            
                return;
            }

            //长度到800-1000跳出循环
            List<SubtitleModel> translationList = new List<SubtitleModel>();
            int translationTextCount = 0;
            Random random = new Random();
            // The first subtitle is always taken. Each later one adds its trimmed length first,
            // and the batch stops at over 800 characters, at 40 items, at over 600 characters with
            // more than a random 30 to 49 items, or at more than a random 35 to 39 items. With
            // lengths 500, 250 and 100, the third pushes the total to 850, so the batch holds two
            // while the total still counts 850.
            foreach (var item in waitList)
            {
                if (translationTextCount == 0)
                {
                    translationList.Add(item);
                    translationTextCount = item.OriginalText.Trim().Length;
                    untranslatedCount--;
                }
                else
                {
                    translationTextCount += item.OriginalText.Trim().Length;
                    if (translationTextCount > 800//条数过多
                        || translationList.Count >= 40
                        || (translationTextCount > 600 && translationList.Count > random.Next(30,50))
                        || translationList.Count > random.Next(35, 40))//数量超过35
                    {
                        break;
                    }
                    translationList.Add(item);
                    untranslatedCount--;
                }
            }
            // When the batch holds the last untranslated subtitles, totals under 200 characters,
            // TaskCore is 運行中-free of errors as 运行中 and the task is not yet 等待翻译, nothing is sent;
            // the info text is set and the next try waits 10 seconds.
            if (translationTextCount < 200)//有数量但文本总量小于200，如几个数字，回到等待时间短一点等待
            {
                if (untranslatedCount == 0 && TaskCore.GetStateNoLock() == TaskCoreState.运行中)
                {
                    if (taskFile.State != TaskState.等待翻译)
                    {        
                        TaskCore.TranslationInfo = Furion.Localization.L.Text["TaskInfo_Translation_ExtractMore"];
                        _nextRunTime = DateTime.Now.AddSeconds(10);
                        return;
                    }
                }
            }


            if (translationList.Count == 0)
            {
                return;
            }

            TaskCore.TranslationInfo =  Furion.Localization.L.Text["TaskInfo_Translation_Ing"];

            //调用API
            try
            {
                // An exception becomes a retryable failure carrying the exception message, and
                // each subtitle in the batch has its ErrorCount raised.
                res = await TranslationList(taskFile, translationList);
            }
            catch (Exception ex)
            {
                ErrorCount++;

                foreach (var tranItem in translationList)
                {
                    tranItem.ErrorCount++;
                }
                 res = new TranslationListResult() { Result = ex.Message, IsSuccess = false, IsCanRetry = true, ResultList = null };
               
            }
            // ErrorCount is reset or raised by the outcome. HandleTranslationListResult is then
            // started without awaiting, so _nextRunTime is set before this method returns, but
            // later subtitles may be updated after it returns.
            if (res.IsSuccess)
            {
                ErrorCount = 1;
            }
            else
            {
                ErrorCount++;
            }

            //执行翻译看future，这里本质上是多线程
           HandleTranslationListResult(taskFile,translationList, res);

        }

        /// <summary>
        /// Sends the batch texts with both languages, the task id, the GPT flag, model, prompt and
        /// the shared ErrorCount. A failed response or a thrown request becomes IsSuccess false and
        /// IsCanRetry true, with the error text in Result; thrown requests are also logged to the
        /// hub.
        /// </summary>
        public async Task<TranslationListResult> TranslationList(TaskModel file, List<SubtitleModel> list)
        {
            TranslationListResult? res = null;
            try
            {
                var response = await ServerHttp.TranslationList(new TranslationListRequest()
                {
                    Form = file.SourceLanguage,
                    To = file.ToLanguage,
                    TextList = list.Select(i=>i.OriginalText).ToList(),
                    FileMd5 = file.TaskGuid,
                    IsGpt = file.TranslateType == TranslateType.ChatGPT,
                    ErrorCount = ErrorCount,
                    TranslateModel = file.TranslateModel,
                    TranslatePrompt = file.TranslatePrompt
                });

                // A successful response's Data is returned as is, so the server decides IsSuccess,
                // IsCanRetry and the wait text.
                if (response != null && response.Succeeded)
                {
                    res = response.Data;
                }
                else
                {
                    res = new TranslationListResult()
                    {
                        IsSuccess = false,
                        IsCanRetry = true,
                        Result = response?.Errors?.ToString() ?? "Error"
                    };
                }
            }
            catch (Exception ex) {
                await MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Error, "Translation Request Error", ex);

                res = new TranslationListResult()
                {
                    IsSuccess = false,
                    IsCanRetry =true,
                    Result = ex.Message
                };
            }

            return res;

        }
    }
}
