/*
 * Recognizes speech on the CPU with Whisper.net, one CalcTimeInfo window at a time. A single
 * factory is built from ModelPath. Each loop builds a processor limited to the window's offset and
 * duration and streams segments from the voice file. Each segment with text is saved through
 * TaskCore.AddSubtitleAsync, progress is set from the segment's end, and _extractOffset moves
 * there, so the next window resumes after the last recognized text.
 */
using Engine.Application.Model;
using Furion.Localization;
using System;
using System.IO;
using System.Threading.Tasks;
using Whisper.net;

namespace Engine.Application.Taskmgr
{
    public class TaskRunCpu : TaskRunBase
    {
        public TaskRunCpu(TaskModel task) : base(task)
        {

        }
        /// <summary>
        /// 解析字幕
        /// </summary>
        /// <returns></returns>
        protected override async Task StartExtractSubtitleAsync()
        {
            try
            {
                using var whisperFactory = WhisperFactory.FromPath(ModelPath, new WhisperFactoryOptions { DelayInitialization = true });
                // The loop runs while any time remains. CalcTimeInfo's zero pair ends it sooner
                // once the remaining window is under 2 seconds.
                while (_extractUnfinishedTime.TotalNanoseconds > 1)
                {
                    var config = CalcTimeInfo();
                    if (config == (TimeSpan.Zero, TimeSpan.Zero))
                    {
                        break;
                    }                    
                    var whisperOption = whisperFactory.CreateBuilder()
                      .WithLanguage(_task.SourceLanguage)
                      .WithThreads(TaskCore.Config.ThreadCount)
                      .WithOffset(config.offset)
                      .WithDuration(config.runDuration);

                    #region 解析字幕
                    using var processor = whisperOption.Build();
                    // The voice file is opened afresh for each window; WithOffset and WithDuration
                    // limit recognition to that window.
                    using var fileStream = File.OpenRead(_task.GetVoicePath());
                    try
                    {
                        await foreach (var segment in processor.ProcessAsync(fileStream, TaskCore.CancelToken))
                        {
                            if (TaskCore.CancelToken.IsCancellationRequested)
                            {
                                throw new TaskCanceledException();
                            }
                            else if (!string.IsNullOrWhiteSpace(segment.Text.Trim().Trim('-')))
                            {
                                await TaskCore.AddSubtitleAsync(_task, segment);
                                // For example, a segment ending at 90 s of a 600 s media file sets
                                // Progress to 15.
                                _task.Progress = (int)(segment.End.TotalSeconds / _task.Duration.TotalSeconds * 100);
                                await EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);
                                _extractOffset = segment.End;
                            }
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // "CPU Mode,1" marks a failure while processing a window, and "CPU Mode,2"
                        // a failure outside it, such as building the factory or processor.
                        throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "CPU Mode,1"], true, ex);
                    }
                    finally
                    {
                        await processor.DisposeAsync();
                    }
                    #endregion
                }

            }
            catch (TaskCanceledException tex)
            {
                throw tex;
            }
            catch (Exception ex)
            {                
                throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "CPU Mode,2"], true, ex);
            }
        }
    }
}
