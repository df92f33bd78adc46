using SubtitleConverter.Model;
using System.Text;

namespace SubtitleConverter.Converter
{
    /// <summary>
    /// Each format implements parsing and conversion; saving is shared and always writes the text
    /// from Converter.
    /// </summary>
    public abstract class SubtitleConverterBase
    {
        public abstract string Extension { get; }
        /// <summary>
        /// 从文件目录转换为SubtitleItem
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public abstract List<SubtitleItem> Parser(string path);
        /// <summary>
        /// 从文件内容转换为SubtitleItem
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        public abstract List<SubtitleItem> ParserByString(string content);
        /// <summary>
        /// 文件转换为字符串
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public abstract string Converter(List<SubtitleItem> items);

        /// <summary>
        /// Convenience overload that converts first, then writes through the string overload.
        /// </summary>
        public void SaveFile(List<SubtitleItem> items, string filePath, Encoding? encoding = null)
        {
            var str = Converter(items);
            SaveFile(filePath, str, encoding);
        }
        /// <summary>
        /// 保存文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="content"></param>
        /// <param name="encoding"></param>
        public void SaveFile(string filePath, string content, Encoding? encoding = null)
        {
            // With no encoding given, UTF-8 is written with a byte-order mark.
            if (encoding == null) encoding = new UTF8Encoding(true);  //带BOM的UTF8编码 如果要使用不带BOM的，需要用 new UTF8Encoding(false);
            // Replaces any existing file at the path.
            System.IO.File.WriteAllText(filePath, content, encoding);
        }
    }
}
