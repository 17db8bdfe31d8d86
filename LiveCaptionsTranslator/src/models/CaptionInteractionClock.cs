/*
 * Measures elapsed milliseconds from a speech start and from a key release, both held as Stopwatch
 * ticks. Each reading is null when its start is missing, in the future or over ten minutes old.
 * The release time and first-translation time are each set once through Interlocked
 * compare-exchange, so under concurrent calls the first write is kept.
 */
using System.Diagnostics;

namespace LiveCaptionsTranslator.models;

/// <summary>
/// Correlates user-visible translation delay within one game recognition episode.
/// Values are local Stopwatch milliseconds.
/// </summary>
public sealed class CaptionInteractionClock
{
    /// <summary>
    /// Null leaves CaptureFirstTranslation returning null.
    /// </summary>
    private readonly long? speechStarted;
    /// <summary>
    /// Zero means no release recorded; KeyReleaseToPlaybackMs treats any value at or below zero as
    /// absent.
    /// </summary>
    private long keyReleased;
    /// <summary>
    /// -1 means no translation captured yet.
    /// </summary>
    private long firstTranslation = -1;

    public CaptionInteractionClock(long? speechStartedTimestamp = null)
    {
        speechStarted = speechStartedTimestamp;
    }

    /// <summary>Builds a process-local clock from an audio/recognition wall timestamp.</summary>
    public static CaptionInteractionClock FromAudioStart(DateTimeOffset startedAt)
    {
        var age = DateTimeOffset.UtcNow - startedAt;
        // Example: a start 2 s ago becomes now minus 2 × Frequency ticks.
        var started = startedAt == default || age < TimeSpan.Zero || age > TimeSpan.FromMinutes(10)
            ? (long?)null
            : Stopwatch.GetTimestamp() - (long)(age.TotalSeconds * Stopwatch.Frequency);
        return new CaptionInteractionClock(started);
    }

    /// <summary>Records the game PTT boundary. The first release wins.</summary>
    public void MarkKeyReleased(long timestamp)
    {
        Interlocked.CompareExchange(ref keyReleased, timestamp, 0);
    }

    public long? FirstTranslationMs
    {
        get
        {
            var value = Interlocked.Read(ref firstTranslation);
            return value < 0 ? null : value;
        }
    }

    public long? CaptureFirstTranslation()
    {
        var elapsed = ElapsedMilliseconds(speechStarted, Stopwatch.GetTimestamp());
        if (elapsed is null)
        {
            return null;
        }

        // Later calls leave the stored value untouched and return the first capture.
        Interlocked.CompareExchange(ref firstTranslation, elapsed.Value, -1);
        return FirstTranslationMs;
    }

    public long? KeyReleaseToPlaybackMs()
    {
        var released = Interlocked.Read(ref keyReleased);
        return released <= 0 ? null : ElapsedMilliseconds(released, Stopwatch.GetTimestamp());
    }

    internal static long? ElapsedMilliseconds(long? started, long now)
    {
        // 600 seconds in ticks, the same window FromAudioStart accepts.
        var tenMinutes = Stopwatch.Frequency * 600;
        return started is not null && now >= started.Value && now - started.Value <= tenMinutes
            ? (long)((now - started.Value) * 1000.0 / Stopwatch.Frequency)
            : null;
    }
}
