/*
 * Writes and reads SRT text. Converter numbers the items from 1 and prints for each one a
 * "hh:mm:ss,fff --> hh:mm:ss,fff" time line, its text lines and a blank separator. Parser reads
 * from a file and ParserByString from a string, and both run the same line-by-line state machine.
 * When there is no current item, the next non-blank line is read as its index. After that, a line
 * matching the time pattern sets Start and End, and any other line is text. An item is added once
 * one of its text lines is followed by a blank line or by the end of the input.
 */
using SubtitleConverter.Model;
using System.Text;
using System.Text.RegularExpressions;

namespace SubtitleConverter.Converter
{
    public class SrtSubttile : SubtitleConverterBase
    {
        public override string Extension => ".srt";

        public override string Converter(List<SubtitleItem> items)
        {
            var builder = new StringBuilder();
            // Numbering restarts at 1 on every call, and the items' own Index values are not
            // written.
            int index = 1;
            // An item without End makes the loop throw, so no partial text is returned and the
            // whole conversion fails.
            foreach (var item in items)
            {
                //* 序号
                //* 00:00:30,595 --> 00:00:31,310     时间轴
                // * 不常见的内容                     字符
                if (!item.End.HasValue) throw new Exception("The Str file End argument cannot be Null");
                builder.AppendLine($"{index++}");
                // The escaped format writes 30.595 s as "00:00:30,595", because SRT uses a comma
                // before the milliseconds.
                builder.Append(item.Start.ToString(@"hh\:mm\:ss\,fff"));
                builder.Append(" --> ");
                builder.Append(item.End.Value.ToString(@"hh\:mm\:ss\,fff"));
                builder.Append("\n");
                foreach (var str in item.Text)
                {
                    builder.AppendLine(str);
                }
                // This empty line separates entries, and the parsers depend on blank lines to
                // close an item.
                builder.AppendLine("");
            }

            return builder.ToString();
        }

        public override List<SubtitleItem> Parser(string filePath)
        {
            var items = new List<SubtitleItem>();
            // 分割字幕内容为单独的行  
            var lines = File.ReadAllLines(filePath);

            // Holds the entry being built; while it is null, the next non-blank line is parsed as
            // an index number.
            SubtitleItem subtitle = null;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();

                // 检查当前行是否为编号行（字幕序号）  
                if (!string.IsNullOrEmpty(line))
                {
                    // 如果当前行是字幕的序号行  
                    if (subtitle == null)
                    {
                        // int.Parse throws FormatException when the line is not an integer, for
                        // example when a text line appears where an index is expected.
                        subtitle = new SubtitleItem { Index = int.Parse(line), Text = new List<string>() };
                    }
                    else
                    {
                        // 检查当前行是否为时间戳行  
                        var timeMatch = Regex.Match(line, @"(\d\d:\d\d:\d\d,\d\d\d) --> (\d\d:\d\d:\d\d,\d\d\d)");
                        if (timeMatch.Success)
                        {
                            // Swapping the comma for a dot lets TimeSpan.Parse read "00:00:30,595"
                            // as "00:00:30.595", which is 30 seconds and 595 milliseconds.
                            string start = timeMatch.Groups[1].Value.Replace(",", ".");
                            string end = timeMatch.Groups[2].Value.Replace(",", ".");

                            // 转换为 TimeSpan  
                            subtitle.Start = TimeSpan.Parse(start);
                            subtitle.End = TimeSpan.Parse(end);
                        }
                        else
                        {
                            // 其他行则为字幕文本内容  
                            if (subtitle.Text == null)
                            {
                                subtitle.Text = new List<string>();
                            }
                            subtitle.Text.Add(line);
                            // 如果这是最后一行或者是空白行，表示这条字幕结束  
                            if (i + 1 >= lines.Length || string.IsNullOrEmpty(lines[i + 1].Trim()))
                            {
                                // Only a text line can close an entry. The entry is stored when
                                // the next line is blank or missing, and resetting to null makes
                                // the next non-blank line an index again.
                                items.Add(subtitle);
                                subtitle = null;
                            }
                        }
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Runs the same steps as Parser, but on text already in memory instead of a file.
        /// </summary>
        public override List<SubtitleItem> ParserByString(string content)
        {
            var items = new List<SubtitleItem>();  
            // 将内容按行切割  
            var lines = content.Split(new[] { '\n' });  
  
            SubtitleItem subtitle = null;  
  
            for (int i = 0; i < lines.Length; i++)  
            {  
                // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines. Trim, here and on
                // the look-ahead line, removes it, so Windows and Unix line endings parse the same
                // way.
                var line = lines[i].Trim();  

                // 检查当前行是否为编号行（字幕序号）  
                if (!string.IsNullOrEmpty(line))
                {
                    // 如果当前行是字幕的序号行  
                    if (subtitle == null)
                    {
                        subtitle = new SubtitleItem { Index = int.Parse(line), Text = new List<string>() };
                    }
                    else
                    {
                        // 检查当前行是否为时间戳行  
                        var timeMatch = Regex.Match(line, @"(\d\d:\d\d:\d\d,\d\d\d) --> (\d\d:\d\d:\d\d,\d\d\d)");
                        if (timeMatch.Success)
                        {
                            string start = timeMatch.Groups[1].Value.Replace(",", ".");
                            string end = timeMatch.Groups[2].Value.Replace(",", ".");

                            // 转换为 TimeSpan  
                            subtitle.Start = TimeSpan.Parse(start);
                            subtitle.End = TimeSpan.Parse(end);
                        }
                        else
                        {
                            // 其他行则为字幕文本内容  
                            if (subtitle.Text == null)
                            {
                                subtitle.Text = new List<string>();
                            }
                            subtitle.Text.Add(line);
                            // 如果这是最后一行或者是空白行，表示这条字幕结束  
                            if (i + 1 >= lines.Length || string.IsNullOrEmpty(lines[i + 1].Trim()))
                            {
                                items.Add(subtitle);
                                // Clearing the entry here is what lets the following block start
                                // with its index line.
                                subtitle = null;
                            }
                        }
                    }
                }
            }
            return items;
        }
    }
}
