/*
 * Trims captured audio frames to the time span of a finished caption. SelectForFinalCaption first
 * drops frames that do not match the first frame's rate and channel count, have empty PCM, or do
 * not increase in sequence. For the Self speaker it returns all remaining frames. Otherwise it
 * calls Select, passing -1 as the end when the provider gave none, so the tail is kept. Select
 * measures time by adding up frame durations from zero, treating the frames as back to back.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.feedback;

/// <summary>
/// 按已有字幕时间轴裁切音频；不新增采集、事件或端到端延迟窗口。
/// 字幕没有结束标记时保留尾部，避免音频开始后 600 ms 提前失效。
/// </summary>
public static class CaptionAudioFrameSelector
{
    public static IReadOnlyList<AudioFrame> SelectForFinalCaption(
        IReadOnlyList<AudioFrame> frames,
        SpeakerRole speaker,
        long beginMilliseconds,
        long endMilliseconds,
        bool hasProviderEnd,
        TimeSpan? leadPadding = null,
        TimeSpan? tailPadding = null)
    {
        var ordered = ValidateAndOrder(frames);
        if (speaker == SpeakerRole.Self) return ordered;
        return Select(ordered, beginMilliseconds, hasProviderEnd ? endMilliseconds : -1, leadPadding, tailPadding);
    }

    public static IReadOnlyList<AudioFrame> Select(
        IReadOnlyList<AudioFrame> frames,
        long beginMilliseconds,
        long endMilliseconds,
        TimeSpan? leadPadding = null,
        TimeSpan? tailPadding = null)
    {
        if (frames.Count == 0) return [];
        var lead = leadPadding ?? TimeSpan.FromMilliseconds(300);
        var tail = tailPadding ?? TimeSpan.FromMilliseconds(600);
        long lower = Math.Max(0, beginMilliseconds - (long)lead.TotalMilliseconds);
        var total = (long)frames.Sum(static frame => frame.Duration.TotalMilliseconds);
        // An end earlier than the begin, such as the -1 from SelectForFinalCaption, means no end
        // is known, so the content runs to the total length.
        long contentEnd = endMilliseconds >= beginMilliseconds ? endMilliseconds : total;
        long upper = Math.Min(total, contentEnd + (long)tail.TotalMilliseconds);
        var selected = new List<AudioFrame>();
        double cursor = 0;
        foreach (var frame in frames)
        {
            double start = cursor, end = cursor + frame.Duration.TotalMilliseconds;
            // A frame is kept if it overlaps [lower, upper] even partly. For example, begin 1000
            // and end 2000 with the default padding give lower 700 and upper 2600, so 100 ms
            // frames from 600–700 through 2600–2700 are kept.
            if (end >= lower && start <= upper) selected.Add(frame);
            cursor = end;
            // Later frames start even later, so once the cursor passes upper none of them can
            // qualify.
            if (cursor > upper) break;
        }
        return selected;
    }

    private static IReadOnlyList<AudioFrame> ValidateAndOrder(IReadOnlyList<AudioFrame> frames)
    {
        if (frames.Count == 0) return [];
        var sampleRate = frames[0].SampleRate;
        var channels = frames[0].Channels;
        var ordered = new List<AudioFrame>(frames.Count);
        // Starting at long.MinValue lets any sequence number pass for the first frame; after that,
        // repeated or decreasing sequences are skipped.
        long previous = long.MinValue;
        foreach (var frame in frames)
        {
            // The first frame sets the reference rate and channel count even if it is itself
            // rejected.
            if (frame.SampleRate != sampleRate || frame.Channels != channels ||
                frame.SampleRate <= 0 || frame.Channels <= 0 || frame.Pcm.IsEmpty || frame.Sequence <= previous)
            {
                DiagnosticLog.Warning("caption-audio", $"跳过异常音频帧；序号={frame.Sequence};采样率={frame.SampleRate};声道={frame.Channels}");
                continue;
            }
            ordered.Add(frame);
            previous = frame.Sequence;
        }
        return ordered;
    }
}
