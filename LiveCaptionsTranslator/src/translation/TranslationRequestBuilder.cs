/*
 * Builds the TranslationRequest for one caption segment, either from the user's per-direction
 * settings or from a locked commercial runtime. BuildAsync chooses the path: an explicit locked
 * runtime, or an enabled CommercialClient, goes to BuildCommercialRequest, and otherwise the
 * settings supply the languages, context window, glossary profile and model options. Both paths
 * strip misrecognition forms for screen chat, match glossary terms against the segment text, swap
 * exact matches for placeholders, and compose the prompt last with a `with` copy. When no term
 * matches on the settings path, BuildRelevantGlossary's substring scan fills the glossary.
 * Commercial prompt profiles are cached per runtime instance and game id.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.glossary;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

public static class TranslationRequestBuilder
{
    /// <summary>
    /// The same cap limits GlossaryTermMatcher.Match and the Take in SelectMostRelevant, so neither
    /// glossary map ever holds more than 30 sources.
    /// </summary>
    public const int MaxRelevantGlossaryTerms = 30;
    /// <summary>
    /// The outer key is the runtime object itself, so a new runtime instance starts with an empty
    /// cache, and the inner map is keyed by game id with ordinal comparison.
    /// </summary>
    private static readonly ConditionalWeakTable<ClientTranslationRuntime, ConcurrentDictionary<string, TranslationPromptProfile>> CommercialPromptProfiles = new();

    /// <summary>
    /// Weight only breaks ties between candidates whose source lengths are equal.
    /// </summary>
    private sealed record RelevantGlossaryTerm(string Source, string Target, int Weight);

    public static async Task<TranslationRequest> BuildAsync(Setting settings, IGameGlossaryStore glossaryStore, CaptionSegment segment, IReadOnlyList<CaptionSegment> context, TranslationDirection direction, CancellationToken cancellationToken = default, bool isPreview = false, ClientTranslationRuntime? lockedRuntime = null, IReadOnlyList<GlossaryEntry>? lockedEntries = null)
    {
        if (lockedRuntime is not null)
        {
            // A locked runtime skips the direction settings entirely, and its context is passed
            // unsliced because BuildCommercialRequest applies the runtime's own ContextCount.
            return BuildCommercialRequest(settings, segment, context, direction, lockedRuntime, lockedEntries ?? ResolveCommercialGlossaryEntries(CommercialClient.Instance, settings.ActiveGame, segment), isPreview);
        }
        var self = direction == TranslationDirection.SelfToRoomLanguage;
        var recognition = self ? settings.SelfRecognition : settings.TeammateRecognition;
        var translation = self ? settings.SelfTranslation : settings.TeammateTranslation;
        var sourceLanguage = recognition.ResolveLanguage(settings.SourceLanguage);
        var targetLanguage = translation.ResolveTargetLanguage(settings.SourceLanguage);
        // The prompt's source language comes from the translation settings, given the recognized
        // language, so it can differ from the recognition language.
        var translationSourceLanguage = translation.ResolveSourceLanguage(sourceLanguage);
        // Context is taken only when some context is included, for example the last 3 segments
        // when ContextCount is 3; otherwise it is empty whatever the count.
        var selectedContext = translation.IncludeSourceContext || translation.IncludeTranslationContext
            ? context.TakeLast(translation.ContextCount).ToArray()
            : Array.Empty<CaptionSegment>();
        if (CommercialClient.Instance.Enabled)
        {
            // The runtime is looked up by the key "self" or "teammate", and a missing one throws
            // rather than falling back to user settings.
            var runtime = CommercialClient.Instance.GetTranslationRuntime(self ? "self" : "teammate")
                ?? throw new InvalidOperationException("Commercial runtime is missing its locked translation profile.");
            return BuildCommercialRequest(settings, segment, context, direction, runtime, ResolveCommercialGlossaryEntries(CommercialClient.Instance, settings.ActiveGame, segment), isPreview);
        }
        // Both spellings of the common profile are sent to the store as null instead of a profile
        // name.
        var entries = await glossaryStore.GetEffectiveEntriesAsync(
            settings.ActiveGlossaryProfile is "common" or "通用" ? null : settings.ActiveGlossaryProfile,
            cancellationToken);
        // Screen chat text is not speech, so speech misrecognition forms are dropped.
        if (segment.AudioSource == AudioSourceKind.ScreenChat) entries = OcrEntries(entries);
        var matchedTerms = GlossaryTermMatcher.Match(segment.Text, entries, translationSourceLanguage, targetLanguage, MaxRelevantGlossaryTerms);
        var protection = ExactTermPlaceholderProtector.Protect(segment.Text, matchedTerms);
        // Matched terms win; the substring fallback is used only when Match returns nothing.
        var request = new TranslationRequest(
            segment,
            selectedContext,
            targetLanguage,
            matchedTerms.Count > 0 ? ToGlossaryMap(matchedTerms) : BuildRelevantGlossary(entries, direction, targetLanguage, segment.Text),
            Metadata: null,
            Direction: direction,
            GameId: translation.IncludeGameContext ? settings.ActiveGame : "",
            UserInstructions: translation.BackgroundPrompt,
            ModelId: translation.ModelId,
            StreamResponse: isPreview || translation.StreamFinalResponse,
            EnableThinking: translation.EnableThinking,
            Temperature: translation.Temperature,
            TerminologyInstructions: translation.TerminologyPrompt,
            IncludeSourceContext: translation.IncludeSourceContext,
            IncludeTranslationContext: translation.IncludeTranslationContext,
            IncludeGameContext: translation.IncludeGameContext,
            TimeoutSeconds: translation.TimeoutSeconds,
            SourceLanguageOverride: translationSourceLanguage,
            MatchedTerms: matchedTerms,
            PromptSourceTextOverride: protection.ProtectedSourceText,
            ExactTermPlaceholders: protection.Placeholders);
        // The prompt is composed after the record exists so that Compose sees every field,
        // including the protected source text.
        var profile = self ? settings.SelfPromptProfile : settings.TeammatePromptProfile;
        return request with { ComposedPrompt = TranslationPromptComposer.Compose(request, profile) };
    }

    internal static IReadOnlyList<GlossaryEntry> ResolveCommercialGlossaryEntries(
        CommercialClient commercialClient,
        string activeGameId,
        CaptionSegment segment)
    {
        // A segment's own resource game id wins over the active game, and the version is passed
        // through unchanged.
        var gameId = string.IsNullOrWhiteSpace(segment.GlossaryResourceGameId)
            ? activeGameId
            : segment.GlossaryResourceGameId;
        return commercialClient.GetGlossaryEntries(gameId, segment.GlossaryResourceVersion);
    }

    /// <summary>Builds a commercial translation request from a locked commercial runtime.</summary>
    internal static TranslationRequest BuildCommercialRequest(
        Setting settings,
        CaptionSegment segment,
        IReadOnlyList<CaptionSegment> context,
        TranslationDirection direction,
        ClientTranslationRuntime runtime,
        IReadOnlyList<GlossaryEntry> entries,
        bool isPreview = false)
    {
        // Both model id and prompts are required, since the prompt profile and metadata below read
        // runtime.Prompts.
        if (string.IsNullOrWhiteSpace(runtime.ModelId) || runtime.Prompts is null)
            throw new InvalidOperationException("Commercial runtime is missing its locked model or prompts.");
        var selectedContext = runtime.IncludeSourceContext || runtime.IncludeTranslationContext
            ? context.TakeLast(runtime.ContextCount).ToArray()
            : Array.Empty<CaptionSegment>();
        // Only self-direction context is compacted; teammate context keeps repeated lines.
        if (direction == TranslationDirection.SelfToRoomLanguage && selectedContext.Length > 0)
            selectedContext = CompactSelfContext(selectedContext, runtime);
        // Screen chat text is not speech, so speech misrecognition forms are dropped.
        if (segment.AudioSource == AudioSourceKind.ScreenChat)
            entries = OcrEntries(entries);
        var matchedTerms = GlossaryTermMatcher.Match(
            segment.Text,
            entries,
            runtime.SourceLanguage,
            runtime.TargetLanguage,
            MaxRelevantGlossaryTerms);
        var protection = ExactTermPlaceholderProtector.Protect(segment.Text, matchedTerms);
        // This uses the same game id rule as ResolveCommercialGlossaryEntries, so the glossary and
        // the prompt profile refer to the same game.
        var gameId = string.IsNullOrWhiteSpace(segment.GlossaryResourceGameId)
            ? settings.ActiveGame
            : segment.GlossaryResourceGameId;
        // The cache key is only the game id, so prompts and languages are read from the runtime on
        // the first call for that runtime and game and then reused. The static factory receives
        // them through the state tuple. Under concurrent calls the factory may run twice, but only
        // one profile is kept.
        var promptProfile = CommercialPromptProfiles.GetValue(
                runtime,
                _ => new ConcurrentDictionary<string, TranslationPromptProfile>(StringComparer.Ordinal))
            .GetOrAdd(
                gameId,
                static (key, state) => CreateCommercialPromptProfile(
                    state.Prompts,
                    key,
                    state.SourceLanguage,
                    state.TargetLanguage,
                    state.TranslationStylePrompt),
                (runtime.Prompts, runtime.SourceLanguage, runtime.TargetLanguage, runtime.TranslationStylePrompt));
        // Unlike the settings path, the glossary comes only from matched terms with no substring
        // fallback, user and terminology instructions are empty, and the raw tone and
        // pronunciation strings travel as metadata.
        var request = new TranslationRequest(
            segment,
            selectedContext,
            runtime.TargetLanguage,
            ToGlossaryMap(matchedTerms),
            new Dictionary<string, string>
            {
                ["tone"] = runtime.Prompts.Tone,
                ["pronunciation"] = runtime.Prompts.Pronunciation
            },
            Direction: direction,
            GameId: gameId,
            UserInstructions: "",
            ModelId: runtime.ModelId,
            StreamResponse: isPreview || runtime.StreamFinalResponse,
            EnableThinking: runtime.EnableThinking,
            Temperature: runtime.Temperature,
            TerminologyInstructions: "",
            IncludeSourceContext: runtime.IncludeSourceContext,
            IncludeTranslationContext: runtime.IncludeTranslationContext,
            IncludeGameContext: runtime.IncludeGameContext,
            TimeoutSeconds: runtime.TimeoutSeconds,
            SourceLanguageOverride: runtime.SourceLanguage,
            MatchedTerms: matchedTerms,
            PromptSourceTextOverride: protection.ProtectedSourceText,
            ExactTermPlaceholders: protection.Placeholders);
        return request with { ComposedPrompt = TranslationPromptComposer.Compose(request, promptProfile) };
    }

    // Consecutive self context segments that show the same language, source and
    // translation collapse to the newest one; empty segments are skipped.
    private static CaptionSegment[] CompactSelfContext(CaptionSegment[] context, ClientTranslationRuntime runtime)
    {
        // Example with the same language and both fields included: texts "hi", "hi", "yo" become
        // two entries, the second "hi" segment and "yo".
        var compacted = new List<CaptionSegment>(context.Length);
        (string Language, string Source, string Translation)? previous = null;
        foreach (var segment in context)
        {
            // Fields excluded from context compare as empty, so only the included fields decide
            // whether two segments repeat, and surrounding whitespace is ignored.
            var source = runtime.IncludeSourceContext ? segment.Text.Trim() : "";
            var translation = runtime.IncludeTranslationContext ? segment.TranslatedText.Trim() : "";
            if (source.Length == 0 && translation.Length == 0) continue;
            var surface = (segment.Language, Source: source, Translation: translation);
            // The newer duplicate replaces the last kept segment, and previous still advances, so
            // a run of three repeats collapses to its final segment.
            if (previous is { } p && p.Language == surface.Language && p.Source == surface.Source && p.Translation == surface.Translation)
                compacted[^1] = segment;
            else
                compacted.Add(segment);
            previous = surface;
        }
        // Equal counts mean nothing was skipped or merged, so the caller gets the original array
        // back.
        return compacted.Count == context.Length ? context : compacted.ToArray();
    }

    /// <summary>
    /// Each entry and form is copied with both misrecognition lists emptied, and every other field
    /// is kept.
    /// </summary>
    private static IReadOnlyList<GlossaryEntry> OcrEntries(IReadOnlyList<GlossaryEntry> entries) =>
        entries.Select(entry => entry with
        {
            Forms = entry.Forms
                .Select(form => form with { Misrecognitions = [], AmbiguousMisrecognitions = [] })
                .ToArray()
        }).ToArray();

    private static TranslationPromptProfile CreateCommercialPromptProfile(
        ClientPromptModuleRuntime prompts,
        string gameId,
        string sourceLanguage,
        string targetLanguage,
        string translationStylePrompt)
    {
        // Parsing ignores case, and any value that does not parse falls back to the enum's default
        // value.
        var tone = Enum.TryParse<TranslationTone>(prompts.Tone, true, out var parsedTone) ? parsedTone : default;
        var pronunciation = Enum.TryParse<PronunciationMode>(prompts.Pronunciation, true, out var parsedMode) ? parsedMode : default;
        // Each prompt dictionary holds a single key, the normalized source language, the game id
        // or the normalized target code, so the profile answers only for this runtime's language
        // pair and game.
        var targetCode = TranslationPromptCatalog.NormalizeLanguage(targetLanguage);
        return new TranslationPromptProfile
        {
            BasePrompt = prompts.CommonBasePrompt ?? prompts.BasePrompt,
            SourceLanguagePrompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [TranslationPromptCatalog.NormalizeLanguage(sourceLanguage)] = prompts.SourceLanguagePrompt
            },
            GamePrompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [gameId] = prompts.GamePrompt
            },
            LanguagePrompts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [targetCode] = prompts.LanguagePrompt
            },
            TerminologyRule = prompts.TerminologyPrompt,
            ContextRule = prompts.ContextPrompt,
            OutputRule = prompts.OutputPrompt,
            TranslationStylePrompt = translationStylePrompt,
            Tone = tone,
            Pronunciation = pronunciation,
            TonePrompts = new Dictionary<string, Dictionary<TranslationTone, string>>(
                StringComparer.OrdinalIgnoreCase),
            PronunciationPrompts = new Dictionary<PronunciationMode, string>
            {
                [pronunciation] = prompts.PronunciationPrompt
            }
        };
    }

    /// <summary>
    /// For self direction, the Chinese writing and Chinese aliases found in the text map to the
    /// Japanese writing when the target starts with "ja" (for example "ja-JP"), and otherwise to
    /// the English writing, falling back to Term. In the other direction every Japanese, English or
    /// Chinese form found maps to the Chinese writing.
    /// </summary>
    public static IReadOnlyDictionary<string, string> BuildRelevantGlossary(IReadOnlyList<GlossaryEntry> entries, TranslationDirection direction, string targetLanguage, string sourceText)
    {
        var terms = new List<RelevantGlossaryTerm>();
        if (direction == TranslationDirection.SelfToRoomLanguage)
        {
            foreach (var entry in entries)
            {
                // FirstNonEmpty uses First, so an entry whose writing and Term are both blank
                // throws InvalidOperationException.
                var translation = targetLanguage.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                    ? FirstNonEmpty(entry.JapaneseWriting, entry.Term)
                    : FirstNonEmpty(entry.EnglishWriting, entry.Term);
                // Matching is a case-insensitive substring test, so a short term also matches
                // inside longer words.
                foreach (var source in new[] { Chinese(entry) }.Concat(ChineseAliases(entry)).Where(source => Contains(sourceText, source)))
                    terms.Add(new(source, translation, entry.RecognitionWeight));
            }
            return SelectMostRelevant(terms);
        }
        foreach (var entry in entries)
        {
            // The catalogue can list one string more than once; SelectMostRelevant removes
            // duplicate sources.
            var catalogue = new[] { entry.JapaneseWriting, entry.EnglishWriting, Chinese(entry) }
                .Concat(JapaneseAliases(entry))
                .Concat(EnglishAliases(entry))
                .Concat(ChineseAliases(entry));
            foreach (var candidate in catalogue.Where(source => Contains(sourceText, source)))
                terms.Add(new(candidate, Chinese(entry), entry.RecognitionWeight));
        }
        return SelectMostRelevant(terms);
    }

    /// <summary>
    /// Blank sources or targets are dropped, and sources are grouped ignoring case, with the
    /// heaviest candidate kept. For example, "ab" with weight 1 and "AB" with weight 5 keep the
    /// weight 5 target. Longer sources rank first, then heavier ones, then alphabetical order.
    /// </summary>
    private static IReadOnlyDictionary<string, string> SelectMostRelevant(IEnumerable<RelevantGlossaryTerm> candidates)
    {
        return candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Source) && !string.IsNullOrWhiteSpace(candidate.Target))
            .GroupBy(candidate => candidate.Source, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(candidate => candidate.Source.Length).ThenByDescending(candidate => candidate.Weight).First())
            .OrderByDescending(candidate => candidate.Source.Length)
            .ThenByDescending(candidate => candidate.Weight)
            .ThenBy(candidate => candidate.Source, StringComparer.OrdinalIgnoreCase)
            .Take(MaxRelevantGlossaryTerms)
            .ToDictionary(candidate => candidate.Source, candidate => candidate.Target, StringComparer.OrdinalIgnoreCase);
    }

    private static string FirstNonEmpty(params string[] values) => values.First(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// When the Chinese writing is blank, the entry's Translation stands in for it.
    /// </summary>
    private static string Chinese(GlossaryEntry entry) => string.IsNullOrWhiteSpace(entry.ChineseWriting) ? entry.Translation : entry.ChineseWriting;

    /// <summary>
    /// Any alias containing a character above 127 counts as Japanese and any alias containing an
    /// ASCII letter counts as English, so a mixed alias such as "Aé" lands in both lists.
    /// </summary>
    private static IEnumerable<string> JapaneseAliases(GlossaryEntry entry)
        => entry.JapaneseAliases.Concat(entry.Aliases.Where(value => value.Any(character => character > 127)));

    private static IEnumerable<string> EnglishAliases(GlossaryEntry entry)
        => entry.EnglishAliases.Concat(entry.Aliases.Where(value => value.Any(character => character <= 127 && char.IsLetter(character))));

    private static IEnumerable<string> ChineseAliases(GlossaryEntry entry) => entry.ChineseAliases;

    /// <summary>
    /// A blank value never matches, even though every string contains the empty string.
    /// </summary>
    private static bool Contains(string text, string value) => !string.IsNullOrWhiteSpace(value) && text.Contains(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first term for each source, ignoring case, wins in the matcher's order, which keeps
    /// ToDictionary from throwing on duplicate keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToGlossaryMap(IReadOnlyList<MatchedTranslationTerm> matchedTerms)
    {
        return matchedTerms
            .GroupBy(term => term.SourceText, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(term => term.SourceText, term => term.TargetText, StringComparer.OrdinalIgnoreCase);
    }
}
