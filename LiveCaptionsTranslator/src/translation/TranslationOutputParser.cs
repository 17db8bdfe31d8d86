using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GameVoiceCN.Shared;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Splits model output into translation, display pronunciation, speech text and a corrected
/// original, following the output contract the prompt asked for. Streamed partial output is parsed
/// as far as it goes; null means nothing usable has arrived yet.
/// </summary>
public static class TranslationOutputParser
{
    private static readonly string[] ClosingMarkers = ["[/pronunciation]", "[/pronunciations]", "[/right pronunciations]", "```"];

    /// <summary>The JSON and labelled-text contracts carry fields; the plain contract does not.</summary>
    public static bool HasFields(string? contract) =>
        contract is SelfTranslationOutputContract.Json or SelfTranslationOutputContract.PronunciationText;

    /// <summary>
    /// Parses by contract. Without a field contract the shape is taken from the text itself: a JSON
    /// object, text with a reading label, or plain translation.
    /// </summary>
    /// <param name="pronunciationOwnsReading">
    /// When true the pronunciation field alone carries the reading, so a reading section the model
    /// left inside the translation is cut out of it.
    /// </param>
    public static TranslationOutputParseResult? ParseForContract(
        string text,
        bool isFinal = true,
        string? contract = null,
        bool pronunciationOwnsReading = false,
        PronunciationMode? pronunciationMode = null)
    {
        text ??= "";
        return contract switch
        {
            SelfTranslationOutputContract.Json => Parse(text, isFinal, pronunciationOwnsReading, pronunciationMode),
            SelfTranslationOutputContract.PronunciationText => ParseReadingText(text, isFinal, pronunciationMode),
            _ when StripFence(text.Trim()).StartsWith('{') => Parse(text, isFinal, pronunciationOwnsReading, pronunciationMode),
            _ when SelfTranslationOutputContract.ContainsReadingLabel(text) => ParseReadingText(text, isFinal, pronunciationMode),
            _ => new TranslationOutputParseResult(text.Trim(), "", "", false, false, "", isFinal)
        };
    }

