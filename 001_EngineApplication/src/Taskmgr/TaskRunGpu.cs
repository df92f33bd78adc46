/*
 * Runs the same windowed recognition as the CPU runner through a GPUEngine created once. That
 * engine gets the language, thread count, voice file, model path, a result callback, the cancel
 * token and the configured GPU name. Each loop takes a window from CalcTimeInfo and calls
 * gpu.Start for it. The callback turns each result into a SegmentData, saves it, updates Progress
 * and moves _extractOffset to its end.
 */
using Engine.Application.Model;
using Furion.Localization;
using System;
using System.Threading.Tasks;

namespace Engine.Application.Taskmgr
{
    public class TaskRunGpu : TaskRunBase
    {
        public TaskRunGpu(TaskModel task) : base(task)
        {
        }


        protected override async Task StartExtractSubtitleAsync()
        {
            try
            {
                await Task.Delay(10);
                using var gpu = new GPUEngine(_task.SourceLanguage, TaskCore.Config.ThreadCount, _task.GetVoicePath(), ModelPath
                    ,async (data) =>
                    {
                        // Text that is only whitespace or dashes after trimming is ignored and
                        // never saved.
                        var text = data.text.Trim().Trim('-');
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            return;
                        }
                        // Only text, times and language are carried; the remaining numeric fields
                        // are passed as zero and the token list empty.
                        var segment = new Whisper.net.SegmentData(text, data.time.begin, data.time.end,0,0,0,0,_task.SourceLanguage,[]);
                        await TaskCore.AddSubtitleAsync(_task, segment);
                        _task.Progress = (int)(segment.End.TotalSeconds / _task.Duration.TotalSeconds * 100);
                        _extractOffset = segment.End;
                        await  EngineMessageHub.MessageHubHelper.SendTaskUpdateAsync(TaskCore.Hub, _task);
                    },
                     TaskCore.CancelToken, TaskCore.Config.GpuName);
                // The loop stops once at most 1 second remains. CalcTimeInfo also refuses windows
                // under 2 seconds.
                while (_extractUnfinishedTime.TotalSeconds > 1)
                {
                    if (TaskCore.CancelToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException();
                    }
                    var config = CalcTimeInfo();
                    if (config == (TimeSpan.Zero, TimeSpan.Zero))
                    {
                        break;
                    }
                    
                    try
                    {
                        gpu.Start(config.offset, config.runDuration);

                    }
                    catch(TaskCanceledException tex)
                    {
                        throw tex;
                    }
                    catch (Exception ex)
                    {
                        // "GPU Mode,1" marks a failure while starting a window, and "GPU Mode,2" a
                        // failure elsewhere, such as creating the engine.
                        throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "GPU Mode,1"], true, ex);
                    }

                }
                
            }
            catch (TaskCanceledException tex)
            {
                throw tex;
            }
            catch (Exception ex)
            {
                throw new TaskException(L.Text["TaskInfo_ExtractSubtitleError", "GPU Mode,2"], true, ex);
            }
        }
    }
}
