namespace Q.Subtitle.Common
{
    /// <summary>
    /// GetString uses only these property names, as keys into the LangEN and LangZH resources, and
    /// never reads their values. Renaming a property without renaming its resource entry makes
    /// GetString return the bare name. Each summary gives the Chinese text.
    /// </summary>
    public class LanguageResource
    {
        /// <summary>
        ///    字幕    
        /// </summary>
        public string Subtitle { get; set; }

        /// <summary>
        ///     选择文件        
        /// </summary>
        public string ChooseFile { get; set; }

        /// <summary>
        ///     登录        
        /// </summary>
        public string Login { get; set; }

        /// <summary>
        ///     开通试用        
        /// </summary>
        public string Register { get; set; }

        /// <summary>
        ///     会员续费        
        /// </summary>
        public string Renew { get; set; }

        /// <summary>
        ///     版本升级        
        /// </summary>
        public string Upgrade { get; set; }

        /// <summary>
        ///     切换字幕识别的语言        
        /// </summary>
        public string Languages { get; set; }

        /// <summary>
        ///     文件列表        
        /// </summary>
        public string FileList { get; set; }

        /// <summary>
        ///     视频预览        
        /// </summary>
        public string VideoPreview { get; set; }

        /// <summary>
        ///     没有数据        
        /// </summary>
        public string NoData { get; set; }

        /// <summary>
        ///     编辑        
        /// </summary>
        public string Edit { get; set; }

        /// <summary>
        ///     预览        
        /// </summary>
        public string Preview { get; set; }

        /// <summary>
        ///     原本语言        
        /// </summary>
        public string OriginalLanguage { get; set; }

        /// <summary>
        ///     目标语言        
        /// </summary>
        public string TargetLanguage { get; set; }

        /// <summary>
        ///     开始        
        /// </summary>
        public string Start { get; set; }

        /// <summary>
        ///     停止        
        /// </summary>
        public string Stop { get; set; }

        /// <summary>
        ///     中文        
        /// </summary>
        public string Chinese { get; set; }

        /// <summary>
        ///     英语        
        /// </summary>
        public string English { get; set; }

        /// <summary>
        ///     有效期        
        /// </summary>
        public string MaturityTime { get; set; }

        /// <summary>
        ///     文件名        
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        ///     状态        
        /// </summary>
        public string State { get; set; }

        /// <summary>
        ///     说明        
        /// </summary>
        public string Information { get; set; }

        /// <summary>
        ///     如果你没有账号：请点击注册按钮成为VIP大会员       
        /// </summary>
        public string IfYouDontHaveAccountPlease { get; set; }

        /// <summary>
        ///     点击这里        
        /// </summary>
        public string ClickHereTo { get; set; }

        /// <summary>
        ///     注册        
        /// </summary>
        public string SignUp { get; set; }

        /// <summary>
        ///     已有账号：您可以直接点击下面的按钮支付或者登录按钮来立即创建字幕  
        /// </summary>
        public string HaveAaccountYouCan { get; set; }

        /// <summary>
        ///     立即支付        
        /// </summary>
        public string Pay { get; set; }

        /// <summary>
        ///     配置        
        /// </summary>
        public string Configure { get; set; }

        /// <summary>
        ///     线程数        
        /// </summary>
        public string ThreadCount { get; set; }

        /// <summary>
        ///     模型        
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        ///     保存        
        /// </summary>
        public string Save { get; set; }

        /// <summary>
        ///     生成原语言        
        /// </summary>
        public string GeneratingSource { get; set; }

        /// <summary>
        ///     生成目标语言        
        /// </summary>
        public string GeneratingTarget { get; set; }

        /// <summary>
        ///     生成多语言        
        /// </summary>
        public string GenerateMultilingual { get; set; }

        /// <summary>
        ///     客服邮箱       
        /// </summary>
        public string CustomerServiceEmail { get; set; }

