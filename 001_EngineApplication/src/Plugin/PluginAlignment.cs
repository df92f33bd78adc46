/*
 * Aligns a task's source subtitles to its audio. It runs an external alignment executable and maps
 * the timed text segments it prints back onto the subtitles. StartAsync writes the source
 * subtitles to temp.srt in the work folder and calls the blocking Run with that file, the task's
 * voice path, its source language and the model folder. It then passes the parsed segment list to
 * HandleResults and pushes the updated subtitles through the message hub. The cancellation token
 * is stored in a field by StartAsync, and Run's output handlers read it, so it must be set before
 * Run for cancellation to kill the child.
 */
using Engine.Application.EngineMessageHub;
using Engine.Application.Model;
using Engine.Application.Taskmgr;
using Furion;
using Furion.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Engine.Application.Plugin
{
   public class PluginAlignment
    {
        string _modelPath;
        string _pluginPath;
        TaskModel _task;
        Action<string>? _onProgress;

        CancellationToken _CancellationToken;

        /// <summary>
        /// The plugin folder is ModelDir/plugin/alignment, with the model in a model subfolder;
        /// TaskCore.Config is dereferenced here, so it must already be loaded.
        /// </summary>
        public PluginAlignment(TaskModel task, Action<string>? onProgress )
        {
            _pluginPath = Path.Combine(TaskCore.Config!.ModelDir, "plugin", "alignment");
            _modelPath = Path.Combine(_pluginPath, "model");

            _task = task;

            _onProgress = onProgress;
        }               

        //阻塞线程
        public List<AnalysisReturn>? Run(string srtPath, string audioPath, string language, string modelPath)
        {
            // Run blocks until the child exits and returns the last result line parsed, or null
            // when no such line arrived.
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
            List<AnalysisReturn>? res = null;
            Exception? ex = null;
            using (Process pro = new Process())
            {
                // Because arguments go through ArgumentList, each path reaches the child as one
                // argument even when it contains spaces.
                pro.StartInfo.FileName = Path.Combine(_pluginPath, "main.exe");
                pro.StartInfo.ArgumentList.Add("--srt");
                pro.StartInfo.ArgumentList.Add(srtPath);
                pro.StartInfo.ArgumentList.Add("--audio");
                pro.StartInfo.ArgumentList.Add(audioPath);
                pro.StartInfo.ArgumentList.Add("--lan");
                pro.StartInfo.ArgumentList.Add(language);
                pro.StartInfo.ArgumentList.Add("--model");
                pro.StartInfo.ArgumentList.Add(modelPath);

                pro.StartInfo.CreateNoWindow = true;
                pro.StartInfo.UseShellExecute = false;
                // Output and error must be redirected for the DataReceived handlers and the
                // BeginOutputReadLine and BeginErrorReadLine calls to work.
                pro.StartInfo.RedirectStandardInput = true;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardError = true;

                Log.Error("path:" + Path.Combine(_pluginPath, "main.exe"));
                Log.Error("path2:" + string.Join(" ", pro.StartInfo.ArgumentList));

                pro.OutputDataReceived += (object s, DataReceivedEventArgs e) =>
                {

                    // Cancellation is checked per output line, so it only takes effect when the
                    // child writes something; Kill(true) also ends the child's own subprocesses.
                    if (_CancellationToken.IsCancellationRequested)
                    {
                        pro.Kill(true);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(e.Data))
                    {
                        return;
                    }

                    // The result is one line written as a Python-style list of dicts; Json.NET
                    // accepts its single-quoted strings, and a later such line replaces an earlier
                    // one.
                    if (e.Data.StartsWith("[{'s"))
                    {
                        res = JsonConvert.DeserializeObject<List<AnalysisReturn>>(e.Data);
                    }

                      
                    if (e.Data.StartsWith("Progress:"))
                    {
                        // A line such as "Progress: 45%..." reaches the callback as " 45%", with
                        // the leading space kept.
                        var pstr = e.Data.Replace("Progress:", "").Replace("...","");
                        _onProgress?.Invoke(pstr);                       
                    }

                    Log.Error("data:" + e.Data);

                };
                pro.ErrorDataReceived += (object s, DataReceivedEventArgs e) =>
                {

                    if (_CancellationToken.IsCancellationRequested)
                    {
                        pro.Kill(true);
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(e.Data))
                    {
                        return;
                    }

                    Log.Error("error:" + e.Data);
                };

                //运行命令行程序
                pro.Start();
                // Both streams are read asynchronously so neither pipe can fill and stall the
                // child, and WaitForExit without a timeout also waits for these handlers to
                // finish, so res is final afterwards.
                pro.BeginOutputReadLine();
                pro.BeginErrorReadLine();
                pro.WaitForExit();
                pro.Close();

                if (ex != null)
                {
                    throw ex;
                }
                return res;
            }
        }


        public async Task StartAsync(string workPath,CancellationToken token)
        {
            await Task.Delay(1);

            _CancellationToken = token;

            // A leftover temp.srt from an earlier run is removed before it is regenerated from the
            // source subtitles.
            string tmpPath = Path.Combine(workPath, "temp.srt");
            if (File.Exists(tmpPath))
            {
                File.Delete(tmpPath);
            }

            SubtitleGenerate g = new SubtitleGenerate(_task);
            g.SaveSrt(tmpPath,GenerateSubtitleType.源字幕);

            var list = Run(tmpPath, _task.GetVoicePath(), _task.SourceLanguage, _modelPath);
            
            // On cancellation the method returns without touching the subtitles, even if a partial
            // list came back.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Null means no result line was printed, for example because the child failed or was
            // killed.
            if (list == null)
            {
                throw new TaskException(Furion.Localization.L.Text["TaskInfo_Alignment_Error_Result"],true, null, "list == null");
            }

            HandleResults(list);
            // The whole ShowSubtitles list is sent once after alignment, not each changed
            // subtitle.
            await MessageHubHelper.SendAddAlignmentSubtitleAsync(TaskCore.Hub,_task.ShowSubtitles);
        }

        /// <summary>
        /// Subtitles and segments are walked in order with one shared cursor. A subtitle's start is
        /// its first segment's start, and segments are joined until their normalized text equals
        /// the subtitle's; the last segment used gives the end. Normalizing removes the space after
        /// ?, !, . and , and trims, so subtitle "Hi, there." becomes "Hi,there." and matches
        /// segments "Hi," plus "there.". The method throws TaskException when segments run out or
        /// the joined text is already longer than the subtitle.
        /// </summary>
        public void HandleResults(List<AnalysisReturn> list)
        {
            int index = 0;
            for (int i = 0; i < _task.ShowSubtitles.Count; i++)
            {
                // Earlier subtitles may have used up every segment, which fails the alignment too.
                if (index >= list.Count)
                {
                    throw new TaskException(Furion.Localization.L.Text["TaskInfo_Alignment_Error_Result"], true, null, $"{_task.ShowSubtitles[i].Result}|");
                }
                _task.ShowSubtitles[i].AlignmentStartTime = TimeSpan.FromSeconds(list[index].Start);

                var subtitleText = _task.ShowSubtitles[i].OriginalText.Replace("? ","?").Replace("! ","!").Replace(". ",".").Replace(", ",",").Trim();
                var segmentText = list[index].Text.Replace("? ", "?").Replace("! ", "!").Replace(". ", ".").Replace(", ", ",").Trim();
                while (subtitleText != segmentText)
                {
                    index++;
                    // The length test runs before the next segment is appended; once the joined
                    // text is longer than the subtitle, adding more can never make them equal.
                    if (index >= list.Count || segmentText.Length > subtitleText.Length )
                    {
                        throw new TaskException(Furion.Localization.L.Text["TaskInfo_Alignment_Error_Result"], true,null,$"{_task.ShowSubtitles[i].Result}|{segmentText}");
                    }

                    segmentText += list[index].Text.Replace("? ", "?").Replace("! ", "!").Replace(". ", ".").Replace(", ", ",").Trim();
                }

                _task.ShowSubtitles[i].AlignmentEndTime = TimeSpan.FromSeconds(list[index].End);
                // The cursor moves past the last consumed segment so the next subtitle starts on a
                // fresh one.
                index++;
            }
        }
    }

    /// <summary>
    /// One timed segment from the child's JSON; Start and End are seconds, converted with
    /// TimeSpan.FromSeconds.
    /// </summary>
    public class AnalysisReturn
    {
        public float Start { get; set; }//开始时间
        public float End { get; set; }//结束时间

        public string Text { get; set; }//文本内容

    }

}
