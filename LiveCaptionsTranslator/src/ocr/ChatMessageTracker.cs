using LiveCaptionsTranslator.models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Confirms chat rows (two consecutive identical frames => stable), merges
/// physically wrapped rows into one message, and parses "Player: text" lines.
/// </summary>
public sealed class ChatMessageTracker
{
    /// <summary>One distinct visible occurrence with its own handled state.</summary>
    private sealed record Occurrence(
        ScreenChatMessage Message, int Frames, bool Handled, bool Submitted = false);

    private const string ChatLinePattern =
        @"^(?:[\[【(（](?<channel>[^\]】)）]{1,15})[\]】)）]\s*)?(?<player>[^:：]{1,60})[:：]\s*(?<body>.+)$";

    private bool initialized;
    private bool obscured;
    private int reviewObservations;

    private Occurrence[] viewport = [];

    private readonly Queue<ScreenChatMessage[]> snapshots = new();
    private OcrChatLine[] previousRows = [];
    private string reviewFingerprint = "";
    private readonly List<ScreenChatMessage> identityUpdates = [];
    private readonly List<ChatTrackingDecision> trackingDecisions = [];
    public IReadOnlyList<ChatTrackingDecision> LastTrackingDecisions => trackingDecisions;

    /// <summary>Already submitted messages whose display label changed since they were submitted.</summary>
    public IReadOnlyList<ScreenChatMessage> TakeIdentityUpdates()
    {
        // The list is copied before it is cleared, so the caller keeps the updates after the
        // buffer is reused.
        var updates = identityUpdates.ToArray();
        identityUpdates.Clear();
        return updates;
    }

    public bool NeedsConfirmation { get; private set; } = true;

    /// <summary>Diagnostics for a game-specific parse; null for plain text or an empty frame.</summary>
    public ChatParseSummary? LastParseSummary { get; private set; }

