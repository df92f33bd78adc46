namespace SubtitleConverter.Model
{
    /*
     
    0
    00:00:00,240 --> 00:00:03,900
    What is your name?
     
     
     */
    public class SubtitleItem
    {
        /// <summary>
        /// 字幕序号
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// 开始时间
        /// </summary>
        public TimeSpan Start { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        public TimeSpan? End { get; set; }
        /// <summary>
        /// 字幕内容
        /// </summary>
        public required List<string> Text { get; set; }
    }
}
