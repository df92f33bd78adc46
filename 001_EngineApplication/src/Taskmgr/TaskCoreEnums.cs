namespace Engine.Application.Taskmgr;

/// <summary>
/// 生成媒体文件类型
/// </summary>
public enum GenerateSubtitleType
{
    /// <summary>
    /// Enum order matters anywhere the numeric value is stored or sent.
    /// </summary>
    源字幕,
    目标字幕,
    双语字幕,
    对齐后源字幕,
    对齐后目标字母,
    对齐后双语字幕,
}

/// <summary>
/// 任务引擎状态
/// </summary>
public enum TaskCoreState
{
    /// <summary>
    /// 未运行
    /// </summary>
    未运行,

    /// <summary>
    /// 运行中
    /// </summary>
    运行中,

    /// <summary>
    /// 停止中
    /// </summary>
    停止中
}