    /// <summary>
    /// Observes a frame using the parser registered for the source game. Games without a
    /// parser fall back to plain-text chat-line recognition.
    /// </summary>
    public IReadOnlyList<ScreenChatMessage> ObserveForGame(
        string gameId,
        IEnumerable<OcrChatLine> lines,
        bool stableFrame = false,
        double captureHeight = double.PositiveInfinity,
        double captureWidth = double.PositiveInfinity,
        Func<ScreenChatMetadata, ScreenChatMetadata>? resolveIdentity = null)
    {
        // Both buffers describe only the latest call, so they are emptied before any early return.
        identityUpdates.Clear();
        trackingDecisions.Clear();
        // Only this game id has a dedicated parser. Every other id clears the parse summary and
        // goes through the plain-text path.
        if (!gameId.Equals("valorant", StringComparison.OrdinalIgnoreCase))
        {
            LastParseSummary = null;
            return ObservePlainText(lines, stableFrame, captureHeight);
        }

        var ordered = lines.OrderBy(l => l.Y).ToArray();
        var (messages, summary) = ValorantChatParser.Parse(
            ordered, captureHeight, captureWidth, previousRows,
            viewport.Select(v => v.Message).ToArray(), resolveIdentity);
        // These rows are stored after the parse so that the next call's parse receives this
        // frame's rows as its previous rows.
        previousRows = ValorantChatParser.VisualRows(ordered).ToArray();
        LastParseSummary = summary;

        // When the parse needs review, keep confirmation pending for one extra
        // observation of the same frame so a better frame can replace the choice.
        var reviewSample = string.Join('\n', ordered.Select(l => Normalize(l.Text)));
        // The fingerprint is the normalized text of every line in Y order. Any change in the OCR
        // text restarts the review count.
        if (reviewSample != reviewFingerprint)
        {
            reviewFingerprint = reviewSample;
            reviewObservations = 0;
        }
        // The post-increment lets only the first observation of a given fingerprint count as the
        // extra review pass. A second identical frame that still needs review no longer holds
        // confirmation back.
        var extraReviewPass = summary.NeedsReview && reviewObservations++ < 1;
        var current = messages.ToArray();

        // First build of the viewport: what is already visible becomes the known
        // baseline instead of being submitted.
        if (!initialized)
        {
            // Labelled but unconfirmed rows join the baseline as well. Without them they could be
            // submitted as new once they confirm on a later frame.
            var baseline = current
                .Concat(summary.Decisions
                    .Where(d => d.Reason == "unconfirmed_chat" && d.Message.Metadata is { Evidence: "unconfirmed_labels" } metadata
                        && !string.IsNullOrEmpty(metadata.Player)
                        && !string.IsNullOrEmpty(metadata.UnclassifiedLabels))
                    .Select(d => d.Message))
                .OrderBy(m => m.VisualTop).ToArray();
            initialized = true;
            viewport = baseline.Select(m => NewOccurrence(m, frames: 1, handled: true)).ToArray();
            trackingDecisions.AddRange(viewport.Select(v =>
                new ChatTrackingDecision("baseline", "already_visible_on_enable", v.Message, v.Frames)));
            if (baseline.Length > 0)
                Remember(baseline);
            // The first build never submits anything. It only stays pending when the review pass
            // asks for one more look.
            NeedsConfirmation = extraReviewPass;
            return Array.Empty<ScreenChatMessage>();
        }

        // A match can hide the chat behind a full-screen scoreboard/menu without blanking
        // the capture. When that cover lifts and none of the rows are known from history,
        // the frame is not treated as a stable one.
        var hadUntrustedMessages = summary.Decisions.Any(d =>
            d.Outcome == "filtered" && d.Message.IsComplete &&
            ValorantChatParser.IsFilteredMetadata(d.Message.Metadata));
        // The boundary holds only when chat was marked obscured by an earlier empty frame, the
        // viewport is not empty, and no current message appears in any remembered snapshot. In
        // that case the stable flag is dropped, so new rows start at one frame instead of two.
        var comparisonBoundary = current.Length > 0 && obscured && viewport.Length > 0 &&
            !snapshots.Any(old => old.Any(before => current.Any(after => SameMessage(before, after))));
        var now = ObserveMessages(ordered, current, stableFrame && !comparisonBoundary);
        // An empty frame over a non-empty viewport counts as obscured only when the parser
        // filtered nothing complete as untrusted. Filtered rows mean chat was still visible.
        if (current.Length == 0 && initialized && viewport.Length > 0)
            obscured = !hadUntrustedMessages;
        else if (current.Length > 0)
            obscured = false;
        // Confirmation stays pending while a complete message is unhandled or the extra review
        // pass is active. An empty frame never keeps it pending by itself.
        NeedsConfirmation = (current.Length > 0 && viewport.Any(v => !v.Handled && v.Message.IsComplete)) || extraReviewPass;
        return now;
    }

    /// <summary>
    /// Observes lines as plain text without the chat format filter. With a known capture
    /// height, lines touching the top or bottom edge are left out.
    /// </summary>
    public IReadOnlyList<ScreenChatMessage> ObservePlainText(
        IEnumerable<OcrChatLine> lines, bool stableFrame = false,
        double captureHeight = double.PositiveInfinity)
    {
        var visible = double.IsPositiveInfinity(captureHeight)
            ? lines
            : lines.Where(l => l.Y >= 1 && l.Y + l.Height < captureHeight - 2);
        return Observe(visible, double.PositiveInfinity, true, stableFrame);
    }

    /// <summary>
    /// Plain-text entry point: one normalized line per entry, no positions (tests,
    /// callers that already straightened the layout). Positions are synthesized from
    /// the line index.
    /// </summary>
    public IReadOnlyList<ScreenChatMessage> Observe(IEnumerable<string> lines) =>
        Observe(lines.Select((text, index) => new OcrChatLine(text, 0, index * 20 + 4, 100, 16)),
            double.PositiveInfinity);

    /// <summary>Observes ordered OCR lines and returns confirmed visual-row chat messages.</summary>
    public IReadOnlyList<ScreenChatMessage> Observe(
        IEnumerable<OcrChatLine> lines, double captureHeight, bool bypassFormatFilter = false,
        bool stableFrame = false)
    {
        trackingDecisions.Clear();
        var ordered = lines.OrderBy(l => l.Y).ToArray();
        var current = bypassFormatFilter
            ? ordered.Select(l => Normalize(l.Text)).Where(t => t.Length > 0)
                .Select(t => new ScreenChatMessage("", "", t)).ToArray()
            : Parse(ordered, captureHeight).ToArray();
        return ObserveMessages(ordered, current, stableFrame);
    }

