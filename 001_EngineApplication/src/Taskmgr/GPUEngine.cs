/*
 * Wraps a Whisper model, context, Media Foundation instance and audio buffer, so the GPU can
 * transcribe one audio file at a time. The constructor loads the model, creates a context with
 * default parameters plus the caller's thread count and language, and loads the audio. ChangeFile
 * swaps in another file, language and callback while keeping the loaded model and context. Start
 * runs the context over a time window, and each segment reaches onSegment through a Transcribe
 * callback. Dispose releases the audio buffer, Media Foundation and the model.
 */
using Microsoft.AspNetCore.SignalR;
using System;
using System.Linq;

namespace Engine.Application.Taskmgr;

public class GPUEngine : IDisposable
{
    private Transcribe _transcribeCallback;
    private Whisper.iModel _model;
    private Whisper.Context _context;
    private Whisper.iMediaFoundation _imf;
    private Whisper.iAudioBuffer _audioBuffer;
    public GPUEngine(string language, int cpuThreads, string file, string modelPath,
Action<Whisper.sSegment> onSegment, CancellationToken cancelToken, string gpuName)
    {

        // Any model path containing "v3" anywhere is loaded through LibraryV3, and every other
        // path through Library. Both use the same flags, GPU name and implementation.
        if (modelPath.Contains("v3"))
        {
            _model = Whisper.LibraryV3.loadModel(modelPath, Whisper.eGpuModelFlags.cudaGraphs,
                       gpuName, Whisper.eModelImplementation.moonshine);
        }
        else
        {
            _model = Whisper.Library.loadModel(modelPath, Whisper.eGpuModelFlags.cudaGraphs,
                       gpuName, Whisper.eModelImplementation.moonshine);
        }
        _transcribeCallback = new Transcribe(onSegment, cancelToken);
        _context = _model.createContext();
        // Defaults are applied first so that the caller's cpuThreads on the next line overrides
        // the 4 set in SetDefaultParameters.
        SetDefaultParameters(ref _context.parameters); //set common output params
        _context.parameters.cpuThreads = cpuThreads;
        _context.parameters.language = Whisper.Library.languageFromCode(language).Value;
        _imf = Whisper.Library.initMediaFoundation();
        _audioBuffer = _imf.loadAudioFile(file);


    }

    public void ChangeFile(string language, string file, Action<Whisper.sSegment> onSegment, CancellationToken cancelToken)
    {
        _audioBuffer?.Dispose();
        // Only the audio buffer is replaced, and the previous one is disposed before the new file
        // is loaded. The model, context and Media Foundation instance are reused.
        _audioBuffer = _imf.loadAudioFile(file);
        _context.parameters.language = Whisper.Library.languageFromCode(language).Value;
        // A fresh callback binds the new token, so later runs observe the new cancellation source
        // rather than the previous one.
        _transcribeCallback = new Transcribe(onSegment, cancelToken);
    }

    public void Start(TimeSpan start, TimeSpan duration)
    {
        // Both values are converted to whole milliseconds; for example, a start of 1 min 30 s
        // becomes an offset_ms of 90000.
        _context.parameters.offset_ms = (int)start.TotalMilliseconds;
        _context.parameters.duration_ms = (int)duration.TotalMilliseconds;
        _context.runFull(_audioBuffer, _transcribeCallback);
    }

    public void SetDefaultParameters(ref Whisper.Parameters p)
    {
        p.setFlag(Whisper.eFullParamsFlags.printSpecial, true);
        p.setFlag(Whisper.eFullParamsFlags.printRealtime, false);
        p.setFlag(Whisper.eFullParamsFlags.printTimestamps, false);
        p.setFlag(Whisper.eFullParamsFlags.printProgress, false);
        p.setFlag(Whisper.eFullParamsFlags.noTimestamps, false);
        p.setFlag(Whisper.eFullParamsFlags.printResultsJSON, false);
        p.setFlag(Whisper.eFullParamsFlags.translate, false);
        p.cpuThreads = 4;
        p.setFlag(Whisper.eFullParamsFlags.speedup, false);//for short files speed up is not used
        // These values are fixed for every context this class creates: a timestamp probability
        // threshold of 0.01 and a maximum segment length of 512.
        p.thold_pt = 0.01f;
        p.max_len = 512;
    }

    public void Dispose()
    {
        _audioBuffer?.Dispose();
        _imf?.Dispose();
        _model?.Dispose();
    }
}
