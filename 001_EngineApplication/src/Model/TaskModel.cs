using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System;
using System.IO;
using Engine.Application.Taskmgr;

namespace Engine.Application.Model;

/// <summary>
/// 翻译状态
/// </summary>
public class TranslationStateResponse
{
    /// <summary>
    /// 状态
    /// </summary>
    public TaskState State { get; set; } = TaskState.未运行;

    /// <summary>
    /// 提示文字，如果有错误时
    /// </summary>
    public string Info { get; set; }
}

/// <summary>
/// 任务模型
/// </summary>
public class TaskModel
{
    /// <summary>
    /// ShowSubtitles, GetVoicePath and any file naming read Hash, so Hash must be set before they
    /// are used.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Guid
    /// </summary>
    public string TaskGuid { get; set; }

    /// <summary>
    /// 视频文件路径
    /// </summary>
    public string FilePath { get; set; }

    /// <summary>
    /// 源文件名
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// 视频时长
    /// </summary>
    public TimeSpan Duration { get; set; }

    /// <summary>
    /// 任务状态
    /// </summary>
    public TaskState State { get; set; }

    /// <summary>
    /// 文件大小
    /// </summary>

    public long FileSize { get; set; }

    /// <summary>
    /// 前端需要展示的翻译中间过程字幕
    /// </summary>
    [JsonIgnore]
    public List<SubtitleModel> ShowSubtitles
    {
        get
        {
            // In mimetic mode, lines added from memory are hidden from the front end. This returns
            // a new list, while the other branch returns the live Subtitles list itself, so edits
            // to the result affect the task only in the non-mimetic case.
            return IsMimetic ? Subtitles.Where(i => !i.IsMimetic).ToList() : Subtitles;
        }
    }

    /// <summary>
    /// 初始字幕
    /// </summary>
    public List<SubtitleModel> InitSubtitles { get; set; } = new();

    /// <summary>
    /// 源语言
    /// </summary>
    public string SourceLanguage { get; set; }

    /// <summary>
    /// 输出语言
    /// </summary>
    public string ToLanguage { get; set; }

    /// <summary>
    /// 语音的提取方式
    /// </summary>
    public VoiceExtractType VoiceExtractType { get; set; }

    /// <summary>
    /// 提取语音的Ai模型
    /// </summary>
    public string ExtractAiModel { get; set; }

    /// <summary>
    /// 翻译的方式
    /// </summary>
    public TranslateType TranslateType { get; set; }


    /// <summary>
    /// 是否启用字幕翻译的上下志衔接模式
    /// </summary>
    public bool IsMimetic { get; set; }

    /// <summary>
    /// 是否增强翻译
    /// </summary>
    public bool IsEnhance { get; set; }

    /// <summary>
    /// 是SRT格式字幕，为True时，生成的字幕格式也是SRT
    /// </summary>
    public bool IsSRT { get; set; }

    /// <summary>
    /// 是LRC字幕格式
    /// </summary>
    public bool IsLRC { get; set; }


    /// <summary>
    /// 生成【源字幕】文件
    /// </summary>
    public bool IsOriginalLanguage { get; set; }

    /// <summary>
    /// 生成【目标字幕】文件
    /// </summary>
    public bool IsOutputLanguage { get; set; }

    /// <summary>
    /// 生成【双语字幕】文件
    /// </summary>
    public bool IsBilingualSubtitles { get; set; }

    /// <summary>
    /// 文件hash，指纹
    /// </summary>
    public string Hash { get; set; }

    /// <summary>
    /// 对齐原声与校正时间轴
    /// </summary>
    public bool IsSubtitleAlignment { get; set; }

    /// <summary>
    /// 翻译模型
    /// </summary>
    public string TranslateModel { get; set; }

    /// <summary>
    /// 翻译提示词
    /// </summary>
    public string TranslatePrompt { get; set; }

    public string GetVoicePath()
    {
        // The temporary audio path depends only on the file hash, so tasks on identical files
        // share one .voice.wav. With a null Hash the name becomes ".voice.wav".
        return Path.Combine(TaskCore.Config.TempPath, Hash + ".voice.wav");
    }

    /// <summary>
    /// 最终结果的字幕
    /// </summary>
    [JsonIgnore]
    public List<SubtitleModel> Subtitles { get; set; } = new();

    /// <summary>
    /// 任务信息描述
    /// </summary>
    public string Info { get; set; }

    /// <summary>
    /// 进度
    /// </summary>
    public int? Progress { get; set; }
}

/// <summary>
/// 任务状态
/// </summary>
public enum TaskState
{
    /// <summary>
    /// These values are serialized as numbers by default, so reordering them changes what clients
    /// receive.
    /// </summary>
    未运行,
    运行中,
    已完成,
    失败,
    等待翻译,
}

/// <summary>
/// 翻译的方式
/// </summary>
public enum TranslateType
{
    ChatGPT,
    机器翻译,
}

/// <summary>
/// 语音的提取方式
/// </summary>
public enum VoiceExtractType
{
    不使用,
    小模型,
    大模型,
}