    /// <summary>Matches parsed messages against the viewport and snapshot history and returns the newly confirmed ones.</summary>
    private IReadOnlyList<ScreenChatMessage> ObserveMessages(
        OcrChatLine[] ordered, ScreenChatMessage[] current, bool stableFrame)
    {
        if (current.Length == 0)
        {
            // Only a blank capture that is stable and has no OCR lines at all becomes the
            // baseline. Lines that merely fail to parse do not.
            if (!initialized && stableFrame && ordered.Length == 0)
            {
                // A stable blank capture on enable becomes the baseline.
                initialized = true;
                NeedsConfirmation = false;
                return [];
            }
            // An empty parse resets every frame count. Rows must then be seen in two more
            // consecutive frames before they are submitted.
            InvalidatePending();
            return [];
        }

        if (!initialized)
        {
            // First build of the viewport: what is already visible becomes the known
            // baseline instead of being submitted.
            initialized = true;
            viewport = current.Select(m => NewOccurrence(m, frames: 1, handled: true)).ToArray();
            trackingDecisions.AddRange(viewport.Select(v =>
                new ChatTrackingDecision("baseline", "already_visible_on_enable", v.Message, v.Frames)));
            Remember(current);
            NeedsConfirmation = false;
            return [];
        }

        // The result maps a current index to a viewport index. Unmatched current rows are treated
        // as new occurrences.
        var matches = Match(viewport.Select(v => v.Message).ToArray(), current);
        var trackingReasons = current.Select((_, index) =>
            matches.TryGetValue(index, out var previousIndex) && viewport[previousIndex].Handled
                ? "known_occurrence" : "new_occurrence").ToArray();
        var next = current.Select((message, index) =>
        {
            if (!matches.TryGetValue(index, out var oldIndex))
                return NewOccurrence(message, stableFrame ? 2 : 1, handled: false);
            var old = viewport[oldIndex];
            var metadata = old.Message.Metadata?.EnrichWith(message.Metadata) ?? message.Metadata;
            // The occurrence id is carried over, so a row keeps its identity while its text or
            // metadata is refreshed.
            var merged = message with { OccurrenceId = old.Message.OccurrenceId, Metadata = metadata };
            // Only rows already submitted report label changes. Unsubmitted rows will be sent with
            // the newest label anyway.
            if (old.Submitted && metadata?.DisplayLabel != old.Message.Metadata?.DisplayLabel)
                identityUpdates.Add(merged);
            return old with { Message = merged, Frames = old.Frames + 1 };
        }).ToArray();

        // Unmatched rows above the last matched handled row that are known from
        // history are treated as already handled.
        var anchor = matches.Where(p => viewport[p.Value].Handled)
            .Select(p => p.Key).DefaultIfEmpty(-1).Max();
        for (var index = 0; index < anchor; index++)
        {
            if (!matches.ContainsKey(index) &&
                snapshots.Any(old => old.Any(before => SameMessage(before, current[index]))))
            {
                next[index] = next[index] with { Handled = true };
                trackingReasons[index] = "known_history_before_anchor";
            }
        }

        // Walk the unmatched runs between consecutive matched pairs. Where the current
        // and old runs have the same length, each current row lines up with an old row.
        var all = matches.OrderBy(p => p.Key).Select(p => (Cur: p.Key, Old: p.Value))
            .Append((Cur: current.Length, Old: viewport.Length)).ToArray();
        {
            var curOffset = 0;
            var oldOffset = 0;
            foreach (var segment in all)
            {
                var curRun = segment.Cur - curOffset;
                var oldRun = segment.Old - oldOffset;
                // A run followed by a matched row is anchored to the old rows it replaces.
                var scrolledFrame = segment.Cur < current.Length;
                // Rows line up by position only when the runs have equal length. The run must also
                // sit before a match or after an earlier one, or the whole frames must be the same
                // size. For example, an old run of 2 and a current run of 2 pair 0↔0 and 1↔1.
                if ((scrolledFrame || curOffset > 0 || current.Length == viewport.Length) && curRun == oldRun)
                    for (var k = 0; k < Math.Min(curRun, oldRun); k++)
                    {
                        var old = viewport[oldOffset + k];
                        var curIndex = curOffset + k;
                        // A handled old row stays handled when anchored or when only
                        // read differently by the OCR.
                        if (old.Handled && (scrolledFrame || IsOcrVariant(old.Message, next[curIndex].Message)))
                        {
                            next[curIndex] = next[curIndex] with { Handled = true };
                            trackingReasons[curIndex] = scrolledFrame
                                ? "anchored_old_line" : "ocr_variant_of_handled";
                        }
                        // A changed row by the same speaker at the same place starts its
                        // confirmation over.
                        else if (old.Handled && ChannelKey(old.Message) == ChannelKey(next[curIndex].Message) &&
                                 SamePosition(old.Message, next[curIndex].Message) &&
                                 (SamePlayer(old.Message, next[curIndex].Message) ||
                                  SimilarSpeaker(old.Message, next[curIndex].Message)))
                            next[curIndex] = next[curIndex] with { Frames = 1 };
                    }
                // The offsets step past the matched row itself, which the next run does not
                // include.
                curOffset = segment.Cur + 1;
                oldOffset = segment.Old + 1;
            }
        }

        // A frame that is a window of an earlier viewport only scrolled; rows that
        // continue an earlier viewport's tail are known as well.
        if (snapshots.Any(old => Contains(old, current)))
        {
            // A frame that is exactly a window of an earlier viewport holds no new message, so
            // every row is marked handled.
            next = next.Select(v => v with { Handled = true }).ToArray();
            Array.Fill(trackingReasons, "known_viewport");
        }
        // This takes the longest overlap with any snapshot. For example, old [A,B,C] and current
        // [B,C,D] give 2, so only D can still be new.
        var overlap = snapshots.Select(old => Overlap(old, current)).DefaultIfEmpty(0).Max();
        for (var index = 0; index < overlap; index++)
        {
            next[index] = next[index] with { Handled = true };
            trackingReasons[index] = "known_prefix";
        }

        // A message is submitted only when it is unhandled, seen in at least two frames and
        // complete at the boundary.
        var now = next.Where(v => !v.Handled && v.Frames >= 2 && v.Message.IsComplete)
            .Select(v => v.Message).ToArray();
        trackingDecisions.AddRange(next.Select((v, index) => new ChatTrackingDecision(
            v.Handled ? "deduplicated" : (!v.Message.IsComplete || v.Frames < 2 ? "waiting" : "submit_candidate"),
            v.Handled ? trackingReasons[index] : (!v.Message.IsComplete ? "incomplete_boundary" :
                (v.Frames < 2 ? "waiting_confirmation" : "new_occurrence")),
            v.Message, v.Frames)));
        // Submitted becomes true only for rows confirmed in this call that had not been handled
        // before. Rows handled as known are never marked submitted.
        viewport = next.Select(v => v.Frames >= 2 && v.Message.IsComplete
            ? v with { Handled = true, Submitted = v.Submitted || !v.Handled }
            : v).ToArray();
        NeedsConfirmation = viewport.Any(v => !v.Handled);
        // Only fully settled viewports are stored, so history never holds rows that might still
        // change.
        if (viewport.All(v => v.Handled))
            Remember(viewport.Select(v => v.Message).ToArray());
        return now;
    }

