/*
 * Separates vocals from audio files by running an external voice.exe once per file, with a
 * two-stem vocals option, the chosen model name and the model repository folder. StartAsync walks
 * the file list, numbering each file through _currentIndex and _fileCount. Run blocks on the child
 * and parses progress bars from its standard error into PluginVoiceProgress reports. A file's
 * vocals path, folder/model name/file name/vocals.wav, is returned only when some progress line
 * reached 100 percent. Failure markers on standard error become an exception thrown after the
 * process exits. Cancellation is read from a stored token in the output handlers and between
 * files.
 */
using Engine.Application.Taskmgr;
using Furion.Logging;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Engine.Application.Plugin
{
    public class PluginVoice
    {
        string _modelPath;
        string _pluginPath;
        Action<PluginVoiceProgress>? _onProgress;
        /// <summary>
        /// _fileCount is the list size and _currentIndex the 1-based position of the file being
        /// processed; StartAsync sets both before each Run.
        /// </summary>
        int _fileCount = 0;
        int _currentIndex = 0;

        string _hash = "filehash";

        string _modelName = "hdemucs_mmi";

        CancellationToken _CancellationToken;
        /// <summary>
        /// The plugin folder is ModelDir/plugin/voice; modelName replaces the default and is passed
        /// to voice.exe after -n.
        /// </summary>
        public PluginVoice(string modelName, Action<PluginVoiceProgress>? onProgress)
        {
            _pluginPath = Path.Combine(TaskCore.Config!.ModelDir, "plugin", "voice");
            _modelPath = Path.Combine(_pluginPath, "model");

            _onProgress = onProgress;

            _modelName = modelName;
        }

        //阻塞线程
        string? Run(string path)
        {
            // One progress object is reused for every bar line of this file, with Count and Index
            // captured when Run starts.
            var model = new PluginVoiceProgress()
            {
                Count = _fileCount,
                Index = _currentIndex
            };


            // Since --out is the input's own folder, input C:\a\song.wav with model m gives
            // C:\a\m\song\vocals.wav.
            string dirPath = Path.GetDirectoryName(path)!;
            string pathFileName = Path.GetFileNameWithoutExtension(path);

            //\model\v1\filename\vocals.wav

            string voicePath = Path.Combine(dirPath, _modelName, pathFileName, "vocals.wav");

            // ex is set by the error handler and thrown only after the child exits, so a failure
            // line never stops the reading.
            Exception? ex = null;
            using (Process pro = new Process())
            {

                pro.StartInfo.FileName = Path.Combine(_pluginPath, "voice.exe");
                pro.StartInfo.ArgumentList.Add(path);
                pro.StartInfo.ArgumentList.Add("--two-stems=vocals");
                pro.StartInfo.ArgumentList.Add("-n");
                pro.StartInfo.ArgumentList.Add(_modelName);
                pro.StartInfo.ArgumentList.Add("--repo");
                pro.StartInfo.ArgumentList.Add(_modelPath);
                pro.StartInfo.ArgumentList.Add("--out");
                pro.StartInfo.ArgumentList.Add(dirPath);

                pro.StartInfo.CreateNoWindow = true;
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.RedirectStandardInput = true;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.RedirectStandardError = true;


                // Standard output is only logged here; progress and failures come from standard
                // error.
                pro.OutputDataReceived += (object s, DataReceivedEventArgs e) =>
                {
                    if (_CancellationToken.IsCancellationRequested)
                    {
                        pro.Kill(true);
                        return;
                    }

                    Log.Information("e:" + e.Data);
                   
                };
                pro.ErrorDataReceived += (object s, DataReceivedEventArgs e) =>
                {

                    if (_CancellationToken.IsCancellationRequested)
                    {
                        pro.Kill(true);
                        return;
                    }

                    var str = e.Data;
                    if (string.IsNullOrWhiteSpace(str))
                    {
                        return;
                    }
                    // A progress bar line contains '|' and ends in ']'.
                    if (str.Contains("|") && str.EndsWith(']'))
                    {
                        // For " 45%|###| 10/22 [00:05<00:06, 1.9s/s]", parts[0] gives 45 and Speed
                        // becomes "1.9s/s", the last space-separated token of the last part; an
                        // unparsable percent leaves pr at 0.
                        var parts = str.Split('|', StringSplitOptions.None);
                        int.TryParse(parts[0].Trim().Replace("%", ""), out var pr);

                        model.Progress = pr;
                        // With file 2 of 4 at 50 percent, cpr is 150 and TotalProgress is 150 /
                        // 400 * 100 = 37 after truncation.
                        float cpr = (_currentIndex - 1) * 100 + pr;

                        model.TotalProgress = (int)(cpr / (_fileCount * 100) * 100);
                        // IsSuccess latches once any line reports 100 and is not cleared by later
                        // lines.
                        if (model.Progress == 100)
                        {
                            model.IsSuccess = true;
                        }

                        model.Speed = parts.LastOrDefault()?.Replace("]", "").Split(" ", StringSplitOptions.None).LastOrDefault();

                        _onProgress?.Invoke(model);
                    }

                    // These texts mark a failure; when several match, ex keeps the last one.
                    if (str.Contains("is not defined") || str.Contains("module not found"))
                    {
                        Log.Error("Voice Run Error:" + str);

                        ex = new Exception("Voice Run Error1");
                    }
                    if (str.StartsWith("FATAL:"))
                    {
                        ex = new Exception("Voice Run Error2:" + str);
                        Log.Error("Voice Run Error:", ex);
                    }

                    Log.Information("e:" + e.Data);
                };

                //运行命令行程序
                pro.Start();
                pro.BeginOutputReadLine();
                pro.BeginErrorReadLine();
                pro.WaitForExit();
                pro.Close();

                if (ex != null)
                {
                    throw ex;
                }

                // Null tells StartAsync to skip the file without raising an error.
                if (model.IsSuccess)
                {
                    return voicePath;
                }

                return null;
            }
        }

        public async Task<List<string>> StartAsync(List<string> filePath, CancellationToken token)
        {
            await Task.Delay(1);
            // An empty list is rejected with ArgumentException.
            if (filePath.Count == 0)
            {
                throw new ArgumentException();
            }

            _CancellationToken = token;

            List<string> list = new List<string>();
            foreach (var path in filePath)
            {
                // Cancellation is checked between files and returns the vocals paths found so far.
                if (token.IsCancellationRequested)
                {
                    return list;
                }

                _currentIndex++;
                _fileCount = filePath.Count;

                var voicePath = Run(path);
                if(voicePath != null)
                {
                    list.Add(voicePath);
                }

            }

            return list;
        }
    }

    /// <summary>
    /// Progress is the current file's percent and TotalProgress the percent across all files. Index
    /// and Count are the 1-based file position and the total. Speed is the last token of the bar's
    /// tail.
    /// </summary>
    public class PluginVoiceProgress
    {

        public int Progress { get; set; }
        public int TotalProgress { get; set; }
        public int Index { get; set; }
        public int Count { get; set; }
        public bool IsSuccess { get; set; }

        public string? Speed { get; set; }
    }
}
