/*
 * Turns teammate speech captions into a list of visible subtitle segments of one or more
 * sentences, and reports what changed each time. ConsumeRecognition stores the newest provider
 * caption and resets per-utterance state when the provider segment id changes. ObserveFrame tracks
 * where audio frames end and records a cut once per silence run longer than the configured
 * threshold. Both then call Reconcile, which rebuilds the wanted segments from the caption text,
 * spreads the audio span over them by sentence length, and diffs them by id against the published
 * list. Every public member locks one shared object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition;

/// <summary>
/// Assigns provider transcripts and playback sentences to separate progressive time axes.
/// </summary>
/// <param name="options">Segmenter configuration.</param>
public sealed class TeammateSubtitleSegmenter(TeammateSubtitleSegmenterOptions options)
{
    private sealed record CutAnchor(DateTimeOffset At, string Text, long LatencyMs);

    /// <summary>
    /// Completed sentences shorter than this many characters are merged with the next one instead
    /// of standing alone.
    /// </summary>
    private const int MinimumSegmentLength = 4;

    private readonly object sync = new();
    private readonly List<CutAnchor> cuts = [];
    private readonly List<TeammateSubtitleSegment> published = [];

    /// <summary>
    /// Validate throws on bad settings, so a segmenter cannot be built from invalid options.
    /// </summary>
    private readonly TeammateSubtitleSegmenterOptions options = options.Validate();

    private CaptionSegment? recognition;
    private string providerSegmentId = "";
    private string lastReconciledText = "";
    private DateTimeOffset? lastFrameEnd;
    private DateTimeOffset? silenceStarted;
    private bool observedSpeech;
    private bool cutRecordedForCurrentSilence;
    /// <summary>
    /// Revision counter that is not cleared by utterance resets, so revisions keep rising across
    /// provider segments until Reset.
    /// </summary>
    private long nextRevision;

    /// <summary>
    /// Current visible segments.
    /// </summary>
    public IReadOnlyList<TeammateSubtitleSegment> CurrentSegments
    {
        get
        {
            // Returns a copy, so callers can enumerate it while later events change the list.
            lock (sync) return published.ToArray();
        }
    }

    /// <summary>
    /// Raw provider caption segment from which the current visible projection was built.
    /// </summary>
    public CaptionSegment? LatestRecognition
    {
        get
        {
            lock (sync) return recognition;
        }
    }

    /// <summary>
    /// Accepts one provider caption event.
    /// </summary>
    /// <param name="incoming">Provider caption event.</param>
    /// <returns>Visible caption change caused by the event.</returns>
    public TeammateSubtitleChange ConsumeRecognition(CaptionSegment incoming)
    {
        lock (sync)
        {
            if (!Accepts(incoming.Speaker, incoming.SessionId)) return TeammateSubtitleChange.Empty;
            // A new provider segment id drops every published segment and cut of the previous
            // utterance before the new caption is reconciled.
            if (providerSegmentId.Length > 0 && providerSegmentId != incoming.Id) ResetUtteranceState();
            providerSegmentId = incoming.Id;
            recognition = incoming;
            return Reconcile();
        }
    }

    /// <summary>
    /// Observes one original audio frame while it remains queued.
    /// </summary>
    /// <param name="frame">Original platform audio frame.</param>
    /// <returns>Visible caption change caused by the frame.</returns>
    public TeammateSubtitleChange ObserveFrame(AudioFrame frame)
    {
        lock (sync)
        {
            // Frames are checked against the configured session id, so only the speaker role and
            // the enabled flag can reject them here.
            if (!Accepts(frame.Speaker, options.SessionId) || frame.SampleRate <= 0 || frame.Channels <= 0)
                return TeammateSubtitleChange.Empty;
            DateTimeOffset end = frame.CapturedAt + frame.Duration;
            // Keeps the latest end seen, so a frame arriving out of order never moves the observed
            // audio end backwards.
            if (lastFrameEnd is null || end > lastFrameEnd.Value) lastFrameEnd = end;
            if (!IsSilent(frame))
            {
                observedSpeech = true;
                silenceStarted = null;
                cutRecordedForCurrentSilence = false;
                return TeammateSubtitleChange.Empty;
            }
            // No cut before any speech, and at most one cut for each unbroken silence run.
            if (!observedSpeech || cutRecordedForCurrentSilence) return TeammateSubtitleChange.Empty;
            silenceStarted ??= frame.CapturedAt;
            // Example: with a 400 ms threshold, silence that starts at 5.0 s is cut by the first
            // quiet frame ending at or after 5.4 s.
            if ((end - silenceStarted.Value).TotalMilliseconds < options.SilenceThresholdMs)
                return TeammateSubtitleChange.Empty;
            // The cut records where the silence began, the caption text at that moment, and how
            // long the silence lasted when it was detected.
            cuts.Add(new(silenceStarted.Value, recognition?.Text ?? string.Empty,
                Math.Max(0, (long)(end - silenceStarted.Value).TotalMilliseconds)));
            cutRecordedForCurrentSilence = true;
            return Reconcile();
        }
    }

    /// <summary>
    /// Clears all retained teammate-subtitle state.
    /// </summary>
    public void Reset()
    {
        lock (sync)
        {
            ResetUtteranceState();
            providerSegmentId = "";
            nextRevision = 0;
        }
    }

    private void ResetUtteranceState()
    {
        cuts.Clear();
        published.Clear();
        recognition = null;
        lastFrameEnd = null;
        silenceStarted = null;
        observedSpeech = false;
        cutRecordedForCurrentSilence = false;
        lastReconciledText = "";
    }

    /// <summary>
    /// An empty session id is accepted as belonging to the current session.
    /// </summary>
    private bool Accepts(SpeakerRole speaker, string sessionId)
        => options.Enabled && speaker != SpeakerRole.Self
           && (string.IsNullOrEmpty(sessionId) || sessionId == options.SessionId);

    private TeammateSubtitleChange Reconcile()
    {
        // Blank caption text changes nothing, and the published segments stay as they are.
        if (recognition is null || string.IsNullOrWhiteSpace(recognition.Text)) return TeammateSubtitleChange.Empty;
        CaptionSegment source = recognition;
        List<TeammateSubtitleSegment> desired = BuildDesired(source);
        List<TeammateSubtitleSegment> added = [];
        List<string> replaced = [];
        List<string> removed = [];
        List<TeammateSubtitleSegment> reconciled = new(desired.Count);

        foreach (TeammateSubtitleSegment desiredSegment in desired)
        {
            TeammateSubtitleSegment current = desiredSegment;
            // Segments are matched by positional id, so the second sentence is always compared
            // with whatever segment-1 was before.
            TeammateSubtitleSegment? old = published.FirstOrDefault(segment => segment.Id == current.Id);
            if (old is null) added.Add(current);
            else if (!Equivalent(old, current))
            {
                // A text change beyond punctuation and spacing raises the revision and reports the
                // id as replaced and the new segment as added.
                current = current with { Revision = old.Revision + 1 };
                replaced.Add(old.Id);
                added.Add(current);
            }
            else current = current with { Revision = old.Revision };
            reconciled.Add(current);
        }
        // Segments that no longer exist, such as when a sentence merge lowers the count, are
        // reported as both replaced and removed.
        foreach (TeammateSubtitleSegment old in published.Where(old => reconciled.All(current => current.Id != old.Id)))
        {
            replaced.Add(old.Id);
            removed.Add(old.Id);
        }
        if (added.Count == 0 && replaced.Count == 0 && removed.Count == 0)
        {
            lastReconciledText = source.Text;
            return TeammateSubtitleChange.Empty;
        }

        published.Clear();
        published.AddRange(reconciled);
        lastReconciledText = source.Text;
        // Ids are deduplicated because one id can be in replaced both as changed and as removed.
        return new(added, replaced.Distinct(StringComparer.Ordinal).ToArray(), source, removed.Distinct(StringComparer.Ordinal).ToArray());
    }

    private List<TeammateSubtitleSegment> BuildDesired(CaptionSegment source)
    {
        // Non-final captions drop their unterminated tail, so only finished sentences appear until
        // the provider marks the caption final.
        List<string> sentences = SplitSentences(source.Text, source.IsFinal);
        if (sentences.Count == 0) return [];
        long audioEnd = AudioEnd(source);
        int weight = 0;
        foreach (string sentence in sentences) weight += sentence.Length;
        if (weight <= 0) weight = sentences.Count;
        long start = 0;
        List<TeammateSubtitleSegment> result = new(sentences.Count);
        for (int i = 0; i < sentences.Count; i++)
        {
            // Audio is split in proportion to character counts; example: sentences of 6 and 4
            // characters over 1000 ms give 0–600 and 600–1000, and the last segment always ends at
            // audioEnd.
            long end = i == sentences.Count - 1
                ? audioEnd
                : Math.Min(audioEnd, start + Math.Max(1, audioEnd * sentences[i].Length / weight));
            // Ids are the provider id plus the sentence index; ExistingRevision reuses a published
            // revision or takes a new one from the shared counter.
            result.Add(new($"{source.Id}/segment-{i}", source.Id, ExistingRevision($"{source.Id}/segment-{i}"),
                sentences[i], start, end, true));
            start = end;
        }
        return result;
    }

    private static List<string> SplitSentences(string text, bool includeTail)
    {
        List<string> result = [];
        if (string.IsNullOrWhiteSpace(text)) return result;

        List<string> completed = [];
        int bracketDepth = 0;
        int sentenceStart = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            // Sentence ends inside brackets are ignored, and a '.' ends a sentence only at the end
            // of the text or before whitespace, so "3.5" stays whole; runs such as "?!" are
            // absorbed into one end.
            if (IsOpeningBracket(ch)) bracketDepth++;
            else if (IsClosingBracket(ch)) bracketDepth = Math.Max(0, bracketDepth - 1);
            else if (bracketDepth == 0 && IsSentenceEnd(ch)
                     && (ch != '.' || i + 1 == text.Length || char.IsWhiteSpace(text[i + 1])))
            {
                while (i + 1 < text.Length && IsSentenceEnd(text[i + 1])) i++;
                string sentence = text[sentenceStart..(i + 1)].Trim();
                if (sentence.Length > 0) completed.Add(sentence);
                sentenceStart = i + 1;
            }
        }

        string pending = "";
        foreach (string sentence in completed)
        {
            // Short sentences are joined directly with no separator, e.g. "Hi." and "Ok." become
            // "Hi.Ok."; a short run still left at the end is dropped when the tail is excluded.
            pending += sentence;
            if (pending.Length < MinimumSegmentLength) continue;
            result.Add(pending);
            pending = "";
        }
        if (!includeTail) return result;
        pending += text[sentenceStart..].Trim();
        if (pending.Length == 0) return result;
        // For a final caption, a tail shorter than the minimum joins the last segment, unless no
        // segment exists yet.
        if (result.Count > 0 && pending.Length < MinimumSegmentLength) result[^1] += pending;
        else result.Add(pending);
        return result;
    }

    private static bool IsSentenceEnd(char ch)
        => ch is '.' or '!' or '?' or '…' or '。' or '！' or '？';

    private static bool IsOpeningBracket(char ch)
        => ch is '(' or '[' or '《' or '「' or '『' or '【' or '（';

    private static bool IsClosingBracket(char ch)
        => ch is ')' or ']' or '》' or '」' or '』' or '】' or '）';

    private long ExistingRevision(string id)
        => published.FirstOrDefault(item => item.Id == id)?.Revision ?? ++nextRevision;

    private static bool Equivalent(TeammateSubtitleSegment left, TeammateSubtitleSegment right)
        => Normalize(left.Text) == Normalize(right.Text);

    private static string Normalize(string value)
    {
        StringBuilder builder = new(value.Length);
        foreach (Rune rune in value.EnumerateRunes())
        {
            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            // Whitespace and punctuation are stripped, so rewrites that only change commas, quotes
            // or spacing do not count as changes.
            if (!Rune.IsWhiteSpace(rune)
                && category is not (UnicodeCategory.ClosePunctuation or UnicodeCategory.OpenPunctuation
                                    or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation
                                    or UnicodeCategory.OtherPunctuation or UnicodeCategory.DashPunctuation
                                    or UnicodeCategory.ConnectorPunctuation))
                builder.Append(rune);
        }
        return builder.ToString();
    }

    private long AudioEnd(CaptionSegment source)
    {
        // Both ends are milliseconds from the caption start; the larger wins, and the result is at
        // least 1 so the proportional split never divides an empty span.
        long sourceEnd = (long)(source.EndedAt - source.StartedAt).TotalMilliseconds;
        long observedEnd = lastFrameEnd is null ? 0 : (long)(lastFrameEnd.Value - source.StartedAt).TotalMilliseconds;
        return Math.Max(1, Math.Max(sourceEnd, observedEnd));
    }

    private bool IsSilent(AudioFrame frame)
    {
        ReadOnlySpan<byte> pcm = frame.Pcm.Span;
        // A frame is silent only if no 32-bit float sample exceeds the amplitude threshold in
        // absolute value; an empty frame counts as silent.
        for (int offset = 0; offset + sizeof(float) <= pcm.Length; offset += sizeof(float))
            if (Math.Abs(BitConverter.ToSingle(pcm.Slice(offset, sizeof(float)))) > options.SilenceAmplitude)
                return false;
        return true;
    }
}
