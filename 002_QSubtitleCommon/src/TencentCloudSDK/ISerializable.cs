/*
 * Declares a contract for types that can produce their own string form through Serialize.
 */
namespace Q.Subtitle.Common.TencentCloudSDK
{
    public interface ISerializable
    {
        string Serialize();
    }
}
