/*
 * Turns a list of subtitle lines into a translation prompt and turns the model's reply back into a
 * list of lines, in one of two formats chosen by a version number: 4 sends numbered YAML entries
 * and 5 sends a JSON array of indexed values. An instance holds the lines and languages for
 * generating, while the parsing methods are static and work on the reply text alone. Each parser
 * first cuts the payload out of surrounding prose and code fences, then deserializes it and
 * returns the texts in the reply's order.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Q.Subtitle.Common;

public class PromptManage
{
    private readonly List<string> _items;
    private readonly string _from;
    private readonly string _to;

    /// <summary>
    /// Keeps the caller's list itself, not a copy, so later changes to it show up in the prompts.
    /// from is the source language and to is the target.
    /// </summary>
    public PromptManage(List<string> items, string from, string to)
    {
        this._items = items;
        this._from = from;
        this._to = to;
    }

    public static void PromptTest()
    {
        // Feeds PromptParse2 a sample reply with prose around a fenced JSON array and discards the
        // result.
        PromptParse2(" 根据您的要求，我将提供翻译后的JSON字符串。请注意，翻译可能不完全准确，因为翻译需要考虑上下文和语境。以下是翻译后的JSON字符串：\n\n```json\n[\n  {\"Index\":0,\"Val\":\"我\"},\n  {\"Index\":1,\"Val\":\"真的没有浮起来\"},\n  {\"Index\":2,\"Val\":\"在主人的那里\"},\n  {\"Index\":3,\"Val\":\"还能出来吧\"},\n  {\"Index\":4,\"Val\":\"嗯，嗯\"},\n  {\"Index\":5,\"Val\":\"应该在中间发光意识\"},\n  {\"Index\":6,\"Val\":\"从你那里挤出来一滴也不要出来\"\n}\n```\n\n请注意，翻译可能需要根据上下文进行调整，以确保翻译的准确性和流畅性。如果您有特定的上下文或需要更准确的翻译，请提供更多信息。");

    }


    /// <summary>
    /// 生成提示
    /// </summary>
    /// <param name="ver"></param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    public PromptMessage PromptGenerate(int ver)
    {
        // Version 4 builds the YAML prompt and 5 the JSON one; pass the same number to PromptParse
        // so the reply is read in the matching format.
        if (ver == 4) return PromptGenerate1();
        else if (ver == 5) return PromptGenerate2();
        else throw new NotSupportedException(); //原始版本
    }

    /// <summary>
    /// 解析返回结果
    /// </summary>
    /// <param name="content"></param>
    /// <param name="ver"></param>
    /// <returns></returns>
    /// <exception cref="NotSupportedException"></exception>
    public static List<string> PromptParse(string content, int ver)
    {
        if (ver == 4) return PromptParse1(content);
        else if (ver == 5) return PromptParse2(content);
        else throw new NotSupportedException(); //原始版本
    }

    /// <summary>
    /// 提示词1
    /// </summary>
    /// <returns></returns>
    public PromptMessage PromptGenerate1()
    {
        // The lowercase naming convention writes the properties as id and text, the keys that the
        // prompt wording and PromptParse1 rely on.
        ISerializer serializer = new SerializerBuilder().WithNamingConvention(LowerCaseNamingConvention.Instance)
            .Build();
        List<Prompt1Object> objectlst = new List<Prompt1Object>();
        for (int i = 0; i < _items.Count; i++)
        {
            // Ids start at 1, so three lines become entries with ids 1, 2 and 3.
            objectlst.Add(new Prompt1Object() { Id = i + 1, Text = _items[i] });
        }

        string prompt = $"""
                         You will be translating all "text" fields of a set of YAML-formatted video subtitles into {_to}. Here are the original subtitles in YAML format:

                         <yaml_subtitles>
                         {serializer.Serialize(objectlst).Trim()}
                         </yaml_subtitles>

                         Please translate ONLY the "text" field of each subtitle entry into {_to}. Do not translate or change the "id" fields.

                         Ensure that the number of translated subtitles you return matches the number of subtitles in the original YAML file. Each subtitle entry should have a unique 'id' field and a 'text' field containing the {_to} translation.

                         Please return the translated YAML directly without wrapping <yaml> tag or include any additional information.

                         """;

        return new PromptMessage() { System = null, User = prompt };
    }

    /// <summary>
    /// 清理失效字符
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    public static string Fix1(string content)
    {
        if (content.Contains("```yaml"))
        {
            int startIndex = content.IndexOf("```yaml");
            // Seven is the length of the opening fence marker, so everything up to and including
            // it is cut.
            content = content.Remove(0, startIndex + 7);
            int endIndex = content.IndexOf("```");
            // A closing fence at position 0 is left here and removed by the later Replace.
            if (endIndex > 0)
            {
                content = content.Remove(endIndex);
            }
            
        }
        // The check matches either tag; 16 below is the length of the opening tag, and an opening
        // tag at position 0 is not cut here.
        if (content.Contains("yaml_subtitles>"))
        {
            int startIndex = content.IndexOf("<yaml_subtitles>");
            if (startIndex > 0)
            {
                content = content.Remove(0, startIndex + 16);
            }
            int endIndex = content.IndexOf("</yaml_subtitles>");
            if (endIndex > 0)
            {
                content = content.Remove(endIndex);
            }
        }
        // Restores a missing colon after an indented text key, collapses blank lines and drops
        // stray fences before the first entry is searched for.
        content=content.Trim().Replace("  text\n", "  text:\n").Replace("\n\n", "\n").Replace("```","").Trim();
        if (content.StartsWith("- id"))
        {
            return content;
        }
        
        // Prose before the first '- id' is cut; if no entry marker exists, IndexOf gives -1 and
        // Remove throws ArgumentOutOfRangeException.
        int finalIndex = content.IndexOf("- id");
        content = content.Remove(0, finalIndex);
        
        return content;
    }

    /// <summary>
    /// 结果解析
    /// </summary>
    /// <param name="content"></param>
    /// <returns></returns>
    public static List<string> PromptParse1(string content)
    {
        content = Fix1(content);
        // Extra keys in the reply are ignored, and ids are not checked against the request.
        var data = new DeserializerBuilder().WithNamingConvention(LowerCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build().Deserialize<List<Prompt1Object>>(content);
        return data.Select(i => i.Text).ToList();
    }

    public string PromptFix1(string content)
    {
        return content;
    }


    /// <summary>
    /// 提示词2
    /// </summary>
    /// <returns></returns>
    public PromptMessage PromptGenerate2()
    {
        int index = 0;
        // index is incremented inside Select while the array is serialized, giving 0, 1, 2 for
        // three lines; the quote swap turns every double quote, those inside values too, into a
        // single quote.
        string prompt = $@"#需求:
这是一个电影的字幕json,把Val内容从{_from}翻译成{_to}。你可以合并翻译，但是请保留第一句话的序号.
翻译完成后，按原格式输出包含{_items.Count()}项内容的JSON字符串。

#JSON
{JsonConvert.SerializeObject(_items.Select(i => new Prompt2Object() { Val = i, Index = index++ })).Replace("\"", "'")}";

        return new PromptMessage() { System = null, User = prompt };
    }


    public static List<string> PromptParse2(string text)
    {
        if (text.Contains("```json"))
        {
            // Everything through the opening fence is dropped, and text from a closing fence
            // onward is cut off.
            int index = text.IndexOf("```json");
            text = text.Remove(0, index + 7);
            //去除结尾的```
            int indexnew = text.IndexOf("```");
            if (indexnew >= 0)
            {
                text = text.Remove(indexnew);
            }
        }

        text = text.Trim();


        // Removes leftover fences and turns a curly closing quote at a line end into a straight
        // one so the JSON can parse.
        text = text.Replace("```json", "").Replace("```", "").Replace("”\n", "\"\n").Trim();


        // 使用正则表达式提取中括号内的JSON数组部分
        text = ExtractJSON(text);
        List<string> v2List = new List<string>();
        // Items keep the reply's order; Index values do not reorder them, and a merged reply can
        // hold fewer items than were sent.
        var jsonDi = JsonConvert.DeserializeObject<List<Prompt2Object>>(text) ?? new List<Prompt2Object>();
        foreach (var tempItem in jsonDi)
        {
            v2List.Add(tempItem.Val.Trim());
        }

        return v2List;
    }

    public static string ExtractJSON(string text)
    {
        // 检查输入文本是否已经是纯净的JSON数组格式
        if (text.StartsWith("[") && text.EndsWith("]"))
        {
            return text; // 文本已经是纯净的数组格式，直接返回
        }

        // 使用正则表达式匹配并提取中括号内的JSON数组部分
        string pattern = @"\[[\s\S]*\]";
        // The match runs from the first '[' to the last ']', so a bracket inside a value stays in
        // the array. If nothing matches, the text is returned as is and the deserializer reports
        // the error.
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (match.Success)
        {
            return match.Value; // 返回找到的第一个匹配项
        }

        return text; // 如果没有匹配项，则返回原文本
    }
}