        /// <summary>
        ///     月价格        
        /// </summary>
        public string PerMonthPrice { get; set; }

        /// <summary>
        ///     模型配置        
        /// </summary>
        public string ModelConfiguration { get; set; }

        /// <summary>
        ///     请选择你要识别的字幕语言        
        /// </summary>
        public string SelectSubtitleLanguage { get; set; }

        /// <summary>
        ///     移除        
        /// </summary>
        public string Delete { get; set; }

        /// <summary>
        ///     线程多少影响任务完成速度        
        /// </summary>
        public string UseSeveralThreadsForTasks { get; set; }

        /// <summary>
        ///     值越大，线程约多，电脑CPU镇满二多人       
        /// </summary>
        public string LargerNumberHigherCPU { get; set; }

        /// <summary>
        ///     电脑最大值        
        /// </summary>
        public string ComputerMaximum { get; set; }

        /// <summary>
        ///    片段数量    
        /// </summary>
        public string Count { get; set; }

        /// <summary>
        ///     值越大，字幕越剔进        
        /// </summary>
        public string LargerMoreAccurate { get; set; }

        /// <summary>
        ///     开始时间        
        /// </summary>
        public string StartTime { get; set; }

        /// <summary>
        ///     结束时间        
        /// </summary>
        public string EndTime { get; set; }

        /// <summary>
        ///     字幕结果        
        /// </summary>
        public string SubtitleResults { get; set; }

        /// <summary>
        ///     说明信息        
        /// </summary>
        public string Bulletins { get; set; }

        /// <summary>
        ///    暂停    
        /// </summary>
        public string Pause { get; set; }

        /// <summary>
        ///     基础        
        /// </summary>
        public string Base { get; set; }

        /// <summary>
        ///    剩余可用时长：    
        /// </summary>
        public string RemainingHoursOfUse { get; set; }

        /// <summary>
        ///     分钟       
        /// </summary>
        public string Minutes { get; set; }

        /// <summary>
        ///     增加小时        
        /// </summary>
        public string IncreasedHours { get; set; }

        /// <summary>
        ///     高级        
        /// </summary>
        public string Advanced { get; set; }

        /// <summary>
        ///     开启人声检测        
        /// </summary>
        public string TurnOnVocalDetection { get; set; }

        /// <summary>
        ///     是否切片人声的内容        
        /// </summary>
        public string WhetherOrNotSwitchVocal { get; set; }

        /// <summary>
        ///     默认关闭        
        /// </summary>
        public string DefaultClosure { get; set; }

        /// <summary>
        ///     默认开启        
        /// </summary>
        public string DefaultEnabled { get; set; }

        /// <summary>
        ///    开启 
        /// </summary>
        public string SwitchOn { get; set; }

        /// <summary>
        ///    关闭 
        /// </summary>
        public string SwitchOff { get; set; }

        /// <summary>
        ///     模型参数        
        /// </summary>
        public string ModelParameter { get; set; }

        /// <summary>
        ///     默认        
        /// </summary>
        public string Default { get; set; }

        /// <summary>
        ///     人声分割的长度        
        /// </summary>
        public string SegmentationTime { get; set; }

        /// <summary>
        ///     可信度        
        /// </summary>
        public string ConfidenceLevel { get; set; }

        /// <summary>
        ///     刷新        
        /// </summary>
        public string Refresh { get; set; }

        /// <summary>
        ///     注意        
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        ///     可用内存小于4G可能导致程序卡顿闪退，甚至运行失败
        /// </summary>
        public string AvailableMemoryLess { get; set; }

        /// <summary>
        ///     很多视频会默认开启人声检测，这里关闭并检查下面的选项能增强应用的流程性请你务必阅读说明
        /// </summary>
        public string ImportantTheProgrammeNeedsUpdated { get; set; }

        /// <summary>
        ///     实时字幕        
        /// </summary>
        public string SubtitleEditing { get; set; }

