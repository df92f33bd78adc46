namespace Q.Subtitle.Common.Model
{
    /// <summary>
    /// 任务是否需要运行的请求（服务端额度检查）
    /// </summary>
    public class TaskNeedRunRequest
    {
        /// <summary>
        /// 时长（秒）
        /// </summary>
        public long Duration { get; set; }

        /// <summary>
        /// 文件hash
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// 文件名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 任务Guid
        /// </summary>
        public string TaskGuid { get; set; }

        /// <summary>
        /// 是否GPT翻译
        /// </summary>
        public bool IsGpt { get; set; }
    }

    /// <summary>
    /// 任务是否需要运行的结果
    /// </summary>
    public class TaskNeedRun
    {
        /// <summary>
        /// 需要运行
        /// </summary>
        public bool IsNeedRun { get; set; }

        /// <summary>
        /// 时间不足
        /// </summary>
        public bool IsTimeNo { get; set; }

        /// <summary>
        /// 说明
        /// </summary>
        public string Info { get; set; }
    }
}
