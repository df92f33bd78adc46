/*
 * Static generic front end. Each method creates a new converter of type T with
 * Activator.CreateInstance, so T needs a public parameterless constructor, and then passes the
 * work to that instance. The two parse methods turn a null result into an exception. Save first
 * converts the items to text and then writes it with SaveFile, where a null encoding means UTF-8
 * with a BOM.
 */
using SubtitleConverter.Converter;
using SubtitleConverter.Model;
using System.Text;

namespace SubtitleConverter
{
    public class SubtitleConverter
    {
        public static List<SubtitleItem> ParserByString<T>(string content) where T : SubtitleConverterBase
        {
            var instance=  Activator.CreateInstance<T>();
            var items = instance.ParserByString(content);
            if (items == null)
            {
                throw new Exception("字幕文件读取失败");
            }
            return items;
        }
        public static List<SubtitleItem> Parser<T>(string filePath) where T : SubtitleConverterBase
        {
            var instance = Activator.CreateInstance<T>();
            var items = instance.Parser(filePath);
            if (items == null)
            {
                throw new Exception("字幕文件读取失败");
            }
            return items;
        }
        public static string Converter<T>(List<SubtitleItem> items) where T : SubtitleConverterBase
        {
            var instance = Activator.CreateInstance<T>();
            return instance.Converter(items);
        }
        public static void Save<T>(List<SubtitleItem> items, string filePath, Encoding? encoding = null) where T : SubtitleConverterBase
        {
            var instance = Activator.CreateInstance<T>();
            var stringContent = instance.Converter(items);
            instance.SaveFile(filePath, stringContent, encoding);
        }

    }
}
