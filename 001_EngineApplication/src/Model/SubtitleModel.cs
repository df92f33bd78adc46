using System;
using System.ComponentModel.DataAnnotations;

namespace Engine.Application.Model;

/// <summary>
/// 字幕对象
/// </summary>
public class SubtitleModel
{
    /// <summary>
    /// Identifies one subtitle line of a task; TaskId holds the owning TaskModel's Id. All times
    /// are TimeSpan offsets into the media. The alignment times stay null until the timeline is
    /// aligned, so readers must fall back to StartTime and EndTime.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 文件Id
    /// </summary>
    [Display(Name = "文件ID")]
    public int TaskId { get; set; }

    /// <summary>
    /// 原文
    /// </summary>
    [Display(Name = "原文字幕")]
    public string OriginalText { get; set; }

    /// <summary>
    /// 字幕结果
    /// </summary>
    [Display(Name = "字幕结果")]
    public string Result { get; set; }

    /// <summary>
    /// 开始时间
    /// </summary>
    [Display(Name = "开始时间")]
    public TimeSpan StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    [Display(Name = "结束时间")]
    public TimeSpan EndTime { get; set; }

    /// <summary>
    /// 对齐后的开始时间
    /// </summary>
    [Display(Name = "时间轴对齐开始时间")]
    public TimeSpan? AlignmentStartTime { get; set; }

    /// <summary>
    /// 对齐后的结束时间
    /// </summary>
    [Display(Name = "时间轴对齐结束时间")]
    public TimeSpan? AlignmentEndTime { get; set; }

    /// <summary>
    /// 状态
    /// </summary>
    public SubtitleState State { get; set; }

    /// <summary>
    /// 错误次数
    /// </summary>
    public int ErrorCount { get; set; }

    /// <summary>
    /// 字幕是否翻译
    /// </summary>
    public bool IsGpt { get; set; }

    /// <summary>
    /// 记忆体补充的字幕
    /// </summary>
    public bool IsMimetic { get; set; }
}

/// <summary>
/// 字幕状态
/// </summary>
public enum SubtitleState
{
    /// <summary>
    /// 未翻译
    /// </summary>
    未翻译,

    /// <summary>
    /// 已翻译
    /// </summary>
    已翻译,


    /// <summary>
    /// 翻译出错
    /// </summary>
    翻译出错,
}
