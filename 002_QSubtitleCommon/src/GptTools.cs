/*
 * Wraps subtitle lines in a numbered, object-like request string and extracts the translated lines
 * from the first choice of a chat reply.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Q.Subtitle.Common.Model;

namespace Q.Subtitle.Common;

public class GptTools
{
#region 自定义prompt数组

public static string V3_请求封装(List<string> list)
{
    int i = 1;
    string result = "";
    foreach (var item in list)
    {
        // The counter advances twice per item, so keys read '1-2', '3-4', '5-6' for three lines.
        result += $"'{i++}-{i++}':'{item.Trim()}',\n";
    }

    return @"{
    "+result.Trim()+@"
}";
}

public static List<string> V3_TryToFix(ChatServerResult result)
{
    try
    {
        string json = result.Data.Choices[0].Message.Content;
        var v3List = new List<string>();
        json = json.Replace("```json", "").Replace("```","").Replace("”\n", "\"\n").Trim();
        if (!json.StartsWith("{"))
        {
            // When prose comes before the object, the first brace pair with no nested braces is
            // taken; without a match the text is parsed unchanged.
            Regex regex = new Regex(@"\{[^{}]*\}");
            var k = regex.Match(json);
            if (k.Success)
            {
                json = k.Value;
            }
        }

        var jsonDi = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ??
                     new Dictionary<string, string>();
        foreach (var tempItem in jsonDi)
        {
            // Blank values and a lone '。' are dropped, so the list can be shorter than the number
            // of keys.
            if (!string.IsNullOrWhiteSpace(tempItem.Value) && tempItem.Value.Trim()!="。")
                v3List.Add(tempItem.Value.Trim());
        }

        return v3List;
    }
    catch (Exception e)
    {
        throw;
    }
}

#endregion
}