        /// <summary>
        ///     登录成功        
        /// </summary>
        public string LoginSuccessful { get; set; }

        /// <summary>
        ///     5秒后自动关闭        
        /// </summary>
        public string AutoOff5Seconds { get; set; }

        /// <summary>
        ///     身份失效请重新登录 
        /// </summary>
        public string IdentityInvalidLogAgain { get; set; }

        /// <summary>
        ///     获取中..       
        /// </summary>
        public string InAcquisition { get; set; }

        /// <summary>
        ///     获取失败        
        /// </summary>
        public string FailedGet { get; set; }

        /// <summary>
        ///     PayPal支付1小时内完成，会员自动开通       
        /// </summary>
        public string PaypalPayment1Hour { get; set; }

        /// <summary>
        ///     之后5分钟内查看账号情况       
        /// </summary>
        public string Automatically5MinutesPayment { get; set; }

        /// <summary>
        ///     任务完成        
        /// </summary>
        public string TaskAccomplished { get; set; }

        /// <summary>
        ///     文件已保存到原始文件目录        
        /// </summary>
        public string FilesSavedDirectory { get; set; }

        /// <summary>
        ///     重新生成字幕        
        /// </summary>
        public string ReGenerationSubtitle { get; set; }

        /// <summary>
        ///     重试翻译不准确       
        /// </summary>
        public string RetryIncorrectTranslations { get; set; }

        /// <summary>
        ///     支持断点        
        /// </summary>
        public string ResumeBreak { get; set; }

        /// <summary>
        ///     点击开始接着继续上次的任务       
        /// </summary>
        public string ClickStartContinue { get; set; }

        /// <summary>
        ///     已经生成        
        /// </summary>
        public string AlreadyGenerated { get; set; }

        /// <summary>
        ///     条字幕       
        /// </summary>
        public string Subtitles { get; set; }

        /// <summary>
        ///     错误        
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        ///     检测不到Ai模型       
        /// </summary>
        public string NoAIModelsDetected { get; set; }

        /// <summary>
        ///     去官网下载        
        /// </summary>
        public string GoToOfficialDownload { get; set; }

        /// <summary>
        ///     加载信息        
        /// </summary>
        public string LoadingInformation { get; set; }

        /// <summary>
        ///    提取文件声音中    
        /// </summary>
        public string ExtractingFileAudio { get; set; }

        /// <summary>
        ///     已停止        
        /// </summary>
        public string Stopped { get; set; }

        /// <summary>
        ///    开始提取字幕    
        /// </summary>
        public string StartExtractingSubtitles { get; set; }

        /// <summary>
        ///     提取字幕错误        
        /// </summary>
        public string ErrorExtractingSubtitles { get; set; }

        /// <summary>
        ///     完        
        /// </summary>
        public string Accomplish { get; set; }

        /// <summary>
        ///     时长        
        /// </summary>
        public string Duration { get; set; }

        /// <summary>
        ///    人工终止    
        /// </summary>
        public string ManualStop { get; set; }

        /// <summary>
        ///     仅支持已完成任务重新生成字幕进行断点续生      
        /// </summary>
        public string OnlyCompletedTasksRegenerate { get; set; }

        /// <summary>
        ///     选择视频文件        
        /// </summary>
        public string SelectVideoFile { get; set; }

        /// <summary>
        ///     字幕翻译存在错误        
        /// </summary>
        public string SubtitleTranslationErrors { get; set; }

        /// <summary>
        ///     重试间会覆盖上次的字幕文件，请注意保存数据        
        /// </summary>
        public string OverwritePreviousSubtitleFile { get; set; }

        /// <summary>
        ///     重试翻译存在错误       
        /// </summary>
        public string RetryingFailedTranslations { get; set; }

        /// <summary>
        ///     持续开发中..      
        /// </summary>
        public string Developing { get; set; }
    }
}
