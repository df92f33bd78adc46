namespace Q.Subtitle.Common.Model
{
    /// <summary>
    /// 批量翻译请求
    /// </summary>
    public class TranslationListRequest
    {
        /// <summary>
        /// 源语言
        /// </summary>
        public string Form { get; set; }

        /// <summary>
        /// 目标语言
        /// </summary>
        public string To { get; set; }

        /// <summary>
        /// 待翻译文本
        /// </summary>
        public List<string> TextList { get; set; }

        /// <summary>
        /// 文件标识
        /// </summary>
        public string FileMd5 { get; set; }

        /// <summary>
        /// 是否GPT翻译
        /// </summary>
        public bool IsGpt { get; set; }

        /// <summary>
        /// 连续错误次数
        /// </summary>
        public int ErrorCount { get; set; }

        /// <summary>
        /// 翻译模型
        /// </summary>
        public string TranslateModel { get; set; }

        /// <summary>
        /// 翻译提示词
        /// </summary>
        public string TranslatePrompt { get; set; }
    }

    /// <summary>
    /// 批量翻译结果
    /// </summary>
    public class TranslationListResult
    {
        /// <summary>
        /// 成功
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// 失败时可重试
        /// </summary>
        public bool IsCanRetry { get; set; }

        /// <summary>
        /// 是否GPT翻译
        /// </summary>
        public bool IsGpt { get; set; }

        /// <summary>
        /// 结果说明，失败时为错误信息
        /// </summary>
        public string Result { get; set; }

        /// <summary>
        /// 译文，与请求顺序一致
        /// </summary>
        public List<string> ResultList { get; set; }
    }
}
