using SubtitleConverter.Model;
using System.Text;

namespace SubtitleConverter.Converter
{
    /// <summary>
    /// vas srt歌词转换器
    /// </summary>
    public class VasSrtSubttile : SubtitleConverterBase
    {   
        public override string Extension => ".vassrt";

        public override string Converter(List<SubtitleItem> items)
        {
            /*
             [00:01:49]	<c#fa7ffa>(make a</c> take my)</c><c#77aaff>
            [00:01:52]	<c#fa7ffa>world</c> and <c#fa7ffa>shake</c> it,)</c><c#77aaff>
             [00:01:57]	<c#fa7ffa>(make a</c> take my)</c><c#77aaff>
             [00:02:00]	<c#fa7ffa>world</c> and <c#fa7ffa>shake</c> it,)</c><c#77aaff>
             */
            var builder = new StringBuilder();
            foreach (var item in items)
            {
                // Items without End are rejected even though End is never written; only Start is
                // printed.
                if (!item.End.HasValue) throw new Exception("The Str file End argument cannot be Null");
                //  [00:30:08] 你好
                // The timestamp, a tab and the text lines, joined by a space, make one line.
                builder.AppendLine($"[{item.Start.ToString(@"hh\:mm\:ss")}]\t{string.Join(" ", item.Text)}");
            }
            return builder.ToString();
        }

        public override List<SubtitleItem> Parser(string path)
        {
            throw new NotSupportedException();
        }

        public override List<SubtitleItem> ParserByString(string content)
        {
            throw new NotSupportedException();
        }
    }
}
