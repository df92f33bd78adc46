/*
 * Pairs an Index with a Val string for the JSON-array prompt format.
 */
namespace Q.Subtitle.Common;
public class Prompt2Object
{
    public int Index { get; set; }
    public string Val { get; set; }
}
