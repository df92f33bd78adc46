/*
 * Adapts Whisper's callbacks: each new segment goes to the supplied action, and encoding is
 * refused once the cancellation token is signalled. Two formatters render a TimeSpan as hours,
 * minutes, seconds and milliseconds, one with a dot and one with a comma before the milliseconds.
 */
using Whisper;
namespace Engine.Application.Taskmgr;

/// <summary>
/// 字幕生成引擎
/// </summary>
sealed class Transcribe : Whisper.Callbacks
{
    private Action<Whisper.sSegment> OnSegment;
    private CancellationToken CancelToken;

    public Transcribe(Action<Whisper.sSegment> onSegment, CancellationToken cancelToken)
    {
        OnSegment = onSegment;
        CancelToken = cancelToken;
    }

    /// <summary>
    /// For example, 62.5 seconds gives "00:01:02.500"; printTimeWithComma gives "00:01:02,500".
    /// </summary>
    public static string printTime(TimeSpan ts)
    {
        return ts.ToString(
          @"hh\:mm\:ss\.fff",
          System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string printTimeWithComma(TimeSpan ts)
    {
        return ts.ToString(
          @"hh\:mm\:ss\,fff",
          System.Globalization.CultureInfo.InvariantCulture);
    }
    protected override bool onEncoderBegin(Whisper.Context sender)
    {
        // Cancellation is checked only when an encoder pass begins, by returning false instead of
        // deferring to the base class.
        if (CancelToken.IsCancellationRequested)
            return false;
        return base.onEncoderBegin(sender);
    }
    protected override void onNewSegment(Whisper.Context sender, int countNew)
    {
        Whisper.TranscribeResult res = sender.results(Whisper.eResultFlags.ProgressFiltered);
        // results holds every segment so far, with the countNew newest at the end. For example,
        // with 12 segments and 3 new, indices 9 to 11 are forwarded.
        for (int i = res.segments.Length - countNew; i < res.segments.Length; i++)
        {
            var segment = res.segments[i];
            OnSegment?.Invoke(segment);
        }
    }

}
