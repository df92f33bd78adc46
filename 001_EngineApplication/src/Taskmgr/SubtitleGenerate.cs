/*
 * Writes a task's subtitles to disk as LRC and/or SRT files, for the original, translated and
 * bilingual variants, each optionally followed by an aligned copy. GenerateSubtitles picks the
 * base path, counts the selected variants and picks the formats. GenerateAndSave then builds items
 * through GenerateSubtitleItems and saves one file per variant and format. SaveSrt builds a single
 * variant and writes it to an exact path.
 */
using SubtitleConverter;
using SubtitleConverter.Converter;
using SubtitleConverter.Model;
using System.Collections.Generic;

namespace Engine.Application.Taskmgr
{
    /// <summary>
    /// 字幕导出
    /// </summary>
    public class SubtitleGenerate
    {
        private readonly Model.TaskModel _task;
        /// <summary>
        /// Set by GenerateSubtitles and read by GenerateAndSave, so GenerateAndSave is only valid
        /// after GenerateSubtitles has run.
        /// </summary>
        private string _savePath;

        public SubtitleGenerate(Model.TaskModel task)
        {
            _task = task;
        }

        /// <summary>
        /// 生成字幕
        /// </summary>
        public void GenerateSubtitles(string path = null,string fileName = null)
        {

            // The path chosen here keeps its extension, which Path.ChangeExtension later replaces
            // with the suffix and format.
            if (string.IsNullOrWhiteSpace(path))
                _savePath = _task.FilePath;
            else
                _savePath = Path.Combine(path, string.IsNullOrWhiteSpace(fileName) ? _task.FileName : fileName);
            // When exactly one variant is selected, files carry no language suffix. For example,
            // with only the translation selected, "movie.mp4" becomes "movie.srt". With original
            // "en" and translation "zh" selected, the files are "movie.en.srt" and "movie.zh.srt".
            var types = 0;
            if(_task.IsOutputLanguage) types++;
            if (_task.IsOriginalLanguage) types++;
            if (_task.IsBilingualSubtitles) types++;
            Dictionary<string, SubtitleConverterBase> generateType =
                                                        new Dictionary<string, SubtitleConverterBase>();
            // When neither LRC nor SRT is selected the dictionary stays empty and nothing is
            // written.
            if (_task.IsLRC) generateType.Add("lrc", new LrcSubttile());
            if (_task.IsSRT) generateType.Add("srt", new SrtSubttile());
            foreach (var i in generateType)
                GenerateAndSave(i.Key, types==1, i.Value);
        }

        /// <summary>
        /// 生成字幕文件
        /// </summary>
        private void GenerateAndSave(string extension, bool isSameName, SubtitleConverterBase subtitleConverter)
        {
            if (_task.IsOriginalLanguage)
            {
                var items = GenerateSubtitleItems(GenerateSubtitleType.源字幕);
                // Path.ChangeExtension replaces only the last extension, so "movie.mp4" with
                // "en.srt" becomes "movie.en.srt".
                var path = Path.ChangeExtension(_savePath,(isSameName?string.Empty:_task.SourceLanguage)+"." + extension);
                subtitleConverter.SaveFile(items, path);
                if (_task.IsSubtitleAlignment)
                {
                    items = GenerateSubtitleItems(GenerateSubtitleType.对齐后源字幕);
                    // Applied to the already suffixed path: "movie.en.srt" becomes
                    // "movie.en.alignment.srt", and "movie.srt" becomes "movie.alignment.srt".
                    path = Path.ChangeExtension(path, "alignment." + extension);
                    subtitleConverter.SaveFile(items, path);
                }
            }
            if (_task.IsOutputLanguage)
            {
                var items = GenerateSubtitleItems(GenerateSubtitleType.目标字幕);
                var path = Path.ChangeExtension(_savePath, (isSameName ? string.Empty : _task.ToLanguage) + "." + extension);
                subtitleConverter.SaveFile(items, path);
                if (_task.IsSubtitleAlignment)
                {
                    items = GenerateSubtitleItems(GenerateSubtitleType.对齐后目标字母);
                    path = Path.ChangeExtension(path, "alignment." + extension);
                    subtitleConverter.SaveFile(items, path);
                }
            }
            if (_task.IsBilingualSubtitles)
            {
                var items = GenerateSubtitleItems(GenerateSubtitleType.双语字幕);
                // The bilingual file uses the fixed suffix "all", for example "movie.all.lrc".
                var path = Path.ChangeExtension(_savePath, (isSameName ? string.Empty : "all") + "." + extension);
                subtitleConverter.SaveFile(items, path);
                if (_task.IsSubtitleAlignment)
                {
                    items = GenerateSubtitleItems(GenerateSubtitleType.对齐后双语字幕);
                    path = Path.ChangeExtension(path, "alignment." + extension);
                    subtitleConverter.SaveFile(items, path);
                }
            }
        }

        /// <summary>
        /// 生成字幕项
        /// </summary>
        /// <param name="type">字幕类型</param>
        private List<SubtitleItem> GenerateSubtitleItems(GenerateSubtitleType type)
        {
            List<SubtitleItem> items = new List<SubtitleItem>();
            switch (type)
            {
                case GenerateSubtitleType.源字幕:
                case GenerateSubtitleType.目标字幕:
                    // Every variant is built from ShowSubtitles. The source variant uses
                    // OriginalText and the target variant uses Result, one line per item.
                    foreach (var i in _task.ShowSubtitles){
                        items.Add(new SubtitleItem
                        {
                            Text = new List<string> { type == GenerateSubtitleType.源字幕 ?
                                                      i.OriginalText : i.Result },
                            End = i.EndTime,
                            Start = i.StartTime
                        });
                    }
                    break;
                case GenerateSubtitleType.对齐后源字幕:
                case GenerateSubtitleType.对齐后目标字母:
                    foreach (var i in _task.ShowSubtitles)
                    {
                        items.Add(new SubtitleItem
                        {
                            Text = new List<string> { GenerateSubtitleType.对齐后源字幕 == type ?
                                                      i.OriginalText : i.Result},
                            End = i.AlignmentEndTime.Value,
                            Start = i.AlignmentStartTime.Value
                        });
                    }
                    break;
                case GenerateSubtitleType.双语字幕:
                    foreach (var i in _task.ShowSubtitles)
                    {
                        items.Add(new SubtitleItem
                        {
                            Text = new List<string> { i.OriginalText,i.Result },
                            End = i.EndTime,
                            Start = i.StartTime
                        });
                    }
                    break;
                case GenerateSubtitleType.对齐后双语字幕:
                    foreach (var i in _task.ShowSubtitles)
                    {
                        items.Add(new SubtitleItem
                        {
                            Text = new List<string> { i.OriginalText, i.Result },
                            End = i.AlignmentEndTime,
                            Start = i.AlignmentStartTime.Value
                        });
                    }
                    break;
            }
            return items;
        }


        /// <summary>
        /// 按字幕类型保存SRT字幕文件
        /// </summary>
        public void SaveSrt(string path,GenerateSubtitleType type){
            // Uses the exact path given, with none of the suffix or extension logic of
            // GenerateAndSave.
            var items = GenerateSubtitleItems(type);
            SubtitleConverter.SubtitleConverter.Save<SrtSubttile>(items, path);
        }
    }
}
