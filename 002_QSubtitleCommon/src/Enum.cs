/*
 * Declares an internal class named Enum that has no members.
 */
namespace Q.Subtitle.Common;

internal class Enum
{
}
