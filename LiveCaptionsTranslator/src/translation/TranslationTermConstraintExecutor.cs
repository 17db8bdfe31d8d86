/*
 * Enforces required glossary terms in translated output, where each term reaches the model as an
 * opaque placeholder token mapped to the target text it must become. Streamed partials are shown
 * with their tokens substituted and are held back while a token is only partly written. The last
 * update of the stream is then enforced: tokens are restored, a few narrow rewrites based on the
 * source text are tried, and leftover token fragments are stripped. If terms are still missing and
 * repair is allowed, one non-streamed repair request is sent and its result is enforced again,
 * keeping the first pronunciation. Otherwise the first result is returned, marked not ready for
 * speech, and a warning is logged. For the pronunciation-text and JSON output contracts, only the
 * translation part is enforced and the rest is serialized back unchanged.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Validates model output against exact-term constraints, repairs it at most once,
/// then either returns the corrected text or falls back.
/// </summary>
public static class TranslationTermConstraintExecutor
{
    /// <summary>Stream updates and enforce exact-term constraints on the final result of a segment.</summary>
    /// <param name="allowRepair">When false, unsatisfied output is returned without a repair request.</param>
    public static async IAsyncEnumerable<TranslationUpdate> TranslateStreamAsync(ITranslationProvider provider,
        TranslationRequest request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<TranslationRequest>? onProviderRequest = null,
        bool allowRepair = true)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentNullException.ThrowIfNull(request);
        // With no placeholders there is nothing to enforce, so every update passes through as it
        // is and only the speech-readiness flag is computed.
        if (request.ExactTermPlaceholders is not { Count: > 0 })
        {
            onProviderRequest?.Invoke(request);
            await foreach (var update in provider.TranslateStreamAsync(request, cancellationToken))
                yield return update with { TranslationReadyForSpeech = ReadyForSpeech(request, update) };
            yield break;
        }

        // Holds the most recent update of either kind. If the provider never sends a final update,
        // the last partial is the one enforced and returned below as final.
        TranslationUpdate? last = null;
        onProviderRequest?.Invoke(request);
        await foreach (var update in provider.TranslateStreamAsync(request, cancellationToken))
        {
            last = update;
            // Final updates are not yielded here. They are only remembered, so that the enforced
            // version built after the loop takes their place.
            if (update.IsFinal) continue;
            string? preview = SafePreview(request, update.TranslatedText);
            bool ready = ReadyForSpeech(request, update);
            // A null preview means the text ends partway through a token, or a structured partial
            // cannot be parsed yet, so the update is skipped rather than shown.
            if (preview == null) continue;
            // A partial judged ready for speech gets full enforcement, so what is spoken matches
            // the corrected text; other partials show the substituted preview.
            yield return update with
            {
                TranslatedText = ready ? Enforce(request, preview).Text : preview,
                TranslationReadyForSpeech = ready
            };
        }
        // An empty provider stream yields nothing at all.
        if (last == null) yield break;

        var first = Enforce(request, last.TranslatedText);
        if (first.Satisfied)
        {
            // IsFinal is forced to true even when last was a partial, but speech readiness also
            // requires that last was really final and carried no error.
            yield return last with
            {
                TranslatedText = first.Text,
                IsFinal = true,
                TranslationReadyForSpeech = last.IsFinal && last.Error == TranslationError.None && ReadyForSpeech(request, last)
            };
            yield break;
        }
        // With repair disabled, the best-effort text is returned as final and never marked ready
        // for speech.
        if (!allowRepair)
        {
            yield return last with { TranslatedText = first.Text, IsFinal = true, TranslationReadyForSpeech = false };
            yield break;
        }

        TranslationUpdate? repairUpdate = null;
        TranslationTermEnforcementResult? repaired = null;
        string repairFailure = "";
        try
        {
            var repairRequest = BuildRepairRequest(request, first.Text, first.Missing);
            repairUpdate = await ReadLastAsync(provider, repairRequest, cancellationToken, onProviderRequest);
            if (repairUpdate != null)
            {
                repaired = Enforce(request, repairUpdate.TranslatedText);
                // Pronunciation is taken from the raw initial model text, not the enforced one,
                // and only once the repaired translation is satisfied.
                repaired = PreserveInitialPronunciation(request, last.TranslatedText, repaired);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Errors other than cancellation are kept only as their type name and lead to the
            // degraded path below. Cancellation still propagates to the caller.
            repairFailure = ex.GetType().Name;
        }

        // Usage is merged over both requests: latency and token counts are summed, the repair's
        // request id is preferred, and usage counts as observed only if both requests observed it.
        // Readiness is judged on the repair update carrying the repaired text, so the repair's
        // source-final flag and error decide it.
        if (repaired != null && repaired.Satisfied && repairUpdate != null)
        {
            yield return last with
            {
                TranslatedText = repaired.Text,
                IsFinal = true,
                Latency = last.Latency + repairUpdate.Latency,
                ProviderRequestId = repairUpdate.ProviderRequestId ?? last.ProviderRequestId,
                InputTokens = last.InputTokens + repairUpdate.InputTokens,
                OutputTokens = last.OutputTokens + repairUpdate.OutputTokens,
                CachedInputTokens = last.CachedInputTokens + repairUpdate.CachedInputTokens,
                UsageObserved = last.UsageObserved && repairUpdate.UsageObserved,
                TranslationReadyForSpeech = ReadyForSpeech(request, repairUpdate with { TranslatedText = repaired.Text, IsFinal = true })
            };
            yield break;
        }

        // Degraded path: the text from the first enforcement is returned, not the failed repair,
        // and it is never marked ready for speech.
        DiagnosticLog.Warning("translation-term", BuildDegradedDiagnostic(request, first, repaired, repairFailure));
        yield return last with { TranslatedText = first.Text, IsFinal = true, TranslationReadyForSpeech = false };
    }

    /// <summary>
    /// Speech needs a final source and no error. Field contracts also need a complete, non-blank
    /// parsed translation, and plain output needs a final, non-blank text. In every case the text
    /// must satisfy all exact terms.
    /// </summary>
    private static bool ReadyForSpeech(TranslationRequest request, TranslationUpdate update)
    {
        if (!update.IsSourceFinal || update.Error != TranslationError.None) return false;
        string? contract = request.ComposedPrompt?.OutputContract;
        string speakable;
        if (TranslationOutputParser.HasFields(contract))
        {
            TranslationOutputParseResult? parsed = TranslationOutputParser.ParseForContract(update.TranslatedText, update.IsFinal, contract, false, request.ComposedPrompt?.PronunciationMode);
            if (parsed == null || !parsed.TranslationComplete || string.IsNullOrWhiteSpace(parsed.Translation)) return false;
        }
        else if (!update.IsFinal || string.IsNullOrWhiteSpace(update.TranslatedText))
        {
            return false;
        }
        // Partials often withhold closing delimiters until the final pass, but they still need exact-token grammar review.
        speakable = update.IsFinal || (request.ExactTermPlaceholders?.Count ?? 0) == 0
            ? update.TranslatedText
            : SafePreview(request, update.TranslatedText) ?? update.TranslatedText;
        return Enforce(request, speakable).Satisfied;
    }

    /// <summary>Expose only token text that has already reached its final grammatical location.</summary>
    private static string? SafePreview(TranslationRequest request, string text)
    {
        // Parses the partial with the isFinal argument set to false, so an incomplete structured
        // stream can still give a translation to preview.
        string? contract = request.ComposedPrompt?.OutputContract;
        bool fieldContract = TranslationOutputParser.HasFields(contract);
        var parsed = fieldContract ? TranslationOutputParser.ParseForContract(text, false, contract, true, request.ComposedPrompt?.PronunciationMode) : null;
        if (fieldContract && parsed == null) return null;
        string candidate = fieldContract ? parsed!.Translation! : text;
        // Every fully written token is replaced by its target text before the check for partial
        // tokens below.
        foreach (var placeholder in request.ExactTermPlaceholders ?? Array.Empty<ExactTermPlaceholder>())
            candidate = candidate.Replace(placeholder.Token, placeholder.Term.TargetText, StringComparison.Ordinal);
        // Any proper prefix of a token at the end of the text withholds the preview. Because
        // prefixes start at one character, text ending in just the token's first character is held
        // back until more arrives.
        foreach (var placeholder in request.ExactTermPlaceholders ?? Array.Empty<ExactTermPlaceholder>())
            for (int length = 1; length < placeholder.Token.Length; length++)
                if (candidate.EndsWith(placeholder.Token[..length], StringComparison.Ordinal)) return null;
        // For the pronunciation-text contract, pronunciation is attached only once the translation
        // part is complete.
        if (contract == "translation-pronunciation-text")
            return parsed!.TranslationComplete
                ? TranslationOutputParser.SerializePronunciationText(candidate, parsed.Pronunciation)
                : candidate;
        // Other field contracts are written back as JSON. speech_text is left out for
        // SelfToRoomLanguage, matching the shape Enforce produces.
        return fieldContract ? SerializeStructured(candidate, parsed!.Pronunciation, parsed.SpeechText, includeSpeechText: request.Direction != TranslationDirection.SelfToRoomLanguage) : candidate;
    }

    /// <summary>
    /// Builds one semicolon-separated line from concept ids (made distinct without regard to case),
    /// the missing count, the repair outcome and the first action. When the repair returned no
    /// final update and threw nothing, the repair value is the empty string.
    /// </summary>
    internal static string BuildDegradedDiagnostic(TranslationRequest request,
        TranslationTermEnforcementResult first,
        TranslationTermEnforcementResult? repaired,
        string repairFailure)
    {
        string concepts = string.Join(",", first.Missing.Select(item => item.Term.ConceptId)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        // Keep the reason machine-parseable but never include candidate/request prose, placeholders,
        // token maps, or prompt payloads; DiagnosticLog remains within the repository trust boundary.
        return "term_constraint_degraded; " +
            $"segment={request.Segment.Id}; concepts={concepts}; " +
            $"missing={first.Missing.Count}; repair=" +
            (repaired == null ? repairFailure : repaired.Satisfied ? "satisfied" : "unsatisfied") +
            "; action=" + first.Action;
    }

    /// <summary>
    /// Picks the path by output contract. Structured contracts are parsed first, so that only the
    /// translation is checked and rewritten.
    /// </summary>
    public static TranslationTermEnforcementResult Enforce(TranslationRequest request, string modelText)
    {
        var placeholders = request.ExactTermPlaceholders ?? Array.Empty<ExactTermPlaceholder>();
        // Returns "none" as the action and counts the text as satisfied.
        if (placeholders.Count == 0) return new TranslationTermEnforcementResult(modelText, true, Array.Empty<ExactTermPlaceholder>(), "none");
        if (request.ComposedPrompt?.OutputContract == "translation-pronunciation-text")
        {
            TranslationOutputParseResult? parsed = TranslationOutputParser.ParseForContract(modelText, true, request.ComposedPrompt.OutputContract, false, request.ComposedPrompt.PronunciationMode);
            // Unparseable output counts every placeholder as missing, and it is still stripped of
            // token fragments so no hash reaches captions.
            if (parsed == null || !parsed.TranslationComplete || string.IsNullOrWhiteSpace(parsed.Translation))
                return new TranslationTermEnforcementResult(RemoveGeneratedTokenFragments(modelText), false, placeholders.ToArray(), "reading_text_invalid");
            // Pronunciation is not enforced. It is serialized back next to the enforced
            // translation exactly as parsed.
            var translation = EnforcePlainText(request, parsed.Translation, placeholders);
            return translation with
            {
                Text = TranslationOutputParser.SerializePronunciationText(translation.Text, parsed.Pronunciation),
                Action = "reading_text_" + translation.Action
            };
        }
        if (string.Equals(request.ComposedPrompt?.OutputContract, "translation-pronunciation-json", StringComparison.Ordinal))
        {
            if (!TryParseStructured(modelText, out string translation, out string pronunciation, out string speechText))
                return new TranslationTermEnforcementResult(RemoveGeneratedTokenFragments(modelText), false, placeholders.ToArray(), "structured_invalid");
            var restored = EnforcePlainText(request, translation, placeholders);
            // finalOriginal comes from the general parser, since TryParseStructured does not read
            // it. It is an empty string when that parse gives nothing.
            string finalOriginal = TranslationOutputParser.Parse(modelText, true, true)?.FinalOriginal ?? "";
            string text = SerializeStructured(restored.Text, pronunciation, speechText, finalOriginal, includeSpeechText: request.Direction != TranslationDirection.SelfToRoomLanguage);
            return restored with { Text = text, Action = "structured_" + restored.Action };
        }
        return EnforcePlainText(request, modelText, placeholders);
    }

    /// <summary>
    /// Restores tokens, then tries narrow rewrites for targets still short of their count, strips
    /// fragments, and finally lists which placeholders remain missing.
    /// </summary>
    private static TranslationTermEnforcementResult EnforcePlainText(TranslationRequest request, string modelText, IReadOnlyList<ExactTermPlaceholder> placeholders)
    {
        string text = modelText ?? "";
        var actions = new List<string>();
        // Restore target strings copied literally. A source substitution can move a token away from its
        // translation, so repair decides which uncertain cases are worth the configured second request.
        foreach (var placeholder in placeholders)
            if (text.Contains(placeholder.Token, StringComparison.Ordinal))
            {
                text = text.Replace(placeholder.Token, placeholder.Term.TargetText, StringComparison.Ordinal);
                actions.Add("token_restored");
            }
        // Placeholders sharing a target text are grouped, so two placeholders for the same target
        // require two occurrences of it in the text.
        foreach (var group in placeholders.GroupBy(item => item.Term.TargetText, StringComparer.Ordinal))
        {
            int expected = group.Count();
            // Loops while the count is below expected and the previous step raised it. For
            // example, with expected 2 and count 0, a source rewrite lifts the count to 1 and the
            // loop tries again. If nothing helps, it breaks, and the later rewrites only apply to
            // single-occurrence groups.
            for (int before = -1, count; (count = CountOccurrences(text, group.Key)) < expected && count > before; before = count)
            {
                // All placeholders in the group share a target, and only the first one's source
                // text is searched for.
                var placeholder = group.First();
                // A target that contains its source (or equals it ignoring case) rewrites the same
                // match without adding an occurrence, so such a rewrite is not taken.
                if (TryReplaceFirstSource(text, placeholder.Term.SourceText, placeholder.Term.TargetText, out string replaced)
                    && CountOccurrences(replaced, group.Key) > count)
                {
                    text = replaced;
                    actions.Add("safe_source_replacement");
                }
                else if (expected == 1 && TryReplaceWholeShortTerm(request.SourceText, text, placeholder.Term, out replaced))
                {
                    text = replaced;
                    actions.Add("safe_whole_term_replacement");
                }
                else if (expected == 1 && TryRestoreAdjacentExactTerm(request, text, placeholder.Term, out replaced))
                {
                    text = replaced;
                    actions.Add("adjacent_exact_restored");
                }
                else break;
            }
        }
        // Repair may have replaced the bracketed mapping entirely; strip surviving opaque fragments so
        // neither the original output nor a repaired output can leak a hash into captions or speech.
        text = RemoveGeneratedTokenFragments(text);
        // A shortfall is reported as at least one placeholder. For example, a group of 3 with 1
        // occurrence reports 2. Counting ignores case, so a target present in other casing counts
        // as found.
        var missing = new List<ExactTermPlaceholder>();
        foreach (var group in placeholders.GroupBy(item => item.Term.TargetText, StringComparer.Ordinal))
        {
            int occurrences = CountOccurrences(text, group.Key);
            if (occurrences < group.Count()) missing.AddRange(group.Take(Math.Max(1, group.Count() - occurrences)));
        }
        // Satisfied with action "missing" is possible: the target was already present, so no
        // rewrite was needed. Otherwise the distinct actions are joined, e.g.
        // "token_restored+safe_source_replacement".
        return new TranslationTermEnforcementResult(text, missing.Count == 0, missing,
            actions.Count == 0 ? "missing" : string.Join("+", actions.Distinct(StringComparer.Ordinal)));
    }

    /// <summary>
    /// Reads the whole stream and keeps only the last final update. It returns null when no update
    /// is final, which the caller treats as a failed repair with an empty reason.
    /// </summary>
    private static async Task<TranslationUpdate?> ReadLastAsync(ITranslationProvider provider, TranslationRequest request, CancellationToken cancellationToken, Action<TranslationRequest>? onProviderRequest)
    {
        TranslationUpdate? last = null;
        // Invoke before enumeration so the durable request ledger counts a repair even when its provider
        // sends no immediate UI update or fails after beginning its streamed response.
        onProviderRequest?.Invoke(request);
        await foreach (var update in provider.TranslateStreamAsync(request, cancellationToken))
            if (update.IsFinal) last = update;
        return last;
    }

    /// <summary>
    /// Puts the first answer's pronunciation back into a satisfied repair, so a repair focused on
    /// terms does not change the displayed reading. If any parse fails, the repair is returned
    /// unchanged.
    /// </summary>
    private static TranslationTermEnforcementResult PreserveInitialPronunciation(TranslationRequest request, string initialModelText, TranslationTermEnforcementResult repaired)
    {
        if (repaired.Satisfied && request.ComposedPrompt?.OutputContract == "translation-pronunciation-text")
        {
            var initial = TranslationOutputParser.ParseForContract(initialModelText, true, request.ComposedPrompt.OutputContract, false, request.ComposedPrompt.PronunciationMode);
            var fixedRepair = TranslationOutputParser.ParseForContract(repaired.Text, true, request.ComposedPrompt.OutputContract, false, request.ComposedPrompt.PronunciationMode);
            return initial != null && fixedRepair != null
                ? repaired with { Text = TranslationOutputParser.SerializePronunciationText(fixedRepair.Translation, initial.Pronunciation), Action = repaired.Action + "+pronunciation_preserved" }
                : repaired;
        }
        // For JSON, repaired.Text is already the output of SerializeStructured from Enforce, so it
        // parses again here. Translation and speech_text come from the repair; pronunciation and
        // finalOriginal come from the initial text.
        if (!repaired.Satisfied || !string.Equals(request.ComposedPrompt?.OutputContract, "translation-pronunciation-json", StringComparison.Ordinal)
            || !TryParseStructured(initialModelText, out _, out string pronunciation, out _)
            || !TryParseStructured(repaired.Text, out string repairedTranslation, out _, out string repairedSpeechText)) return repaired;
        return repaired with
        {
            Text = SerializeStructured(
                repairedTranslation,
                pronunciation,
                repairedSpeechText,
                TranslationOutputParser.Parse(initialModelText, true, true)?.FinalOriginal ?? "",
                includeSpeechText: request.Direction != TranslationDirection.SelfToRoomLanguage),
            Action = repaired.Action + "+pronunciation_preserved"
        };
    }

    /// <summary>
    /// Property names come from the anonymous type, so the JSON keys are translation,
    /// pronunciation, speech_text and final_original. When includeSpeechText is false, the
    /// speech_text key is left out entirely.
    /// </summary>
    private static string SerializeStructured(string translation, string pronunciation, string speechText, string finalOriginal = "", bool includeSpeechText = true)
    {
        // Refinement has no per-segment speaking audience by design. Omit the otherwise-empty field
        // from new ledger/audit payloads; parsers still accept its historical absence.
        return includeSpeechText
            ? JsonSerializer.Serialize(new { translation, pronunciation, speech_text = speechText, final_original = finalOriginal })
            : JsonSerializer.Serialize(new { translation, pronunciation, final_original = finalOriginal });
    }

    /// <summary>
    /// Appends a repair block to the original system prompt, giving instructions chosen by contract
    /// and direction plus one "token =&gt; target" line per missing placeholder. The user message
    /// carries the candidate and the list of tokens that must be placed.
    /// </summary>
    private static TranslationRequest BuildRepairRequest(TranslationRequest original, string candidate, IReadOnlyList<ExactTermPlaceholder> missing)
    {
        var system = new StringBuilder(original.ComposedPrompt?.SystemPrompt ?? "Translate the text.");
        bool structured = string.Equals(original.ComposedPrompt?.OutputContract, "translation-pronunciation-json", StringComparison.Ordinal);
        system.AppendLine().AppendLine("[strict-exact-term-repair]")
            .AppendLine(original.ComposedPrompt?.OutputContract == "translation-pronunciation-text"
                ? "Repair only the translation before the [pronunciation] separator. Return the repaired translation, then a newline, [pronunciation] on its own line, then preserve the original display pronunciation. No JSON or extra fields. Preserve each required opaque token exactly once in translation."
                : structured
                ? original.Direction == TranslationDirection.SelfToRoomLanguage
                    ? "Repair the translation field first. Return one JSON object retaining only the fields required by the original contract. Preserve the original display pronunciation and finalOriginal when present, without adding fields. Preserve each required opaque token exactly once in translation."
                    : "Repair the translation field. Return exactly one JSON object with string fields translation, pronunciation, and speech_text. Preserve the original pronunciation string and preserve each required opaque token exactly once in translation. If the original contract requires Japanese speech_text, regenerate its complete kana reading to match the repaired translation, reading each opaque token as its required target text. Otherwise speech_text may be empty."
                : "Repair the candidate translation. Return only the repaired translation. Preserve each required opaque token exactly once.");
        foreach (var placeholder in missing) system.Append(placeholder.Token).Append(" => ").AppendLine(placeholder.Term.TargetText);
        system.Append("[/strict-exact-term-repair]");
        // The candidate is escaped, so text in it cannot close or open the surrounding tags.
        var user = new StringBuilder().AppendLine("<candidate-translation>").Append(EscapeData(candidate)).AppendLine().AppendLine("</candidate-translation>")
            .AppendLine("<required-token-placement>");
        foreach (var placeholder in missing) user.Append(placeholder.Token).AppendLine();
        user.Append("</required-token-placement>");
        // Every other field of the original request is kept. Streaming is turned off, and the
        // terms, context ids and contract carry over, with "plain-translation-only" used when no
        // prompt exists.
        return original with
        {
            StreamResponse = false,
            ComposedPrompt = new ComposedTranslationPrompt(system.ToString(), user.ToString(), original.ComposedPrompt?.SelectedTerms ?? new Dictionary<string, string>(), original.ComposedPrompt?.ContextIds ?? Array.Empty<string>(), original.ComposedPrompt?.OutputContract ?? "plain-translation-only")
        };
    }

    /// <summary>
    /// Case-insensitive search for the source text. ASCII sources must sit on word boundaries;
    /// non-ASCII sources match anywhere.
    /// </summary>
    private static bool TryReplaceFirstSource(string text, string source, string target, out string replaced)
    {
        replaced = text;
        int index = text.IndexOf(source, StringComparison.OrdinalIgnoreCase);
        while (index >= 0)
        {
            // Prevent "and" from rewriting "hand" or "api" from rewriting "rapid" when deterministic
            // matching identified an ASCII term in the source text.
            if (!IsAscii(source) || HasAsciiBoundaries(text, index, source.Length))
            {
                replaced = text.Remove(index, source.Length).Insert(index, target);
                return true;
            }
            // For example, "and" in "hand and": the match at 1 follows 'h' and is skipped, the
            // search resumes at 4, and the match at 5 is replaced.
            index = text.IndexOf(source, index + Math.Max(1, source.Length), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Applies only when the source sentence is nothing but the term. The output's core, with
    /// leading and trailing whitespace and punctuation removed, is replaced by the target if it is
    /// a single word no longer than the longer of source and target.
    /// </summary>
    private static bool TryReplaceWholeShortTerm(string sourceText, string text, MatchedTranslationTerm term, out string replaced)
    {
        replaced = text;
        if (!IsSourceOnlyTerm(sourceText, term)) return false;
        int start = 0;
        while (start < text.Length && (char.IsWhiteSpace(text[start]) || char.IsPunctuation(text[start]))) start++;
        // Source-only labels such as "No.", UI punctuation, or provider quotes are not meaning-bearing
        // candidate tokens. A one-word target-only answer has no source gap yet can be this exact short
        // term; the original/repaired symmetry check below is the conservative safeguard. Do not rewrite
        // a longer, *different* content phrase simply because punctuation was stripped, and never touch
        // multiple exact terms.
        int end = text.Length;
        while (end > start && (char.IsWhiteSpace(text[end - 1]) || char.IsPunctuation(text[end - 1]))) end--;
        string content = text[start..end];
        if (content.Length == 0 || content.Length > Math.Max(term.SourceText.Length, term.TargetText.Length) ||
            content.Any(char.IsWhiteSpace)) return false;
        // The surrounding punctuation is kept. For example, with a term mapping "Hello" to
        // "Bonjour", output "Salut !" has core "Salut" (5 ≤ 7), so the result is "Bonjour !".
        replaced = text[..start] + term.TargetText + text[end..];
        return true;
    }

    /// <summary>
    /// Inserts the missing target next to another constrained term's target when the two terms
    /// touch in the source with only whitespace between them, and that neighbour's target is at the
    /// matching edge of the output.
    /// </summary>
    private static bool TryRestoreAdjacentExactTerm(TranslationRequest request, string text, MatchedTranslationTerm exact, out string restored)
    {
        restored = text;
        if (string.IsNullOrWhiteSpace(exact.TargetText) || string.IsNullOrWhiteSpace(request.SourceText)) return false;
        // Prefer the closest target-language match. Never strip adjacent text blindly: the enclosing
        // phrase may deliberately describe the term rather than merely localize a country name.
        foreach (var candidate in (request.MatchedTerms ?? Array.Empty<MatchedTranslationTerm>())
            .Where(term => term.Constraint != GlossaryTranslationConstraint.None && !string.IsNullOrWhiteSpace(term.TargetText))
            .GroupBy(term => term.CandidateGroupId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(term => term.Priority).ThenBy(term => term.ConceptId, StringComparer.Ordinal).First())
            .Where(term => text.IndexOf(term.TargetText, StringComparison.OrdinalIgnoreCase) >= 0)
            .Select(term => new
            {
                Term = term,
                Right = exact.StartIndex + exact.Length <= term.StartIndex && SourceGapIsWhitespace(request.SourceText, exact.StartIndex + exact.Length, term.StartIndex),
                Left = term.StartIndex + term.Length <= exact.StartIndex && SourceGapIsWhitespace(request.SourceText, term.StartIndex + term.Length, exact.StartIndex)
            })
            .Where(item => item.Right || item.Left)
            .OrderBy(item => Math.Abs(item.Term.StartIndex - exact.StartIndex))
            .ThenByDescending(item => item.Right))
        {
            int index = text.IndexOf(candidate.Term.TargetText, StringComparison.OrdinalIgnoreCase);
            if (candidate.Right && index == FirstContentIndex(text))
            {
                // The target is inserted with no separator. Right needs the neighbour's target to
                // be the first content of the output.
                restored = text.Insert(index, exact.TargetText);
                return true;
            }
            // Left needs the neighbour's target to end the output's content, with only whitespace
            // or punctuation after it.
            if (candidate.Left && index + candidate.Term.TargetText.Length == LastContentEnd(text))
            {
                restored = text.Insert(index + candidate.Term.TargetText.Length, exact.TargetText);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// An empty gap (start equal to end) counts as whitespace, so terms that touch directly
    /// qualify. Indices out of range give false.
    /// </summary>
    private static bool SourceGapIsWhitespace(string source, int start, int end) =>
        start >= 0 && end >= start && end <= source.Length && source[start..end].All(char.IsWhiteSpace);

    private static int FirstContentIndex(string text)
    {
        // Returns text.Length when the text is only whitespace and punctuation.
        int start = 0;
        while (start < text.Length && (char.IsWhiteSpace(text[start]) || char.IsPunctuation(text[start]))) start++;
        return start;
    }

    private static int LastContentEnd(string text)
    {
        // Returns 0 when the text is only whitespace and punctuation.
        int end = text.Length;
        while (end > 0 && (char.IsWhiteSpace(text[end - 1]) || char.IsPunctuation(text[end - 1]))) end--;
        return end;
    }

    private static bool IsSourceOnlyTerm(string sourceText, MatchedTranslationTerm term)
    {
        // The recorded span must lie inside the source and match the term's source text without
        // regard to case. Everything else in the source must then be whitespace or punctuation.
        if (term.StartIndex < 0 || term.Length <= 0 || term.StartIndex + term.Length > sourceText.Length ||
            !sourceText.AsSpan(term.StartIndex, term.Length).Equals(term.SourceText, StringComparison.OrdinalIgnoreCase)) return false;
        string before = sourceText[..term.StartIndex];
        string after = sourceText[(term.StartIndex + term.Length)..];
        return before.Concat(after).All(character => char.IsWhiteSpace(character) || char.IsPunctuation(character));
    }

    private static bool TryParseStructured(string modelText, out string translation, out string pronunciation, out string speechText)
    {
        translation = ""; pronunciation = ""; speechText = "";
        try
        {
            // A null modelText would throw here, and only JsonException is caught below.
            string text = modelText.Trim();
            if (text.StartsWith("```", StringComparison.Ordinal))
            {
                // Small local models occasionally wrap the requested JSON in a fenced block. Remove that
                // transport wrapper before strict JSON validation so exact-term repair can improve an
                // otherwise semantically correct translation instead of discarding it.
                int firstLine = text.IndexOf('\n');
                // Drops the opening fence line, including any language tag. A fence with no
                // newline stays in place, the JSON parse fails, and the method returns false.
                if (firstLine >= 0) text = text[(firstLine + 1)..];
                if (text.EndsWith("```", StringComparison.Ordinal)) text = text[..^3].Trim();
            }
            using JsonDocument document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Only translation is required. pronunciation and speech_text stay empty when absent
            // or not strings.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("translation", out var translationElement)
                || translationElement.ValueKind != JsonValueKind.String) return false;
            translation = translationElement.GetString() ?? "";
            if (root.TryGetProperty("pronunciation", out var pronunciationElement) && pronunciationElement.ValueKind == JsonValueKind.String)
                pronunciation = pronunciationElement.GetString() ?? "";
            if (root.TryGetProperty("speech_text", out var speechElement) && speechElement.ValueKind == JsonValueKind.String)
                speechText = speechElement.GetString() ?? "";
            // A blank translation counts as invalid, even in well-formed JSON.
            return !string.IsNullOrWhiteSpace(translation);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Removes token-shaped text with or without the bracket characters, including any whitespace,
    /// underscores and digits directly after the hex part.
    /// </summary>
    private static string RemoveGeneratedTokenFragments(string text) =>
        Regex.Replace(text ?? "", "⟦?GVTERM_[0-9a-fA-F]{32}[\\s_]*[0-9]*⟧?", "", RegexOptions.CultureInvariant);

    private static int CountOccurrences(string text, string value)
    {
        // An empty value counts as zero, which avoids an endless loop on zero-length matches.
        if (string.IsNullOrEmpty(value)) return 0;
        int count = 0, index = 0;
        while (index <= text.Length - value.Length)
        {
            int found = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase);
            if (found < 0) break;
            // For example, "haha" in "hahaha" is found at 0, the next search would start at 4, and
            // 4 > 6 − 4 ends the loop, so the count is 1.
            count++;
            // Step by the matched length, not one character: a localized phrase often contains itself
            // internally, which otherwise inflates the count.
            index = found + Math.Max(1, value.Length);
        }
        return count;
    }

    /// <summary>
    /// An edge of the text, or any character outside ASCII letters, digits and underscore, counts
    /// as a boundary. Non-ASCII letters therefore end a word.
    /// </summary>
    private static bool HasAsciiBoundaries(string text, int index, int length) =>
        (index == 0 || !IsAsciiWord(text[index - 1])) && (index + length == text.Length || !IsAsciiWord(text[index + length]));

    private static bool IsAsciiWord(char value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

    /// <summary>
    /// An empty string counts as ASCII.
    /// </summary>
    private static bool IsAscii(string value) => value.All(character => character <= 127);

    /// <summary>
    /// "&amp;" is replaced first, so the entities added for "&lt;" and "&gt;" are not escaped a
    /// second time.
    /// </summary>
    private static string EscapeData(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);
}
