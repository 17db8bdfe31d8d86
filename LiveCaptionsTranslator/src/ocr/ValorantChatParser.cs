/*
 * Turns OCR text boxes from a chat panel into chat messages, and records why each row was kept or
 * dismissed. VisualRows first merges boxes into rows ordered top to bottom. ExtractHeader then
 * splits each row's leading bracketed labels and "player:" speaker from the body. Parse walks the
 * rows in order: it starts a pending message at each header row and appends the wrapped rows that
 * CanContinue accepts by geometry. A message is kept only when its channel, its layout
 * (HasChatLayout against anchor rows or known messages) or its shape confirms it; otherwise it is
 * counted under a dismissal reason in the summary.
 */
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.ocr;

/// <summary>
/// Parses Valorant's chat panel from recognised text rows.
/// </summary>
public static class ValorantChatParser
{
    /// <summary>
    /// Matches one leading bracketed token of 1 to 28 characters, accepting ASCII, full-width or
    /// corner brackets in any pairing, e.g. "[Team] Ann: hi" gives label "Team" and rest "Ann: hi".
    /// </summary>
    private static readonly Regex Prefix = new(
        @"^\s*(?<prefix>[\[【(（](?<label>[^\]】)）]{1,28})[\]】)）])\s*(?<rest>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// The player is everything before the first ASCII or full-width colon and may be empty; if
    /// that colon comes after 80 characters the line does not match.
    /// </summary>
    private static readonly Regex Speaker = new(
        @"^(?<player>[^:：]{0,80})[:：]\s*(?<body>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// Anchored only at the start, so any text that begins with an input-box phrase matches,
    /// whatever follows.
    /// </summary>
    private static readonly Regex InputPrompt = new(
        @"^(?:(?:type|enter|send)(?:\s+(?:a|your))?\s+(?:message|text)|(?:点击|點擊|按下?|输入|輸入).{0,18}(?:聊天|消息|訊息|发送|發送|Enter)|(?:メッセージ|チャット).{0,12}(?:入力|送信))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Whole-string match for settings, audio and scoreboard words that can look like a "name:"
    /// speaker; Parse distrusts such speakers unless known messages already contain that player.
    /// </summary>
    private static readonly Regex MenuLabel = new(
        @"^(?:system|server|システム|系统|系統|volume|audio|master(?: volume)?|music|voice|sensitivity|settings|store|video|graphics|quality|resolution|fps|ping|score|credits|主音量|总音量|総音量|音量|音频|音頻|设置|設定|感度|画質|クレジット|剩余|残り)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Removes whitespace after a CJK or full-width character when CJK or ASCII alphanumeric text
    /// follows, e.g. "你 好 abc" becomes "你好abc"; spaces between ASCII words are kept.
    /// </summary>
    private static readonly Regex CjkSpacesAfter = new(
        @"(?<=[\u3000-\u30ff\u3400-\u9fff\uff01-\uff60])\s+(?=[\u3000-\u30ff\u3400-\u9fff\uff01-\uff60A-Za-z0-9])",
        RegexOptions.Compiled);

    /// <summary>
    /// Covers the reverse seam, ASCII letter or digit before CJK, e.g. "abc 你" becomes "abc你".
    /// </summary>
    private static readonly Regex CjkSpacesBefore = new(
        @"(?<=[A-Za-z0-9])\s+(?=[\u3000-\u30ff\u3400-\u9fff\uff01-\uff60])",
        RegexOptions.Compiled);

    /// <summary>
    /// These two keys are never saved as chat; Commit, the anchor filter and identity resolution
    /// all consult this check.
    /// </summary>
    public static bool IsFilteredChannel(string channelKind) =>
        channelKind is "broadcast" or "system";

    /// <summary>
    /// Both the kind and the raw channel token are re-mapped, so either field carrying a
    /// recognisable label is enough; null metadata is not filtered.
    /// </summary>
    public static bool IsFilteredMetadata(ScreenChatMetadata? metadata) =>
        metadata is not null &&
        (IsFilteredChannel(ChannelKind(metadata.ChannelKind)) || IsFilteredChannel(ChannelKind(metadata.Channel)));

    /// <param name="knownMessages">Current deduped chat messages serving as a positive layout alignment model.</param>
    public static (ScreenChatMessage[] Messages, ChatParseSummary Summary) Parse(
        IEnumerable<OcrChatLine> input,
        double captureHeight,
        double captureWidth = double.PositiveInfinity,
        IReadOnlyList<OcrChatLine>? previousRows = null,
        IReadOnlyList<ScreenChatMessage>? knownMessages = null,
        Func<ScreenChatMetadata, ScreenChatMetadata>? resolveIdentity = null)
    {
        // Dismissal counts by reason, e.g. two unconfirmed rows and one prompt give
        // unconfirmed_chat=2 and input_prompt=1; their sum becomes the summary's dismissed total.
        var reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        static void Dismiss(Dictionary<string, int> reasons, string reason) =>
            reasons[reason] = reasons.GetValueOrDefault(reason) + 1;
        var decisions = new List<ChatParseDecision>();
        var rows = VisualRows(input).ToArray();
        // Headers are extracted once, indexed in parallel with rows, so headers[i] always belongs
        // to rows[i].
        var headers = rows.Select(row => ExtractHeader(row.Text)).ToArray();
        // Anchors start as unclipped rows with a recognised, unfiltered channel and no prompt-like
        // player or body; trusted rows are appended during the loop, so later rows can line up
        // with them.
        var anchors = rows.Where((row, index) =>
        {
            var header = headers[index];
            return header is not null
                && header.Metadata.ChannelKind.Length > 0 && !IsFilteredChannel(header.Metadata.ChannelKind)
                && !InputPrompt.IsMatch(header.Metadata.Player)
                && (header.Metadata.Player.Length > 0 || !InputPrompt.IsMatch(header.Body))
                && row.IsClipped != true;
        }).ToList();
        var messages = new List<ScreenChatMessage>();
        // first is the message's header row, used for indent checks; last is the latest appended
        // row, used for the vertical gap.
        ScreenChatMessage? pending = null;
        OcrChatLine? first = null, last = null;
        // trusted and clipped belong to the pending message and Commit resets them; review
        // persists for the whole parse.
        var trusted = false;
        var clipped = false;
        var review = false;
        // With nothing pending this does nothing, which lets the loop call it before every new
        // header and once after the end. A filtered channel is dismissed under its own key, an
        // untrusted message as unconfirmed_chat, and a trusted one whose player, or body when
        // there is no player, looks like the input prompt as input_prompt.
        void Commit()
        {
            if (pending is null) return;
            var filteredReason = IsFilteredChannel(pending.Metadata.ChannelKind) ? pending.Metadata.ChannelKind
                : trusted
                    ? (InputPrompt.IsMatch(pending.Player) || pending.Player.Length == 0 && InputPrompt.IsMatch(pending.Text) ? "input_prompt" : null)
                    : "unconfirmed_chat";
            if (filteredReason is not null)
            {
                Dismiss(reasons, filteredReason);
                review |= filteredReason == "unconfirmed_chat";
                // Dismissed messages still carry IsComplete, so the decision log shows whether the
                // rejected text was clipped.
                decisions.Add(new("filtered", filteredReason, pending with { IsComplete = !clipped }));
            }
            else
            {
                var text = Normalize(pending.Text);
                // A row clipped by the screen capture is not a trustworthy sentence boundary,
                // even if the model happens to end it with punctuation.
                var complete = text.Length > 0 && !clipped;
                messages.Add(pending with { Text = text, IsComplete = complete });
                decisions.Add(new("candidate", complete ? "chat_structure" : "incomplete_boundary", messages[^1]));
                review |= !complete;
            }
            pending = null;
            first = last = null;
            trusted = clipped = false;
        }
        for (var index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            var header = headers[index];
            // E.g. with rows 20 high, a row starting 25 pixels below the previous top (gap 5) and
            // indented 12 from the header fits as a wrap.
            var continuesGeometry = pending is not null && first is not null && last is not null
                && CanContinue(first, last, row, captureWidth);
            // The engine sometimes omits a closing bracket/colon. Treat any visually plausible
            // wrapped row as a correction source instead of making the filtered/system row final.
            var splitOrMalformedHeader = header is not null &&
                (first is null || row.X <= first.X + row.Height * 0.5 ||
                 header.HasLabels && header.HasSpeaker ||
                 header.HasSpeaker && row.X <= first.X + row.Height * 0.6);
            // A row matching the input prompt is never joined, so it is dismissed on its own; raw
            // lines stay newline-separated.
            if (!splitOrMalformedHeader &&
                pending is not null && first is not null && last is not null &&
                continuesGeometry && !InputPrompt.IsMatch(row.Text))
            {
                pending = pending with { Text = Join(pending.Text, row.Text), RawText = pending.RawText + "\n" + row.Text };
                // Without an explicit flag, a row touching the top edge or reaching the bottom of
                // the capture counts as clipped, which makes the whole message incomplete.
                clipped |= row.IsClipped ?? (row.Y <= 0 || row.Y + row.Height >= captureHeight);
                last = row;
                continue;
            }
            // Any row that is not a continuation closes the current message first.
            Commit();
            if (header is null)
            {
                // A header-less row is still accepted when a known message with the same
                // normalised text sat within 0.4 row heights vertically and 6 pixels horizontally;
                // it becomes a header with empty metadata and the whole row as body.
                var known = knownMessages?.FirstOrDefault(message =>
                    Normalize(message.Text) == Normalize(row.Text) && message.VisualTop is { } top && message.VisualLeft is { } left &&
                    Math.Abs(top - row.Y) < row.Height * 0.4 && Math.Abs(left - row.X) < 6);
                if (known is not null && !InputPrompt.IsMatch(row.Text))
                    header = new(new("", "", "", "", ""), row.Text, 0, false, false);
            }
            if (header is null)
            {
                // Other header-less rows are dismissed at once, outside Commit, with their
                // position kept for the decision log, and always set review.
                var reason = InputPrompt.IsMatch(row.Text) ? "input_prompt" : "unconfirmed_chat";
                Dismiss(reasons, reason);
                review = true;
                decisions.Add(new("filtered", reason, new("", "", row.Text) { RawText = row.Text,
                    VisualTop = row.Y, VisualLeft = row.X, VisualHeight = row.Height }));
                continue;
            }
            // Filtered channels skip identity resolution; without a resolver the parsed header is
            // used.
            var metadata = IsFilteredChannel(header.Metadata.ChannelKind)
                ? header.Metadata
                : resolveIdentity?.Invoke(header.Metadata) ?? header.Metadata;
            var structuredChannel = metadata.ChannelKind.Length > 0;
            var layout = HasChatLayout(row, anchors, knownMessages ?? Array.Empty<ScreenChatMessage>(), captureWidth, metadata.Player);
            // The no-labels, no-speaker case only arises from the known-text header built above;
            // the checks below can still revoke trust for rows without a channel.
            trusted = structuredChannel || layout ||
                      (!header.HasLabels && !header.HasSpeaker);
            // A menu word counts only when no known message already has that player, so a real
            // player with such a name keeps working.
            var menuLabel = MenuLabel.IsMatch(metadata.Player) &&
                            !(knownMessages ?? Array.Empty<ScreenChatMessage>()).Any(message =>
                                string.Equals(message.Metadata?.Player ?? message.Player, metadata.Player, StringComparison.Ordinal));
            // Long player strings, a slash, a stray ']' without labels, or a body starting with //
            // mark a label or link line rather than chat.
            if (!structuredChannel && (menuLabel || InputPrompt.IsMatch(metadata.Player) ||
                metadata.Player.Length > 60 || metadata.Player.Contains('/') ||
                !header.HasLabels && metadata.Player.Contains(']') || header.Body.StartsWith("//", StringComparison.Ordinal)))
            {
                // A settings/help label beginning with `[` is not a rule-colored chat player.
                // Route it through the same ordinary-dialog rejection path instead of saving it.
                trusted = false;
            }
            // Labels with no recognised channel, an empty player and an empty RoleOriginal are not
            // enough to trust the row.
            if (!structuredChannel && metadata.Player.Length == 0 && metadata.RoleOriginal.Length == 0 && header.HasLabels)
            {
                trusted = false;
            }
            // Evidence records which rule admitted the row; OcrConfidence is the merged row's
            // lowest segment confidence.
            pending = new(metadata.Player, metadata.ChannelKind, header.Body)
            {
                Metadata = metadata with
                {
                    Evidence = structuredChannel ? "leading_channel_and_layout"
                        : trusted ? "identity_and_chat_layout" : "unconfirmed_labels",
                    OcrConfidence = row.Confidence
                },
                RawText = row.Text,
                VisualTop = row.Y,
                VisualLeft = row.X,
                VisualHeight = row.Height
            };
            first = last = row;
            clipped = row.IsClipped ?? row.Y <= 0 || row.Y + row.Height >= captureHeight;
            // Trusted rows become anchors for HasChatLayout on the rows below.
            if (trusted && !IsFilteredChannel(metadata.ChannelKind)) anchors.Add(row);
        }
        // The last message has no following header to trigger Commit.
        Commit();
        return (messages.ToArray(), new(rows.Length, messages.Count,
            messages.Count(m => !m.IsComplete), reasons.Values.Sum(), reasons, review)
        { Decisions = decisions });
    }

    private sealed record Header(
        ScreenChatMetadata Metadata,
        string Body,
        int BodyOffset,
        bool HasSpeaker,
        bool HasLabels);

    /// <summary>
    /// Stores a channel as a language-neutral key while retaining the current client
    /// language in the game and token columns.
    /// </summary>
    /// <remarks>
    /// Leading bracketed tokens may carry a channel and/or a status such as dead;
    /// they are kept as separate fields.
    /// </remarks>
    private static Header? ExtractHeader(string text)
    {
        var body = text;
        var offset = 0;
        var tags = new List<(string Token, string Label, string Kind)>();
        var status = "";
        var statusKind = "";
        // Peels up to six leading bracketed tokens; a dead token goes to Status, and every other
        // token goes to tags with its channel kind, possibly empty.
        for (var count = 0; count < 6; count++)
        {
            var match = Prefix.Match(body);
            if (!match.Success) break;
            var token = match.Groups["prefix"].Value;
            var raw = match.Groups["label"].Value;
            var kind = ChannelKind(raw);
            var rest = match.Groups["rest"].Value;
            var statusToken = NormalizeTag(raw) is "dead" or "死亡" or "阵亡" or "陣亡" or "デッド" ? "dead" : "";
            if (kind.Length == 0 && statusToken.Length == 0)
            {
                // After a channel tag, an unknown bracketed token only counts as a label
                // when a speaker or another bracketed token follows it.
                if (tags.Any(tag => tag.Kind.Length > 0) && !Speaker.IsMatch(rest) && !Prefix.IsMatch(rest)) break;
            }
            if (statusToken.Length > 0)
            {
                status = token;
                statusKind = statusToken;
            }
            else
            {
                tags.Add((token, raw, kind));
            }
            // offset adds the index of rest within each successive body, so it ends at the
            // unlabelled part of the original text, e.g. "[Team] [Dead] Ann: hi" gives 7, then 14.
            offset += match.Groups["rest"].Index;
            body = rest;
        }
        var speaker = Speaker.Match(body);
        // Preserve URL text as chat body even when a wrapped URL begins with //.
        if (speaker.Success && speaker.Groups["body"].Value.StartsWith("//", StringComparison.Ordinal))
            speaker = Match.Empty;
        // hasLabels means at least one bracketed token was consumed.
        var hasLabels = offset > 0;
        if (!hasLabels && !speaker.Success) return null;
        // A filtered channel outranks other tags, so a line tagged both ways is classified as
        // filtered; FirstOrDefault on the tuple yields null strings when nothing matches, which
        // the Kind checks rely on.
        var filtered = tags.FirstOrDefault(tag => IsFilteredChannel(tag.Kind));
        var channel = filtered.Kind is not null ? filtered : tags.FirstOrDefault(tag => tag.Kind.Length > 0);
        var unclassified = tags.Where(tag => tag.Kind.Length == 0).Select(tag => tag.Token).ToArray();
        var channelKind = channel.Kind ?? "";
        // Labels without a speaker need a recognised channel; otherwise the row is plain text.
        if (!speaker.Success && channelKind.Length == 0) return null;
        var outputBody = speaker.Success ? speaker.Groups["body"].Value : body;
        var bodyOffset = offset + (speaker.Success ? speaker.Groups["body"].Index : 0);
        var player = speaker.Success ? speaker.Groups["player"].Value.Trim() : "";
        // An unlabelled "x:" line needs a letter or digit in the player, so bare punctuation
        // before a colon is not a header.
        if (!hasLabels && (player.Length == 0 || !player.Any(char.IsLetterOrDigit))) return null;
        var channelToken = channel.Token ?? unclassified.FirstOrDefault() ?? "";
        // For "[Team] [Dead] Ann: hi", bodyOffset is 19, so the first field is "[Team] [Dead]
        // Ann:", the token "[Team]", the player "Ann", the status "[Dead]" and the body "hi".
        return new(new(text[..bodyOffset].TrimEnd(), channelToken, player, "", "")
        {
            ChannelKind = channelKind, Status = status, StatusKind = statusKind,
            UnclassifiedLabels = string.Join('\n', unclassified)
        }, outputBody.Trim(), bodyOffset, speaker.Success, hasLabels);
    }

    /// <summary>
    /// A 20-high row must start at X 0 to 80 (at most a fifth of the capture width), be at least 40
    /// wide, and rows outside heights 8 to 64 never qualify.
    /// </summary>
    private static bool PlausiblePosition(OcrChatLine row, double width) =>
        row.Height is >= 8 and <= 64 && row.X >= 0 &&
        row.X <= Math.Min(width * 0.2, row.Height * 4) && row.Width >= row.Height * 2;

    /// <summary>
    /// Checks whether a row sits where chat rows are drawn and lines up with confirmed chat.
    /// </summary>
    private static bool HasChatLayout(OcrChatLine row, IReadOnlyList<OcrChatLine> anchors,
        IReadOnlyList<ScreenChatMessage> known, double width, string player)
    {
        if (!PlausiblePosition(row, width)) return false;
        // An anchor matches when its left edge is within 0.6 row heights, its height within 35%
        // and its top within four heights; ReferenceEquals stops a row that is already an anchor
        // from matching itself.
        var currentLayout = anchors.Any(other => !ReferenceEquals(other, row) &&
            Math.Abs(other.X - row.X) <= row.Height * 0.6 &&
            Math.Abs(other.Height - row.Height) <= row.Height * 0.35 &&
            Math.Abs(other.Y - row.Y) <= row.Height * 4);
        // Otherwise a player already seen in chat confirms the row.
        var knownContext = player.Length > 0 && known.Any(message =>
            string.Equals(message.Metadata?.Player ?? message.Player, player, StringComparison.Ordinal));
        return currentLayout || knownContext;
    }

    /// <summary>
    /// Strips whitespace and brackets, folds dash variants to one long-vowel mark and lowercases,
    /// so "[ Team ]" and "team" give the same key.
    /// </summary>
    private static string NormalizeTag(string raw) =>
        Regex.Replace(raw, @"[\s\[\]【】()（）]", "")
            .Replace("-", "ー").Replace("—", "ー").Replace("–", "ー").Replace("−", "ー")
            .ToLowerInvariant();

    /// <summary>Maps Valorant's current-language channel labels to stable English keys.</summary>
    /// <remarks>
    /// The raw bracketed token stays in Channel; filtering relies on these keys.
    /// </remarks>
    public static string ChannelKind(string raw) => NormalizeTag(raw) switch
    {
        "team" or "队伍" or "隊伍" or "团队" or "團隊" or "チーム" or "チ一ム" or "チｰム" => "team",
        "all" or "全部" or "全体" or "全體" or "所有" or "全員" or "全て" or "すべて" => "all",
        "party" or "组队" or "小队" or "組隊" or "小隊" or "パーティー" => "party",
        "private" or "whisper" or "ささやき" or "私聊" or "密语" or "密語" or "個別" => "private",
        "broadcast" or "广播" or "廣播" or "アナウンス" or "ブロードキャスト" or "プロードキャスト" => "broadcast",
        "system" or "系統" or "系统" or "システム" => "system",
        _ => ""
    };

    private static bool CanContinue(OcrChatLine first, OcrChatLine last, OcrChatLine next, double width)
    {
        var height = Math.Max(last.Height, next.Height);
        var gap = next.Y - last.Y - last.Height;
        // Rows may overlap by up to 20% or be separated by up to 90% of the taller height, must
        // start no more than 3 pixels left of the header, and must not start beyond its right end
        // plus two heights.
        if (gap < -height * 0.2 || gap > height * 0.9 ||
            next.X < first.X - 3 || next.X > first.X + first.Width + height * 2)
            return false;
        // A wrap then needs a hanging indent of 0.6 heights, or a previous row ending within two
        // heights of the right edge; with unknown width only the indent applies.
        var hangingIndent = next.X >= first.X + height * 0.6;
        var reachesPanelWrap = !double.IsPositiveInfinity(width) && last.X + last.Width >= width - height * 2;
        return hangingIndent || reachesPanelWrap;
    }

    /// <summary>
    /// Groups valid OCR observations into visual rows by vertical overlap, ordered top to bottom.
    /// Segments within a row are joined left to right.
    /// </summary>
    public static IEnumerable<OcrChatLine> VisualRows(IEnumerable<OcrChatLine> input)
    {
        var groups = new List<List<OcrChatLine>>();
        // Boxes with empty text, non-finite coordinates or non-positive sizes are dropped before
        // grouping.
        foreach (var line in input
                     .Where(l => !string.IsNullOrWhiteSpace(l.Text) && double.IsFinite(l.X) && double.IsFinite(l.Y)
                         && double.IsFinite(l.Width) && double.IsFinite(l.Height) && l.Width > 0 && l.Height > 0)
                     .OrderBy(l => l.Y).ThenBy(l => l.X))
        {
            // A box joins the first group holding a box it overlaps vertically by at least 60% of
            // the smaller height, e.g. 20-high boxes at Y 100 and 108 overlap 12 and share a row.
            var group = groups.FirstOrDefault(g => g.Any(other =>
                Math.Min(other.Y + other.Height, line.Y + line.Height) - Math.Max(other.Y, line.Y)
                >= Math.Min(other.Height, line.Height) * 0.6));
            if (group is null)
                groups.Add(new() { line });
            else
                group.Add(line);
        }
        // Each merged row spans the union of its boxes; Confidence is the lowest known value or
        // null; IsClipped is true if any box is clipped, false if only some report it, else null.
        foreach (var current in groups.OrderBy(g => g.Min(l => l.Y)))
        {
            // Segments within a row are joined with single spaces. Normalize later
            // collapses repeated whitespace.
            var text = string.Join(' ', current.OrderBy(l => l.X).Select(p => p.Text.Trim()));
            var minX = current.Min(p => p.X);
            var minY = current.Min(p => p.Y);
            yield return new()
            {
                Y = minY, X = minX, Width = current.Max(p => p.X + p.Width) - minX, Height = current.Max(p => p.Y + p.Height) - minY,
                Text = text,
                Confidence = current.Where(p => p.Confidence.HasValue).Select(p => p.Confidence).Min(),
                IsClipped = current.Any(p => p.IsClipped == true) ? true : current.Any(p => p.IsClipped.HasValue) ? false : null
            };
        }
    }

    /// <summary>
    /// For example, "你" + "好" gives "你好", but "hello" + "world" gives "hello world".
    /// </summary>
    private static string Join(string left, string right)
    {
        left = left.TrimEnd();
        right = right.TrimStart();
        if (left.Length == 0) return right;
        if (right.Length == 0) return left;
        var cjk = IsCjk(left[^1]) || IsCjk(right[0]);
        return left + (cjk ? "" : " ") + right;
    }

    /// <summary>
    /// Same ranges as the CjkSpaces patterns: CJK symbols and kana, CJK ideographs, and full-width
    /// forms.
    /// </summary>
    private static bool IsCjk(char value) =>
        value is >= '\u3000' and <= '\u30ff' or >= '\u3400' and <= '\u9fff' or >= '\uff01' and <= '\uff60';

    /// <summary>
    /// Parse applies this both to kept text and when matching rows against known messages, so both
    /// sides compare in the same form.
    /// </summary>
    private static string Normalize(string text) =>
        CjkSpacesBefore.Replace(CjkSpacesAfter.Replace(Regex.Replace(text.Trim(), @"\s+", " "), ""), "");
}