    private void Remember(ScreenChatMessage[] frame)
    {
        // Do not let repeated identical frames evict older viewports from history.
        if (snapshots.Any(old => old.Length == frame.Length &&
            old.Zip(frame).All(pair => SameMessage(pair.First, pair.Second))))
            return;
        snapshots.Enqueue(frame);
        // History is capped at 100 viewports, and the oldest is dropped first.
        while (snapshots.Count > 100)
            snapshots.Dequeue();
    }

    /// <summary>
    /// Each occurrence gets a fresh id. Two identical texts at different times stay distinct.
    /// </summary>
    private static Occurrence NewOccurrence(ScreenChatMessage message, int frames, bool handled) =>
        new(message with { OccurrenceId = Guid.NewGuid().ToString("N") }, frames, handled);

    // Longest-common-subsequence alignment of old and current messages, so inserting
    // or dropping a middle row keeps every other message matched. Maps current index
    // to old index.
    private static Dictionary<int, int> Match(ScreenChatMessage[] old, ScreenChatMessage[] current)
    {
        // lengths[i, j] is the LCS length of old[i..] and current[j..]. The extra row and column
        // hold zeros for the empty tails.
        var lengths = new int[old.Length + 1, current.Length + 1];
        for (var i = old.Length - 1; i >= 0; i--)
            for (var j = current.Length - 1; j >= 0; j--)
                lengths[i, j] = SameMessage(old[i], current[j])
                    ? 1 + lengths[i + 1, j + 1]
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);

