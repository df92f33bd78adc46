/*
 * Runs one subtitle extraction task until it reaches 等待翻译. First it checks that the model file
 * exists and skips tasks whose saved subtitles already reach the end of the media. It then asks
 * the server whether the task may run and extracts 16 kHz 16-bit PCM WAV audio, either with FFmpeg
 * directly or through the voice separation plugin. After that it hands recognition to the
 * subclass's StartExtractSubtitleAsync and, when asked, aligns the timeline. Subclasses share
 * _extractOffset and _extractUnfinishedTime with this class: InitTimeInfo seeds them from existing
 * subtitles, and each CalcTimeInfo call hands out the next window and advances them. Cancellation
 * is checked through TaskCore.CancelToken between steps and surfaces as TaskCanceledException, and
 * other failures become TaskException.
 */
using Engine.Application.Model;
using Furion.Localization;
using Microsoft.Extensions.Logging;
using Q.Subtitle.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr
{
    public abstract class TaskRunBase
    {
        /// <summary>
        /// _task is the task being run; its State, Progress and Subtitles are changed here and by
        /// subclasses, then pushed to the hub.
        /// </summary>
        protected TaskModel _task; protected bool _IsExtractComplete;
        /// <summary>
        /// Created in StartAsync only after the already-complete check, so a skipped task never
        /// starts it; its elapsed time goes into the completion message.
        /// </summary>
        protected Stopwatch _taskSw;
        /// <summary>
        ///  偏移时间
        /// </summary>
        protected TimeSpan _extractOffset = TimeSpan.Zero;

        /// <summary>
        /// 剩余待解析时长秒
        /// </summary>
        protected TimeSpan _extractUnfinishedTime;

        /// <summary>
        /// 模型路径
        /// </summary>
        protected string ModelPath
        {
            get
            {
                // For example, an ExtractAiModel of "small" resolves to ModelDir/ggml-small.bin.
                return Path.Combine(TaskCore.Config.ModelDir, "ggml-" + _task.ExtractAiModel + ".bin");
            }
        }
        public TaskRunBase(TaskModel task)
        {
            _task = task;
        }
        /// <summary>
        /// 解析字幕
        /// </summary>
        /// <returns></returns>
        protected abstract Task StartExtractSubtitleAsync();
        /// <summary>
        /// 开始执行
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException"></exception>
        public virtual async Task StartAsync()
        {
            // The model is checked before any network call or audio work, so a missing model fails
            // fast.
            if (!File.Exists(ModelPath))
            {
                throw new TaskException(ErrorCodes.TaskCore_AiModel_404, false);
            }
            //获取已完成的所有字幕，判断是否已经完成所有目标字幕解析
            var last = _task.Subtitles.LastOrDefault();
            if (last != null)
            {
                // The one-second tolerance means that a 600 s media file whose last subtitle ends
                // at 599.2 s counts as finished. Alignment tasks never take this shortcut. This
                // check looks at the last subtitle in list order, while InitTimeInfo uses the
                // largest EndTime.
                if (last.EndTime.TotalSeconds + 1 >= _task.Duration.TotalSeconds && !_task.IsSubtitleAlignment)
                {
                    //已完成解析，跳过
                    _task.State = TaskState.等待翻译;
                    await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);
                    return;
                }
            }
            //开始状态 
            _taskSw = Stopwatch.StartNew();
            _taskSw.Start();
            _task.State = TaskState.运行中;
            await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);

            try
            {
                // The server decides whether the task may run. IsTimeNo only sends a notification,
                // and only IsNeedRun can stop the task.
                var isNeedRes = await ServerHttp.TaskNeedRun(new Q.Subtitle.Common.Model.TaskNeedRunRequest
                {
                    Duration = (long)_task.Duration.TotalSeconds,
                    Hash = _task.Hash,
                    Name = _task.FileName,
                    TaskGuid = _task.TaskGuid,
                    IsGpt= _task.TranslateType== TranslateType.ChatGPT,
                });
                if (isNeedRes.IsTimeNo)
                {
                    //时间不足
                    await EngineMessageHub.MessageHubHelper.SendTaskTimeNotAsync(TaskCore.Hub);
                }
                if (!isNeedRes.IsNeedRun)
                {
                    throw new TaskException(isNeedRes.Info, true);
                }
            }
            catch (TaskException)
            {
                // A TaskException carrying the server's Info is rethrown unchanged, so it is not
                // reported as a network failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure of the request is reported as Network_RequestFail, with the
                // original exception kept as the inner one.
                throw new TaskException(ErrorCodes.Network_RequestFail, true, ex);
            }
            #region 提取声音
            // 不使用 takes plain FFmpeg extraction. Any other type goes through the voice separation
            // plugin, and its failures, other than a cancellation, are reported as a merge error.
            if (_task.VoiceExtractType == VoiceExtractType.不使用)
            {
                await StartExtractVoice();
            }
            else
            {
                try
                {
                    await StartExtractVoiceByPlugIn();
                }
                catch (TaskCanceledException)
                {
                    // Cancellation passes through unwrapped, so TaskWork can reset the task to 未运行
                    // instead of marking it 失败.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new TaskException(L.Text["TaskInfo_Voic_ErrorMerge"], true, ex);
                }

            }
            // The plugin path can return quietly on cancellation during the merge; this check
            // turns that case into TaskCanceledException.
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            #endregion
            #region ai解析字幕

            await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractSubtitle");
            // This must run after audio extraction and before StartExtractSubtitleAsync, because
            // both subclasses loop on _extractUnfinishedTime and take their windows from
            // CalcTimeInfo.
            InitTimeInfo();
            //开始音频识别文字
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            //使用AI解析音频文字
            await StartExtractSubtitleAsync();

            #endregion
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            // Alignment runs only after recognition has finished and cancellation has been checked
            // again.
            if (_task.IsSubtitleAlignment)
            {
                //开始校准时间轴
                await StartSubtitleAlignment();
            }
            _taskSw.Stop();
            _task.State = TaskState.等待翻译;
            // The elapsed time covers the server check, audio extraction, recognition and
            // alignment.
            await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractSubtitleComplete", _taskSw.Elapsed);

        }
        /// <summary>
        /// 单次最大解析时长
        /// </summary>
        protected TimeSpan _extractMaxDuration
        {
            get
            {
                // Enhanced tasks use 1-minute windows, and all other tasks use 3-minute windows.
                if (_task.IsEnhance)
                {
                    return new TimeSpan(0, 1, 0);
                }
                return new TimeSpan(0, 3, 0);
            }
        }
        /// <summary>
        /// 初始化offset、runduration
        /// </summary>
        protected void InitTimeInfo()
        {
            if (_task.Subtitles.Count > 0)
            {

                // The resume point is the latest EndTime among the saved subtitles. With no
                // subtitles, the offset keeps its initial value of zero.
                _extractOffset = _task.Subtitles.OrderByDescending(i => i.EndTime).FirstOrDefault().EndTime;
            }
            _extractUnfinishedTime = _task.Duration - _extractOffset;
            // Progress is a truncated whole percentage. For a 600 s duration with an offset of 270
            // s, the unfinished time becomes 330 s and Progress becomes 45.
            _task.Progress = (int)(_extractOffset.TotalSeconds / _task.Duration.TotalSeconds * 100);
        }

        /// <summary>
        /// 计算下一次解析的offset和runduration
        /// </summary>
        /// <returns></returns>
        protected (TimeSpan offset, TimeSpan runDuration) CalcTimeInfo()
        {

            // Worked example with a 600 s duration, an offset of 540 s and a 3-minute maximum: the
            // unfinished time is 60 s, so runDuration becomes 60 s, the unfinished time becomes 0
            // and the offset becomes 600, and the call returns (540 s, 60 s). On the next call
            // runDuration is 0, so it returns the zero pair.
            TimeSpan offset = _extractOffset;
            TimeSpan runDuration = _extractMaxDuration;
            if (_extractUnfinishedTime < runDuration)
            {
                //如果剩余时长小于最大解析时长，则只解析剩余时长
                runDuration = _extractUnfinishedTime;
            }
            //计算下一次执行的时间
            _extractUnfinishedTime = _task.Duration - offset - runDuration;
            // If the window would run past the end of the media, it is cut to end exactly at
            // Duration and nothing is left.
            if (_extractUnfinishedTime < TimeSpan.Zero)
            {
                _extractUnfinishedTime = TimeSpan.Zero;
                runDuration = _task.Duration - offset;
            }

            // 设置下一次运行的偏移时间
            _extractOffset = offset + runDuration;
            // A window that starts beyond the media or is shorter than 2 seconds is not processed.
            // The (Zero, Zero) pair it returns is the stop signal that both subclasses test.
            if (offset > _task.Duration || runDuration.TotalSeconds < 2)
            {
                _extractUnfinishedTime = TimeSpan.Zero;
                return (TimeSpan.Zero, TimeSpan.Zero);
            }
            return (offset, runDuration);

        }
        /// <summary>
        /// 提取视频的声音
        /// 
        /// </summary>
        /// <returns></returns>
        protected virtual async Task StartExtractVoice()
        {
            #region 抽取声音
            _task.State = TaskState.运行中;
            await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_ExtractAudio");

            //首先判断是否已经处理了声音
            try
            {
                // An existing voice file whose probed length is within 1 s of the task duration is
                // reused. Probe errors are ignored, so a damaged file is simply extracted again.
                if (File.Exists(_task.GetVoicePath()))
                {
                    var info = FFMpegCore.FFProbe.Analyse(_task.GetVoicePath());
                    if (Math.Abs(info.Duration.TotalSeconds - _task.Duration.TotalSeconds) < 1)
                    {
                        return; //不需要提取声音了
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                //声音解析为wav格式
                Directory.CreateDirectory(TaskCore.Config.TempPath);
                // Video is dropped and the audio is written as 16 kHz pcm_s16le WAV, overwriting
                // any existing file. ProcessSynchronously blocks until FFmpeg exits.
                FFMpegCore.FFMpegArguments.FromFileInput(_task.FilePath)
                .OutputToFile(_task.GetVoicePath(), true, options =>
                    options
                    .DisableChannel(FFMpegCore.Enums.Channel.Video)
                    .WithAudioSamplingRate(16000)
                    .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                    .WithAudioCodec("pcm_s16le")
               ).ProcessSynchronously();



            }
            catch (Exception ex)
            {
                Furion.Logging.Log.Error("TaskInfo_ExtractAudioError", ex);
                throw new TaskException(L.Text["TaskInfo_ExtractAudioError"], true, ex);
            }


            #endregion
        }
        /// <summary>
        /// 使用插件提取声音
        /// </summary>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException"></exception>
        /// <exception cref="TaskException"></exception>
        private async Task StartExtractVoiceByPlugIn()
        {
            #region 拆分音频
            // The per-hash temporary folder holds the chunk files for this media and is deleted
            // after the merge.
            string outPath = Path.Combine(TaskCore.Config.TempPath, _task.Hash);
            if (!Directory.Exists(outPath))
            {
                Directory.CreateDirectory(outPath);
            }
            int index = 0;
            List<string> filePath = new List<string>();
            do
            {
                if (TaskCore.CancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                // The progress message carries the 1-based number of the chunk being cut.
                await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Voice_SplitFile", index + 1);
                var outPathChild = Path.Combine(outPath, $"split{index}.wav");
                int splitNumber = 10;
                //[0,10,0-20,20-30]
                TimeSpan start = TimeSpan.FromMinutes(splitNumber * index);
                index++;
                TimeSpan end = TimeSpan.FromMinutes(splitNumber * index);
                //声音解析为wav格式
                filePath.Add(outPathChild);
                FFMpegCore.FFMpegArguments.FromFileInput(_task.FilePath,
                    verifyExists: true,
                    options => options.Seek(start)
                    .EndSeek(end))
                    .OutputToFile(outPathChild, true, options =>
                                        options
                                        .DisableChannel(FFMpegCore.Enums.Channel.Video)
                                        .WithAudioSamplingRate(16000)
                                        .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                                        .WithAudioCodec("pcm_s16le")
                       ).ProcessSynchronously();
                // Chunks are 10 minutes long. For a 25-minute media file, split0 covers 0–10,
                // split1 covers 10–20 and split2 starts at 20; the loop stops there because 30 min
                // is at least 25 min.
                if (end >= _task.Duration)
                {
                    break;
                }
            } while (true);
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            #endregion
            #region 提取声音转文件
            // The small-model option chooses hdemucs_mmi; any other type (大模型) chooses htdemucs.
            var pluginVoice = new Plugin.PluginVoice(_task.VoiceExtractType == VoiceExtractType.小模型 ? "hdemucs_mmi" : "htdemucs",  async p =>
            {

                await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Voice_Ing", p.TotalProgress, p.Speed);
            });
            var outFiles = await pluginVoice.StartAsync(filePath, TaskCore.CancelToken);
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            // The concat step needs exactly one output per chunk. A different count is reported as
            // a voice separation error.
            if (outFiles.Count != filePath.Count)
            {
                throw new TaskException(L.Text["TaskInfo_Voic_Error"], true);
            }
            //转完成后合并为新的声音
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            try
            {


                // The plugin outputs are concatenated in the order returned and re-encoded to the
                // same 16 kHz PCM format at the voice path that recognition reads.
                FFMpegCore.FFMpegArguments.FromDemuxConcatInput(outFiles)
              .OutputToFile(_task.GetVoicePath(),
                  true,
                  options =>
                  {
                      options
                      .DisableChannel(FFMpegCore.Enums.Channel.Video)
                      .WithAudioSamplingRate(16000)
                      .CopyChannel(FFMpegCore.Enums.Channel.Audio)
                      .WithAudioCodec("pcm_s16le")
                      ;
                  }).ProcessSynchronously();
            }
            catch (Exception ex)
            {
                // A failure during cancellation returns quietly; StartAsync then throws
                // TaskCanceledException.
                if (TaskCore.CancelToken.IsCancellationRequested)
                {
                    return;
                }
                throw new TaskException(L.Text["TaskInfo_Voic_ErrorMerge"], true, ex);
            }
            try
            {
                // Cleanup failures only produce a warning and do not fail the task.
                CommonTools.DelFile(outPath, DateTime.Now);
            }
            catch (Exception ex)
            {
                await EngineMessageHub.MessageHubHelper.SendLog(TaskCore.Hub, LogLevel.Warning, "del file error:", ex);
                Furion.Logging.Log.Error("del file error:", ex);
            }
            #endregion
        }
        /// <summary>
        /// 校准时间轴
        /// </summary>
        private async Task StartSubtitleAlignment()
        {
            // This uses the same per-hash temporary folder as the voice chunks and passes it to
            // the alignment plugin as its working path.
            string outPath = Path.Combine(TaskCore.Config.TempPath, _task.Hash);
            if (!Directory.Exists(outPath))
            {
                Directory.CreateDirectory(outPath);
            }
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
            await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Alignment_Start");
            var pluginAlignment = new Plugin.PluginAlignment(_task, async (p) =>
            {
                await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task, "TaskInfo_Alignment_Ing", p);
            });
            try
            {
                await pluginAlignment.StartAsync(outPath, TaskCore.CancelToken);
            }
            catch (Exception ex)
            {
                // Any exception raised while cancellation is requested is reported as a
                // cancellation rather than an alignment error.
                if (TaskCore.CancelToken.IsCancellationRequested)
                {
                    throw new TaskCanceledException();
                }
                throw new TaskException(L.Text["TaskInfo_Alignment_Error"], true, ex);
            }
            if (TaskCore.CancelToken.IsCancellationRequested)
            {
                throw new TaskCanceledException();
            }
        }
    }

}
