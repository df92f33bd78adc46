/*
 * Lists language options; DEFAULT, declared first, is the zero default value.
 */
namespace Q.Subtitle.Common.TencentCloudSDK.Profile
{
    public enum Language
    {
        DEFAULT, EN_US, ZH_CN
    }
}
