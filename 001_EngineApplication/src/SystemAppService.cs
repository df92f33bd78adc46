/*
 * Exposes engine utility endpoints through Furion's dynamic API controller. The endpoints return
 * localized text and the working directory, switch the client culture, hash files quickly, export
 * subtitles, list GPU adapters, stream local video and count subtitle words. Most methods hand off
 * directly to TaskCore, SubtitleGenerate, the Whisper library or SubtitleConverter. SetLangAsync
 * also writes the culture into TaskCore.Config when a config exists, so later server requests
 * carry the same Accept-Language.
 */
using Furion;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Furion.Localization;
using Furion.Logging;
using Furion.UnifyResult;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;
using SubtitleConverter;
using SubtitleConverter.Converter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime;
using System.Threading.Tasks;

namespace Engine.Application
{
    /// <summary>
    /// 用于测试的应用服务
    /// </summary>
    public class SystemAppService : IDynamicApiController
    {
        private readonly IHubContext<EngineMessageHub.MessageHub> _hubContext;

        public SystemAppService(IHubContext<EngineMessageHub.MessageHub> hubContext)
        {
            _hubContext = hubContext;
        }

        /// <summary>
        /// 获取描述信息
        /// </summary>
        /// <returns></returns>
        public string GetDescription()
        {
            // L.Text resolves the key against the current UI culture, so the returned text follows
            // the culture last set by SetLangAsync.
            return L.Text["Test"];
        }

        /// <summary>
        /// 获取工作目录
        /// </summary>
        /// <returns></returns>
        public string GetWork()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 设置客户端语言
        /// </summary>
        /// <returns></returns>
        public async Task SetLangAsync(string culture)
        {
            // An unknown culture name makes the CultureInfo constructor throw, so nothing is
            // changed for invalid input.
            CultureInfo cu = new CultureInfo(culture);
            CultureInfo.CurrentCulture = cu;
            CultureInfo.CurrentUICulture = cu;
            // Config stays null until SetConfig or StartAsync has run; in that case only the
            // thread cultures change. Otherwise ServerHttp sends this value as Accept-Language.
            if (Taskmgr.TaskCore.Config != null) Taskmgr.TaskCore.Config.Language = culture;
        }

        /// <summary>
        /// 获取客户端语言配置
        /// </summary>
        /// <returns></returns>
        public string GetLang()
        {
            return L.Text["Test"];
        }

        /// <summary>
        /// 测试
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public async Task<string> Test()
        {
            var ip = App.HttpContext.GetRemoteIpAddressToIPv4();
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 快速获取文件md5
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        public string QuickFileMd5(string path)
        {
            // The hasher is disposable, and the using declaration releases it when the method
            // returns.
            using var file = new QuickFileMd5(path);
            return file.QuickMd5();
        }


        /// <summary>
        /// 保存字幕文件
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public bool SaveSubtitle(Model.SaveSubtitleRequest request)
        {
            // Puts InitSubtitles into Subtitles, the same step StartAsync takes before a run, so
            // the export works from the subtitle set sent with the request.
            request.Task.Subtitles = request.Task.InitSubtitles;
            var subtitleGenerate = new Taskmgr.SubtitleGenerate(request.Task);
            // A blank SavePath makes the exporter write beside the task's FilePath, and a blank
            // FileName falls back to the task's FileName. Exceptions propagate; otherwise the
            // method reports true.
            subtitleGenerate.GenerateSubtitles(request.SavePath, request.FileName);
            return true;
        }

        /// <summary>
        /// 获取系统的GPU
        /// </summary>
        /// <returns></returns>
        public List<string> GetGpuList()
        {
            // The adapter names returned here are the values a caller can pass as gpuName to
            // GPUEngine.
            return Whisper.Library.listGraphicAdapters().ToList();
        }

        /// <summary>
        /// 获取视频文件
        /// </summary>
        /// <param name="localAddress"></param>
        /// <returns></returns>
        [HttpGet]
        public IActionResult GetVideo([FromQuery] string localAddress)
        {
            var contentType = "video/mp4";
            // The opened stream is handed to FileStreamResult, which writes it to the response.
            // The content type is always video/mp4, whatever the file holds.
            var stream = System.IO.File.OpenRead(localAddress);
            var result = new FileStreamResult(stream, contentType);

            //设置文件长度响应头
            App.HttpContext.Response.Headers.Add("Content-Length", new FileInfo(localAddress).Length.ToString());
            // Range processing lets a player seek by requesting byte ranges, which are answered
            // with partial responses.
            result.EnableRangeProcessing = true;
            return result;
        }

        /// <summary>
        /// 计算字幕内容的单词数
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        [RequestFormLimits(KeyLengthLimit = 10000, ValueLengthLimit = 20971520)]
        [HttpPost]
        public int CalcSubtitleWords([FromBody] string content)
        {
            // The body is parsed as SRT text and converted to VasSrtSubttile, and the Length of
            // the converted result is returned as the word count.
            var srt = SubtitleConverter.SubtitleConverter.ParserByString<SrtSubttile>(content);
            return SubtitleConverter.SubtitleConverter.Converter<VasSrtSubttile>(srt).Length;
        }
    }
}
