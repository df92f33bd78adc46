/*
 * Pairs a numeric Id with a subtitle Text for the YAML prompt format.
 */
namespace Q.Subtitle.Common;

public class Prompt1Object
{
    public int Id { get; set; }
    public string Text { get; set; }
}
