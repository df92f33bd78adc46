/*
 * Carries a prompt's system and user text; PromptManage leaves System null.
 */
namespace Q.Subtitle.Common;

public class PromptMessage
{
    public string System { get; set; }
    public string User { get; set; }
}