        var pairs = new Dictionary<int, int>();
        var oldStart = 0;
        var currentStart = 0;
        while (oldStart < old.Length && currentStart < current.Length)
        {
            if (SameMessage(old[oldStart], current[currentStart]))
                pairs[currentStart++] = oldStart++;
            else if (lengths[oldStart + 1, currentStart] >= lengths[oldStart, currentStart + 1])
                oldStart++;
            else
                currentStart++;
        }
        return pairs;
    }

    /// Length of the longest exact suffix of old equal to a prefix of current.
    private static int Overlap(ScreenChatMessage[] old, ScreenChatMessage[] current)
    {
        // Lengths are tried from longest to shortest, so the first hit is the maximum.
        for (var length = Math.Min(old.Length, current.Length); length > 0; length--)
            if (old[^length..].Zip(current.Take(length)).All(pair => SameMessage(pair.First, pair.Second)))
                return length;
        return 0;
    }

    /// True when current equals any window of an old viewport (the viewport
    /// scrolled without losing content: movement, no new message).
    private static bool Contains(ScreenChatMessage[] old, ScreenChatMessage[] current)
    {
        // The old viewport must be at least as long as current. A longer current frame never
        // counts as contained.
        for (var start = 0; start + current.Length <= old.Length; start++)
            if (old.Skip(start).Take(current.Length).Zip(current)
                .All(pair => SameMessage(pair.First, pair.Second)))
                return true;
        return false;
    }

    /// <summary>
    /// Parses "[channel] Player: text" lines. Following lines close below a message and
    /// horizontally within its first line continue it; messages touching the capture's
    /// top or bottom edge are left out.
    /// </summary>
    private static IEnumerable<ScreenChatMessage> Parse(IEnumerable<OcrChatLine> input, double captureHeight)
    {
        ScreenChatMessage? message = null;
        OcrChatLine? previous = null;
        OcrChatLine? head = null;
        var clipped = false;
        foreach (var line in input.OrderBy(l => l.Y))
        {
            var text = Normalize(line.Text);
            if (text.Length == 0)
                continue;
            var match = Regex.Match(text, ChatLinePattern);
            if (match.Success)
            {
                if (message is not null && !clipped)
                    yield return message;
                // Spaces are removed and hyphens become ー, so channel labels read with either dash
                // match the same keywords.
                var channel = Regex.Replace(match.Groups["channel"].Value, @"\s+", "").Replace("-", "ー");
                var channelName = Regex.IsMatch(channel, "チーム|隊伍|队伍|团队|team", RegexOptions.IgnoreCase) ? "队伍聊天"
                    : Regex.IsMatch(channel, "全体|所有|all", RegexOptions.IgnoreCase) ? "全体聊天" : "聊天";
                var raw = line.Text.Trim();
                // Prefix and label offsets come from the raw text. Normalizing shifts the group
                // indices, so they are valid only in the string that was matched.
                var rawMatch = Regex.Match(raw, ChatLinePattern);
                var source = rawMatch.Success ? rawMatch : match;
                var sourceText = rawMatch.Success ? raw : text;
                var prefix = sourceText.Substring(0, source.Groups["body"].Index).TrimEnd();
                var channelLabel = source.Groups["channel"].Success
                    ? sourceText.Substring(0, source.Groups["player"].Index).Trim() : "";
                var speaker = source.Groups["player"].Value.Trim();
                // The regex can read a bracketed channel such as "[All]" as the speaker. In that
                // case it moves to the channel label and the speaker is left empty.
                if (channelLabel.Length == 0 && Regex.IsMatch(speaker,
                    @"^[\[【(（]\s*(?:all|team|party|全部|全体|所有|队伍|隊伍|团队|團隊|チーム|パーティー|전체|팀)\s*[\]】)）]$",
                    RegexOptions.IgnoreCase))
                {
                    channelLabel = speaker;
                    speaker = "";
                }
                message = new ScreenChatMessage(match.Groups["player"].Value.Trim(), channelName, match.Groups["body"].Value.Trim())
                {
                    Metadata = new ScreenChatMetadata(prefix, channelLabel, speaker, "", "")
                };
                head = line;
                // A message whose first line starts above the capture top is dropped when it ends.
                clipped = line.Y < 1;
            }
            else if (message is not null && previous is not null && head is not null &&
                     line.Y - (previous.Y + previous.Height) <= Math.Max(previous.Height, line.Height) * 0.9 &&
                     line.X >= head.X - 3 && line.X <= head.X + head.Width + 3)
            {
                message = message with { Text = message.Text + " " + text };
            }
            else
            {
                if (message is not null && !clipped)
                    yield return message;
                message = null;
                head = null;
            }
            // Touching the bottom edge marks the current message as clipped, whichever line did
            // it.
            clipped |= line.Y + line.Height >= captureHeight - 2;
            previous = line;
        }
        if (message is not null && !clipped)
            yield return message;
    }

    /// <summary>
    /// Same chat row composition, differing only in characters the OCR read
    /// differently over time ('O'/'0', 'l'/'I', '一'/'ー').
    /// </summary>
    private static bool IsOcrVariant(ScreenChatMessage left, ScreenChatMessage right)
    {
        static string Fold(string text) => Normalize(text)
            .Replace('0', 'o').Replace('O', 'o')
            .Replace('一', 'ー').Replace('l', 'I');
        // Texts shorter than five characters are never treated as variants, since folding would
        // make short rows collide too easily.
        return left.Text.Length >= 5 &&
               SamePlayer(left, right) &&
               ChannelKey(left) == ChannelKey(right) &&
               Fold(left.Text) == Fold(right.Text);
    }

    private static bool SameMessage(ScreenChatMessage left, ScreenChatMessage right)
    {
        if (Normalize(left.Text) != Normalize(right.Text))
            return false;
        // Channels must agree, unless both messages carry metadata and one of them
        // has no channel.
        if (!string.Equals(ChannelKey(left), ChannelKey(right), StringComparison.OrdinalIgnoreCase) &&
            !(left.Metadata is not null && right.Metadata is not null && (ChannelKey(left).Length == 0 || ChannelKey(right).Length == 0)))
            return false;
        return SamePlayer(left, right) ||
               (SamePosition(left, right) && SimilarSpeaker(left, right));
    }

    /// <summary>Positional identity, tolerant only of small offset noise.</summary>
    private static bool SamePosition(ScreenChatMessage left, ScreenChatMessage right)
    {
        if (left.VisualTop is not { } leftTop || right.VisualTop is not { } rightTop ||
            left.VisualLeft is not { } leftLeft || right.VisualLeft is not { } rightLeft)
            return false;
        // The vertical tolerance is 30% of the height, with at least 3 pixels; height 16 allows
        // 4.8. The horizontal tolerance is a fixed 6 pixels.
        return Math.Abs(leftTop - rightTop) <=
                   Math.Max(3, (left.VisualHeight ?? 16) * 0.3) &&
               Math.Abs(leftLeft - rightLeft) <= 6;
    }

    /// <summary>Speaker names that are not equal but read as one speaker under OCR variance.</summary>
    private static bool SimilarSpeaker(ScreenChatMessage left, ScreenChatMessage right)
    {
        static string Name(ScreenChatMessage message) =>
            new((message.Metadata?.Player ?? message.Player).Where(f => !char.IsWhiteSpace(f)).ToArray());
        // Each small kana maps to its full-size form at the same index in the second string. The
        // two strings must stay aligned.
        static string Kana(string value) => new(value.Select(g =>
        {
            var small = "ァィゥェォャュョッヮぁぃぅぇぉゃゅょっゎ".IndexOf(g);
            return small < 0 ? g : "アイウエオヤユヨツワあいうえおやゆよつわ"[small];
        }).ToArray());
        var a = Name(left);
        var b = Name(right);
        // Same name read with small and full-size kana swapped.
        if (a.Length >= 2 && a != b && Kana(a) == Kana(b))
            return true;
        // Names of at least six characters and about equal length may differ by
        // at most one character (substitution, insertion or deletion).
        if (Math.Min(a.Length, b.Length) < 6 || Math.Abs(a.Length - b.Length) > 1)
            return false;
        var i = 0;
        var j = 0;
        var differences = 0;
        // This is a single walk that allows one edit. On a mismatch it advances the longer side,
        // or both sides when the lengths are equal. For example, "Player1" against "Playerl" gives
        // one substitution.
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j])
            {
                i++;
                j++;
                continue;
            }
            if (++differences > 1)
                return false;
            if (a.Length >= b.Length)
                i++;
            if (b.Length >= a.Length)
                j++;
        }
        // Leftover characters at either end count as edits too. For example, "Abcdef" against
        // "Abcdefg" gives 0 + 0 + 1 = 1.
        return differences + (a.Length - i) + (b.Length - j) <= 1;
    }

    private static bool SamePlayer(ScreenChatMessage left, ScreenChatMessage right)
    {
        var a = left.Metadata?.Player ?? left.Player;
        var b = right.Metadata?.Player ?? right.Player;
        // A role suffix counts as the same player only when the other side's metadata
        // supplied that role. Never merge differing visible roles by a shared prefix.
        if (!string.Equals(a, b, StringComparison.Ordinal) &&
            !RoleSuffixMatches(a, b, right.Metadata?.RoleOriginal) &&
            !RoleSuffixMatches(b, a, left.Metadata?.RoleOriginal))
            return left.Metadata is not null && right.Metadata is not null && (a.Length == 0 || b.Length == 0);
        return true;
    }

    private static bool RoleSuffixMatches(string fullPlayer, string player, string? confirmedRole)
    {
        // The role must come from metadata. An empty or whitespace role never produces a suffix
        // match.
        return !string.IsNullOrWhiteSpace(confirmedRole) &&
               (string.Equals(fullPlayer, player + " (" + confirmedRole + ")", StringComparison.Ordinal) ||
                string.Equals(fullPlayer, player + "（" + confirmedRole + "）", StringComparison.Ordinal) ||
                string.Equals(fullPlayer, player + "(" + confirmedRole + ")", StringComparison.Ordinal));
    }

    private static string ChannelKey(ScreenChatMessage message) =>
        string.IsNullOrWhiteSpace(message.Metadata?.ChannelKind) ? message.Channel : message.Metadata.ChannelKind;

    /// <summary>Forget confirmations and, unless preserved, the snapshot history.</summary>
    public void Reset(bool preserveKnownMessages = false)
    {
        previousRows = [];
        initialized = false;
        obscured = false;
        reviewFingerprint = "";
        reviewObservations = 0;
        LastParseSummary = null;
        identityUpdates.Clear();
        trackingDecisions.Clear();
        viewport = [];
        // When messages are preserved, the history still lets rows that were seen before
        // re-enabling be recognized as known.
        if (!preserveKnownMessages)
            snapshots.Clear();
        NeedsConfirmation = true;
    }

    /// <summary>
    /// A sampled frame was withheld. Every occurrence needs a fresh pair of
    /// consecutive clean frames before it is confirmed.
    /// </summary>
    public void InvalidatePending()
    {
        // Occurrences stay in the viewport with a count of zero, so ids and handled state survive
        // the withheld frame.
        viewport = viewport.Select(v => v with { Frames = 0 }).ToArray();
        NeedsConfirmation = true;
    }

    private static string Normalize(string text) =>
        // Collapse whitespace, then join CJK characters separated by whitespace while
        // leaving ordinary spacing between other words unchanged.
        Regex.Replace(Regex.Replace(text.Trim(), @"\s+", " "), @"(?<=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}])\s+(?=[\p{IsHiragana}\p{IsKatakana}\p{IsCJKUnifiedIdeographs}])", "");
}
