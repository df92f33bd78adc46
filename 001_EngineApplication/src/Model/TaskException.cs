/*
 * An exception whose Message is localized into TaskCore.Config.Language and ends with a
 * per-instance Id. When logData is given, it is written to the error log under that same Id, so a
 * message shown to the user can be matched to the logged data. Each constructor first switches the
 * culture, then sets ErrorCode, IsLog and Message, and calls WriteLog last.
 */
using Engine.Application.Taskmgr;
using Furion;
using Furion.Localization;
using Furion.Logging;
using StackExchange.Profiling.Internal;
using System;

namespace Engine.Application.Model;

public class TaskException : Exception
{
    /// <summary>
    /// 记录日志
    /// </summary>
    public bool IsLog { get; set; }

    /// <summary>
    /// A field initializer, so it runs before either constructor body and Message can include it.
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// 自定义异常
    /// </summary>
    /// <param name="isLog">记录日志</param>
    public TaskException(string msg, bool isLog = false, Exception? innerException = null, object? logData = null)
        : base(msg, innerException)
    {
        //验证翻译语言，重设翻译
        if (System.Globalization.CultureInfo.CurrentUICulture.Name != TaskCore.Config.Language)
        {
            var cultureinfo = new System.Globalization.CultureInfo(TaskCore.Config.Language);
            System.Globalization.CultureInfo.CurrentUICulture = cultureinfo;
            System.Globalization.CultureInfo.CurrentCulture = cultureinfo;
        }

        ErrorCode = ErrorCodes.Custom;
        IsLog = isLog;
        // Formats the localized "Custom" template with msg, then appends ". Error Id:" and the Id.
        Message = L.Text[ErrorCode.ToString(), msg] + ". Error Id:" + Id;
        
        WriteLog(logData);
    }

    /// <param name="isLog">记录错误日志</param>
    /// <param name="innerException">调用堆栈</param>
    /// <param name="logData">错误时，可传入变量数据方便排查问题</param>
    public TaskException(ErrorCodes errorCode, bool isLog = false, Exception? innerException = null,object? logData = null) : base("", innerException)
    {
        //验证翻译语言，重设翻译
        if (System.Globalization.CultureInfo.CurrentUICulture.Name != TaskCore.Config.Language)
        {
            var cultureinfo = new System.Globalization.CultureInfo(TaskCore.Config.Language);
            System.Globalization.CultureInfo.CurrentUICulture = cultureinfo;
            System.Globalization.CultureInfo.CurrentCulture = cultureinfo;
        }

        ErrorCode = errorCode;
        IsLog = isLog;
        // The base receives an empty message, but this override is what Message returns. The error
        // code name is the localization key.
        Message = L.Text[ErrorCode.ToString()] + ". Error Id:" + Id;

        WriteLog(logData);
    }

    /// <summary>
    /// 异常消息
    /// </summary>
    public override string Message { get; }

    public ErrorCodes ErrorCode { get; }

    /// <summary>
    /// 打印日志
    /// </summary>
    public void WriteLog(object logData)
    {
        // With null logData nothing is logged, whatever IsLog holds.
        if (logData is not null)
        {
            var content = "Error Id:\n" + Id + "\ndata:\n";
            try
            {
                content += logData.ToJson();
            }
            catch (Exception)
            {
                // A serialization failure only marks the content, so logging the Id still happens
                // and the constructor does not throw from here.
                content +="序列化失败";
            }

            Log.Error(content);
        }
    }
}