    /// <summary>
    /// Parses the JSON contract: {"translation", "pronunciation", "speech_text", "finalOriginal"}.
    /// A stream cut inside the object still yields the translation read so far; it is complete once
    /// its closing quote has arrived.
    /// </summary>
    public static TranslationOutputParseResult? Parse(
        string text,
        bool isFinal,
        bool pronunciationOwnsReading = false,
        PronunciationMode? pronunciationMode = null)
    {
        var body = StripFence((text ?? "").Trim());
        if (!body.StartsWith('{'))
        {
            // A fence still arriving is not yet readable. Otherwise the model ignored the JSON
            // contract; its text is still the translation, reported with a warning once final.
            if (body.Length == 0 || body.StartsWith('`'))
                return isFinal ? new TranslationOutputParseResult("", "", "", false, true) : null;
            return Finish(body, "", "", "", false, isFinal, isFinal, translationComplete: isFinal,
                pronunciationOwnsReading, pronunciationMode);
        }

        string translation, pronunciation, speechText, finalOriginal;
        bool translationComplete, warning;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return isFinal ? new TranslationOutputParseResult("", "", "", false, true) : null;
            translation = ReadString(root, "translation");
            pronunciation = ReadString(root, "pronunciation");
            speechText = ReadString(root, "speech_text", "speechText");
            finalOriginal = ReadString(root, "finalOriginal", "final_original");
            translationComplete = !string.IsNullOrWhiteSpace(translation);
            warning = !translationComplete;
        }
        catch (JsonException)
        {
            // Incomplete or damaged JSON: read each field as far as it goes.
            if (!TryReadPartialString(body, "translation", out translation, out translationComplete))
                return isFinal ? new TranslationOutputParseResult("", "", "", false, true) : null;
            TryReadPartialString(body, "pronunciation", out pronunciation, out _);
            speechText = TryReadPartialString(body, "speech_text", out var speech, out var speechClosed) && speechClosed ? speech : "";
            finalOriginal = (TryReadPartialString(body, "finalOriginal", out var original, out var originalClosed)
                || TryReadPartialString(body, "final_original", out original, out originalClosed)) && originalClosed ? original : "";
            // A final reply that is not valid JSON is suspect even when its translation closed.
            warning = isFinal;
        }
        return Finish(translation, pronunciation, speechText, finalOriginal, true, isFinal, warning, translationComplete,
            pronunciationOwnsReading, pronunciationMode);
    }

    /// <summary>
    /// Joins a translation and its reading in the labelled-text contract's form.
    /// </summary>
    public static string SerializePronunciationText(string translation, string pronunciation) =>
        (translation ?? "").Trim() + SelfTranslationOutputContract.ReadingSeparator + (pronunciation ?? "").Trim();

    /// <summary>
    /// Accepts the model's corrected original only when it is the recognized text with nothing
    /// changed except registered ambiguous spans, each either kept or replaced by one of its listed
    /// correction targets. Returns the accepted text, or null.
    /// </summary>
    public static string? ValidateFinalOriginal(
        string recognizedText,
        string finalOriginal,
        IReadOnlyList<MatchedTranslationTerm>? matchedTerms)
    {
        var candidate = (finalOriginal ?? "").Trim();
        if (candidate.Length == 0 || string.IsNullOrEmpty(recognizedText)) return null;
        var spans = new List<(int Start, int Length, string[] Options)>();
        foreach (var group in (matchedTerms ?? Array.Empty<MatchedTranslationTerm>())
                     .Where(term => term.SourceIsAmbiguousMisrecognition
                         && !string.IsNullOrWhiteSpace(term.CorrectionTargetText)
                         && term.StartIndex >= 0 && term.Length > 0
                         && term.StartIndex + term.Length <= recognizedText.Length)
                     .GroupBy(term => (term.StartIndex, term.Length))
                     .OrderBy(group => group.Key.StartIndex))
        {
            // Overlapping spans cannot both be replaced; the earlier one is kept.
            if (spans.Count > 0 && group.Key.StartIndex < spans[^1].Start + spans[^1].Length) continue;
            spans.Add((group.Key.StartIndex, group.Key.Length,
                [recognizedText.Substring(group.Key.StartIndex, group.Key.Length),
                    .. group.Select(term => term.CorrectionTargetText).Distinct(StringComparer.Ordinal)]));
        }
        return MatchesCorrection(recognizedText, 0, candidate, 0, spans, 0) ? candidate : null;
    }

    private static bool MatchesCorrection(
        string recognized, int recognizedIndex, string candidate, int candidateIndex,
        List<(int Start, int Length, string[] Options)> spans, int spanIndex)
    {
        if (spanIndex == spans.Count)
            return recognized.AsSpan(recognizedIndex).SequenceEqual(candidate.AsSpan(candidateIndex));
        var span = spans[spanIndex];
        var literal = recognized.AsSpan(recognizedIndex, span.Start - recognizedIndex);
        if (!candidate.AsSpan(candidateIndex).StartsWith(literal, StringComparison.Ordinal)) return false;
        candidateIndex += literal.Length;
        foreach (var option in span.Options)
            if (candidate.AsSpan(candidateIndex).StartsWith(option, StringComparison.Ordinal)
                && MatchesCorrection(recognized, span.Start + span.Length, candidate, candidateIndex + option.Length, spans, spanIndex + 1))
                return true;
        return false;
    }

    /// <summary>
    /// Parses the labelled-text contract: the translation, a line [pronunciation], then the reading.
    /// The translation is complete once the label has arrived.
    /// </summary>
    private static TranslationOutputParseResult ParseReadingText(string text, bool isFinal, PronunciationMode? pronunciationMode)
    {
        var (index, length) = FindReadingLabel(text);
        if (index >= 0)
        {
            var translation = StripFence(text[..index].Trim());
            var pronunciation = StripClosingMarkers(text[(index + length)..]);
            // A label with nothing before it leaves no boundary to trust.
            if (translation.Length == 0)
                return new TranslationOutputParseResult("", pronunciation, "", true, true);
            return Finish(translation, pronunciation, "", "", true, isFinal, false, true, false, pronunciationMode);
        }
        if (!isFinal)
            return new TranslationOutputParseResult(StripFence(WithoutPartialLabel(text).Trim()), "", "", false, false);
        // A final reply without the mandatory label keeps a one-line answer as the translation with
        // a warning; several lines may hold an unlabelled reading, so the translation is unknown.
        var trimmed = StripFence(text.Trim());
        var lines = trimmed.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new TranslationOutputParseResult(trimmed, "", "", false, true, "", lines.Length <= 1 && trimmed.Length > 0);
    }

    private static TranslationOutputParseResult Finish(
        string translation, string pronunciation, string speechText, string finalOriginal,
        bool structured, bool isFinal, bool warning, bool translationComplete,
        bool pronunciationOwnsReading, PronunciationMode? pronunciationMode)
    {
        if (pronunciationOwnsReading)
        {
            var (index, length) = FindReadingLabel(translation);
            if (index >= 0)
            {
                if (string.IsNullOrWhiteSpace(pronunciation)) pronunciation = StripClosingMarkers(translation[(index + length)..]);
                translation = translation[..index];
            }
        }
        translation = translation.Trim();
        pronunciation = pronunciation.Trim();
        var readingExpected = pronunciationMode is { } mode && mode != PronunciationMode.None;
        // A reading in the wrong script is dropped, and a final reply missing a requested reading
        // is flagged; the separated translation stays usable.
        if (pronunciation.Length > 0 && !FitsMode(pronunciation, pronunciationMode))
        {
            pronunciation = "";
            warning = true;
        }
        else if (isFinal && translationComplete && readingExpected && pronunciation.Length == 0)
        {
            warning = true;
        }
        return new TranslationOutputParseResult(translation, pronunciation, speechText.Trim(), structured, warning,
            finalOriginal.Trim(), translationComplete && translation.Length > 0);
    }

    private static bool FitsMode(string pronunciation, PronunciationMode? mode) => mode switch
    {
        PronunciationMode.Kana => pronunciation.Any(IsKana),
        PronunciationMode.Romaji or PronunciationMode.Pinyin =>
            pronunciation.Any(char.IsAsciiLetter) && !pronunciation.Any(character => IsKana(character) || IsHan(character)),
        _ => true
    };

    private static bool IsKana(char character) => character is >= '\u3040' and <= '\u30FF';

    private static bool IsHan(char character) => character is >= '\u3400' and <= '\u9FFF';

    private static (int Index, int Length) FindReadingLabel(string text)
    {
        var found = (Index: -1, Length: 0);
        foreach (var label in SelfTranslationOutputContract.ReadingLabels)
        {
            var index = text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && (found.Index < 0 || index < found.Index)) found = (index, label.Length);
        }
        return found;
    }

    /// <summary>
    /// Drops a last line that is the start of a reading label still streaming in, such as "[pron".
    /// </summary>
    private static string WithoutPartialLabel(string text)
    {
        var lineStart = text.LastIndexOf('\n') + 1;
        var last = text[lineStart..].Trim();
        return last.StartsWith('[') && SelfTranslationOutputContract.ReadingLabels.Any(label =>
                label.StartsWith(last, StringComparison.OrdinalIgnoreCase))
            ? text[..lineStart]
            : text;
    }

    private static string StripClosingMarkers(string text)
    {
        var result = text.Trim();
        foreach (var marker in ClosingMarkers)
        {
            var index = result.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0) result = result[..index].Trim();
        }
        return result;
    }

    /// <summary>
    /// Removes a Markdown fence around the reply: the opening fence line with any language tag, and
    /// a closing fence at the end.
    /// </summary>
    private static string StripFence(string text)
    {
        if (!text.StartsWith("```", StringComparison.Ordinal)) return text;
        var firstLine = text.IndexOf('\n');
        if (firstLine < 0) return text;
        text = text[(firstLine + 1)..].Trim();
        return text.EndsWith("```", StringComparison.Ordinal) ? text[..^3].Trim() : text;
    }

    private static string ReadString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
            if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? "";
        return "";
    }

    /// <summary>
    /// Reads a JSON string value from text that may stop anywhere inside it. closed tells whether
    /// its closing quote arrived; an escape cut in half is left out.
    /// </summary>
    private static bool TryReadPartialString(string json, string name, out string value, out bool closed)
    {
        value = "";
        closed = false;
        var match = Regex.Match(json, "\"" + Regex.Escape(name) + "\"\\s*:\\s*\"", RegexOptions.CultureInvariant);
        if (!match.Success) return false;
        var builder = new StringBuilder();
        for (var index = match.Index + match.Length; index < json.Length; index++)
        {
            var character = json[index];
            if (character == '"')
            {
                closed = true;
                break;
            }
            if (character != '\\')
            {
                builder.Append(character);
                continue;
            }
            if (index + 1 >= json.Length) break;
            var escape = json[++index];
            if (escape == 'u')
            {
                if (index + 4 >= json.Length
                    || !int.TryParse(json.AsSpan(index + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out var code))
                    break;
                builder.Append((char)code);
                index += 4;
                continue;
            }
            builder.Append(escape switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                'b' => '\b',
                'f' => '\f',
                _ => escape
            });
        }
        value = builder.ToString();
        return true;
    }
}
