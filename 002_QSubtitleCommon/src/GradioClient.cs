/*
 * Declares a public class with no fields, properties or methods.
 */
namespace Q.Subtitle.Common;

public class GradioClient
{
}
