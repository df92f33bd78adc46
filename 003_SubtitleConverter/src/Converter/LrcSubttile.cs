/*
 * Turns subtitle items into LRC lyric text, one "[mm:ss.xx] text" line per item, with the time
 * built by LRCTimeFormat. Reading LRC is not supported, so both parse methods throw
 * NotSupportedException.
 */
using SubtitleConverter.Model;
using System.Text;

namespace SubtitleConverter.Converter
{
    public class LrcSubttile : SubtitleConverterBase
    {
        public override string Extension => ".lrc";

        public override string Converter(List<SubtitleItem> items)
        {
            var builder = new StringBuilder();
            foreach (var item in items)
            {
                // Several text lines are joined with a literal backslash and n rather than a line
                // break, so each item stays on one output line.
                builder.AppendLine($"{LRCTimeFormat(item.Start)} {string.Join("\\n", item.Text)}");
            }
            return builder.ToString();
        }

        public override List<SubtitleItem> Parser(string filePath)
        {
            throw new NotSupportedException();
        }

        public override List<SubtitleItem> ParserByString(string content)
        {
            throw new NotSupportedException();
        }
        private string LRCTimeFormat(TimeSpan timeSpan)
        {
            // lrs 的时间格式 ，转换为分.秒 制  如 9分30秒 => 9:30 30秒=>0:30
            string strLrcTime = "[";
            // Hours fold into minutes and seconds are left out here; for example, 1 h 5 min 7.389
            // s gives 65 minutes and the output "[65:07.38]".
            double totalMinutes = new TimeSpan(timeSpan.Hours, timeSpan.Minutes,0).TotalMinutes;
            if (totalMinutes < 10)
            {
                strLrcTime += totalMinutes.ToString("00");
            }
            else
            {
                strLrcTime += totalMinutes.ToString();
            }

            // Hundredths come from cutting the three-digit milliseconds to two characters, so 389
            // ms gives "38", which truncates rather than rounds.
            strLrcTime +=  $":{timeSpan.Seconds.ToString("00")}.{timeSpan.Milliseconds.ToString("000").Substring(0, 2)}]" ;
            return strLrcTime;
        }
    }
}
