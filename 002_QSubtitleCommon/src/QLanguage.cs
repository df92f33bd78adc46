/*
 * Keeps an English and a Chinese string for each resource key and returns the one for the current
 * language, looked up by a LanguageResource property name. Init must fill the table before
 * GetString is used, and SetLanguage picks which column is read.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Resources;

namespace Q.Subtitle.Common;
public static class QLanguage
{
    public static void Init()
    {
        ResourceManager res = new ResourceManager("Q.Subtitle.Common.Resources.LangEN", typeof(QLanguage).Assembly);
        ResourceManager res_zh =
            new ResourceManager("Q.Subtitle.Common.Resources.LangZH", typeof(QLanguage).Assembly);
        var ld = res.GetResourceSet(CultureInfo.CurrentCulture, true, true);
        foreach (System.Collections.DictionaryEntry entry in ld)
        {
            var v_en = (string)entry.Key;
            // Each key maps to [English, Chinese]; calling Init a second time makes Add throw on
            // the duplicate key.
            LanguageDI.Add(v_en, new[] { res.GetString(v_en)!, res_zh.GetString(v_en)! });
        }
    }
    private static Dictionary<string, string[]> LanguageDI = new Dictionary<string, string[]>();
    private static string CurrentLanguage = "zh";
    /// <summary>
    /// Only "zh" selects the Chinese column; any other code, such as "fr", reads English.
    /// </summary>
    private static int CurrentLanguageIndex => CurrentLanguage == "zh" ? 1 : 0;
    public static void SetLanguage(string language)
    {
        if (language == "zh-CN")
        {
            CurrentLanguage = "zh";
        }
        else if (language == "en-US")
        {
            CurrentLanguage = "en";
        }
        else
        {
            CurrentLanguage = language.ToLower();
        }
    }

    public static string GetString<T>(Expression<Func<T, string>> propertyExpression) where T : LanguageResource
    {
        if (propertyExpression == null)
            throw new ArgumentNullException();

        // For x => x.Login this yields "Login"; a body that is not a plain member access yields
        // null.
        var propertyName = (propertyExpression.Body as MemberExpression)?.Member.Name;
        if (propertyName == null)
        {
            return "NotTranslat";
        }
        if (!LanguageDI.ContainsKey(propertyName))
        {
            // A key missing from the table falls back to the property name itself.
            return propertyName;
        }
        return LanguageDI[propertyName][CurrentLanguageIndex];
    }
}
