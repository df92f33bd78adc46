/*
 * Defines enums for a downloadable file's lifecycle states, goods types, payment types and
 * payment-query outcomes. Each member takes its integer value implicitly from declaration order,
 * so reordering members changes those values.
 */
namespace Q.Subtitle.Common.Model
{
    /// <summary>
    /// 释放文件状态
    /// </summary>
    public enum DownloadFileModelState
    {
        /// <summary>
        /// Each state carries its Chinese display text in a Description attribute. Stop, declared
        /// first, is value 0 and so the default.
        /// </summary>
        [System.ComponentModel.Description("未下载")]

        Stop,

        [System.ComponentModel.Description("停止中")]

        Stoping,

        [System.ComponentModel.Description("有升级")]

        NeedUpdate,

        [System.ComponentModel.Description("等待中")]

        Wait,

        [System.ComponentModel.Description("下载中")]

        Runing,

        [System.ComponentModel.Description("解压中")]

        UnZip,

        [System.ComponentModel.Description("下载完成")]

        Complete,

        [System.ComponentModel.Description("下载失败")]

        error,
    }


    /// <summary>
    /// 商品类型
    /// </summary>
    public enum GoodsType
    {
        /// <summary>
        /// These member names are C# identifiers written in Chinese.
        /// </summary>
        vas, 视频翻译
    }

    /// <summary>
    /// 支付类型
    /// </summary>
    public enum OrderTpye
    {
        微信, Paypal, Lemonsqueezy
    }

    /// <summary>
    /// 查询状态
    /// </summary>
    public enum QuerySate
    {
        继续查询, 停止查询, 支付成功
    }

}
