/*
 * Exposes the task endpoints through Furion's dynamic API. GetMediaInfo probes a local file and
 * returns the metadata a client needs to describe a task. The start, stop and translation-info
 * endpoints forward to the static TaskCore, and StartAsync hands TaskCore the hub context used for
 * progress messages.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Q.Subtitle.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr
{
    public class TaskService : IDynamicApiController
    {
        private readonly IHubContext<MessageHub> _hubContext;
        public TaskService(IHubContext<MessageHub> hubContext)
        {
            _hubContext = hubContext;
        }
        /// <summary>
        /// 获取媒体文件信息
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        /// <exception cref="FriendlyException"></exception>
        [HttpPost]
        public object GetMediaInfo([FromForm] string filePath)
        {
            // A missing file is reported as File_404, with the path attached.
            if (!File.Exists(filePath))
            {
                throw Oops.Bah(ErrorCodes.File_404, filePath).WithData(filePath);
            }

            string hash = "";
            TimeSpan? duration = null;
            Dictionary<string, string> mediaInfoTags = null;
            using (var fileMd5 = new QuickFileMd5(filePath))
            {
                // The hash comes from QuickFileMd5 and is returned to the caller with the other
                // metadata.
                hash = fileMd5.QuickMd5();
            }
            var mediaInfo = FFMpegCore.FFProbe.Analyse(filePath);
            duration = mediaInfo.Duration;
            mediaInfoTags = mediaInfo.Format?.Tags;
            // Media shorter than 1 second, or media with no audio stream, is rejected as
            // ReadMediaInfoError.
            if (duration?.TotalSeconds < 1 || !mediaInfo.AudioStreams.Any())
            {
                throw Oops.Bah(ErrorCodes.ReadMediaInfoError).WithData(filePath);
            }
            var fileInfo = new FileInfo(filePath);
            // durationMilliseconds falls back to 0 when there is no duration; a 90.5 s file gives
            // 90500. A new dash-free GUID is made on every call.
            return new { hash, duration, mediaInfoTags, durationMilliseconds = duration?.TotalMilliseconds ?? 0, FileName = Path.GetFileName(filePath), Size = fileInfo.Length, TaskGuid = Guid.NewGuid().ToString("N") };
        }
        /// <summary>
        /// 开始任务
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<TaskCoreState> StartAsync(TaskCoreStartRequest request)
        {
            // The returned state is read after TaskCore.StartAsync has completed.
            await TaskCore.StartAsync(request.List, request.Config, _hubContext);
            return TaskCore.GetState();

        }
        /// <summary>
        /// 主动停止
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task StopAsync()
        {
            await TaskCore.StopAsync(true);
        }

        /// <summary>
        /// 获取翻译信息
        /// </summary>
        public  string GetTranslationInfo()
        {
            return  TaskCore.TranslationInfo;
        }
    }
}
