// Stand-in for the GPU Whisper library (namespace Whisper; a Windows GPU library that no registry
// serves): only the members that the engine calls. The work is handed on to Whisper.net on the CPU.
using System.Runtime.InteropServices;
using Whisper.net;

namespace Whisper;

public enum eGpuModelFlags { cudaGraphs }

public enum eModelImplementation { moonshine }

public enum eResultFlags { ProgressFiltered }

public enum eFullParamsFlags { printSpecial, printRealtime, printTimestamps, printProgress, noTimestamps, printResultsJSON, translate, speedup }

/// <summary>
/// 语言（Whisper 的语言代码）
/// </summary>
public readonly record struct eLanguage(string code);

public struct Parameters
{
    public int cpuThreads;
    public eLanguage language;
    public int offset_ms;
    public int duration_ms;
    public float thold_pt;
    public int max_len;
    private HashSet<eFullParamsFlags> _flags;

    public void setFlag(eFullParamsFlags flag, bool value)
    {
        _flags ??= [];
        if (value) _flags.Add(flag); else _flags.Remove(flag);
    }

    public readonly bool hasFlag(eFullParamsFlags flag) => _flags?.Contains(flag) == true;
}

public struct sTimeInterval
{
    public TimeSpan begin;
    public TimeSpan end;
}

public struct sSegment
{
    public string text;
    public sTimeInterval time;
}

public class TranscribeResult
{
    public sSegment[] segments = [];
}

/// <summary>
/// 识别过程的回调
/// </summary>
public abstract class Callbacks
{
    /// <summary>
    /// 返回 false 时停止识别
    /// </summary>
    protected internal virtual bool onEncoderBegin(Context sender) => true;

    protected internal virtual void onNewSegment(Context sender, int countNew)
    {
    }
}

public interface iAudioBuffer : IDisposable
{
    string FilePath { get; }
}

public interface iMediaFoundation : IDisposable
{
    iAudioBuffer loadAudioFile(string path);
}

public interface iModel : IDisposable
{
    Context createContext();
}

public class Context
{
    private readonly WhisperFactory _factory;
    private readonly List<sSegment> _segments = [];
    public Parameters parameters;

    internal Context(WhisperFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// 识别 offset_ms 起 duration_ms 长的音频，每个新片段经 Callbacks 报告
    /// </summary>
    public void runFull(iAudioBuffer buffer, Callbacks callbacks)
    {
        // Only the language, thread count, offset, duration and translate flag reach Whisper.net;
        // thold_pt, max_len and the other flags are ignored, though the GPU library applies them.
        var builder = _factory.CreateBuilder()
            .WithLanguage(parameters.language.code)
            .WithThreads(parameters.cpuThreads)
            .WithOffset(TimeSpan.FromMilliseconds(parameters.offset_ms))
            .WithDuration(TimeSpan.FromMilliseconds(parameters.duration_ms));
        if (parameters.hasFlag(eFullParamsFlags.translate)) builder.WithTranslate();
        using var processor = builder.Build();
        using var stream = File.OpenRead(buffer.FilePath);
        if (!callbacks.onEncoderBegin(this)) return;
        foreach (var segment in processor.ProcessAsync(stream).ToBlockingEnumerable())
        {
            _segments.Add(new sSegment { text = segment.Text, time = new sTimeInterval { begin = segment.Start, end = segment.End } });
            callbacks.onNewSegment(this, 1);
            if (!callbacks.onEncoderBegin(this)) return;
        }
    }

    public TranscribeResult results(eResultFlags flags) => new() { segments = _segments.ToArray() };
}

public static class Library
{
    /// <summary>
    /// 可用的图形适配器：此替身只在本机 CPU 上运行
    /// </summary>
    public static string[] listGraphicAdapters()
    {
        var cpu = File.Exists("/proc/cpuinfo")
            ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name"))?.Split(':', 2)[1].Trim()
            : null;
        return [cpu ?? $"{RuntimeInformation.ProcessArchitecture} CPU ({Environment.ProcessorCount})"];
    }

    /// <summary>
    /// The flags, adapter and implementation arguments are ignored here, while the GPU library uses
    /// them to choose the device and model code.
    /// </summary>
    public static iModel loadModel(string path, eGpuModelFlags flags, string adapter, eModelImplementation implementation) => new Model(path);

    /// <summary>
    /// Any non-blank string becomes a language here, while the GPU library looks the code up and
    /// gives null for codes it does not know.
    /// </summary>
    public static eLanguage? languageFromCode(string code) => string.IsNullOrWhiteSpace(code) ? null : new eLanguage(code);

    public static iMediaFoundation initMediaFoundation() => new MediaFoundation();

    private sealed class Model(string path) : iModel
    {
        private readonly WhisperFactory _factory = WhisperFactory.FromPath(path);

        public Context createContext() => new(_factory);

        public void Dispose() => _factory.Dispose();
    }

    private sealed class MediaFoundation : iMediaFoundation
    {
        public iAudioBuffer loadAudioFile(string path) => new AudioBuffer(path);

        public void Dispose()
        {
        }
    }

    private sealed record AudioBuffer(string FilePath) : iAudioBuffer
    {
        public void Dispose()
        {
        }
    }
}

public static class LibraryV3
{
    public static iModel loadModel(string path, eGpuModelFlags flags, string adapter, eModelImplementation implementation) =>
        Library.loadModel(path, flags, adapter, implementation);
}
