/*
 * Sends two kinds of POST request to the configured server: one asks which task type to run, the
 * other submits subtitles for translation. Each call builds its own HttpClient and sends a bearer
 * token and Accept-Language header, both taken from TaskCore.Config. It posts the request as JSON
 * and reads back a RESTfulResult envelope. Any status other than 200 raises the
 * Network_RequestFail friendly exception. TaskCore.Config must be set before either call, because
 * both read it directly.
 */
using Furion.FriendlyException;
using Furion.UnifyResult;
using Q.Subtitle.Common;
using Q.Subtitle.Common.Model;
using SubtitleConverter.Converter;
using System;
using System.Net;
using System.Net.Http.Json;
using System.Runtime;
using System.Threading.Tasks;

namespace Engine.Application
{
    public class ServerHttp
    {



        /// <summary>
        /// 获取任务执行类型
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static async Task<TaskNeedRun> TaskNeedRun(TaskNeedRunRequest req)
        {
            using HttpClient hc = new HttpClient();
            hc.DefaultRequestHeaders.Add("Authorization", $"Bearer {Taskmgr.TaskCore.Config.Token}");
            hc.DefaultRequestHeaders.Add("Accept-Language", $"{Taskmgr.TaskCore.Config.Language}");
            // The address is ServerBaseUrl with the relative path appended as is, so the
            // configured base URL must end with a slash.
            var response = await hc.PostAsJsonAsync($"{Taskmgr.TaskCore.Config.ServerBaseUrl}api/user/task-need-run@5", req);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                RESTfulResult<TaskNeedRun> restfulResult = await response.Content.ReadFromJsonAsync<RESTfulResult<TaskNeedRun>>();
                // Only a successful envelope is unwrapped. A 200 response whose Succeeded is false
                // falls through to the same request-failed exception as a bad status.
                if (restfulResult.Succeeded)
                    return restfulResult.Data;
            }

            throw Oops.Oh(ErrorCodes.Network_RequestFail);
        }

        /// <summary>
        /// 翻译字幕
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task<RESTfulResult<TranslationListResult>> TranslationList(TranslationListRequest request)
        {
            using HttpClient hc = new HttpClient();
            hc.DefaultRequestHeaders.Add("Authorization", $"Bearer {Taskmgr.TaskCore.Config.Token}");
            hc.DefaultRequestHeaders.Add("Accept-Language", $"{Taskmgr.TaskCore.Config.Language}");
            var response = await hc.PostAsJsonAsync($"{Taskmgr.TaskCore.Config.ServerBaseUrl}api/translation-v2/translation-list@2", request);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                // Unlike TaskNeedRun, this returns the whole envelope without checking Succeeded,
                // so the caller must inspect it.
                return await response.Content.ReadFromJsonAsync<RESTfulResult<TranslationListResult>>();
            }

            throw Oops.Oh(ErrorCodes.Network_RequestFail);
        }
    }
}
