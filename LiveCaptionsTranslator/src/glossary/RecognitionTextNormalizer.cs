/*
 * Cleans a final speech-recognition caption in three ordered stages and reports what each stage
 * produced. Normalize collapses whitespace, applies confirmed misrecognition corrections, maps
 * glossary aliases to their preferred display text, and then optionally normalizes numbers through
 * GameNumberNormalizer. Each stage's output feeds the next, and the returned trace keeps every
 * intermediate string plus the applied and skipped rule ids. Both replacement passes work the same
 * way: collect candidate spans in the current text, sort them longest first, keep the ones that
 * don't overlap, and rewrite from right to left. The async entry point fetches the glossary
 * entries through the provider chosen at construction.
 */
using System.Text;
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.glossary;

public sealed class RecognitionTextNormalizer
{
	/// <summary>
	/// Set once in the constructor and used only by NormalizeFinalAsync; the static Normalize
	/// overloads never touch it.
	/// </summary>
	private readonly IRecognitionEntryProvider provider;

	/// <summary>
	/// With no store, the provider depends on CommercialClient.Instance.Enabled. A supplied store
	/// always gets a DevelopmentRecognitionEntryProvider wrapping it, whatever the commercial
	/// state.
	/// </summary>
	public RecognitionTextNormalizer(IGameGlossaryStore? glossaryStore = null)
	{
		provider = (glossaryStore is null)
			? (CommercialClient.Instance.Enabled
				? new CommercialRecognitionEntryProvider(CommercialClient.Instance.GetRecognitionResource)
				: new DevelopmentRecognitionEntryProvider())
			: new DevelopmentRecognitionEntryProvider(glossaryStore);
	}

	public async Task<RecognitionNormalizationTrace> NormalizeFinalAsync(
		string text,
		string? gameId,
		string language,
		RecognitionNormalizationOptions options,
		CancellationToken cancellationToken = default)
	{
		// A blank gameId, or "common" in any casing, is passed to the provider as null.
		IReadOnlyList<GlossaryEntry> entries = await provider.GetEntriesAsync(
			string.IsNullOrWhiteSpace(gameId) || gameId.Equals("common", StringComparison.OrdinalIgnoreCase) ? null : gameId,
			language,
			cancellationToken);
		return Normalize(text, entries, language, options);
	}

	public static RecognitionNormalizationTrace Normalize(
		string? text,
		IReadOnlyList<GlossaryEntry> entries,
		string language,
		bool arabicNumbers)
	{
		// Builds options with two true flags followed by the caller's number flag, so this
		// overload turns on both replacement passes.
		return Normalize(text, entries, language, new RecognitionNormalizationOptions(true, true, arabicNumbers));
	}

	public static RecognitionNormalizationTrace Normalize(
		string? text,
		IReadOnlyList<GlossaryEntry> entries,
		string language,
		RecognitionNormalizationOptions options)
	{
		string original = NormalizeWhitespace(text);
		// An empty or all-whitespace input returns the empty string for all four stages with empty
		// id lists, and the glossary is never compiled.
		if (original.Length == 0)
		{
			return new RecognitionNormalizationTrace(original, original, original, original, Array.Empty<string>(), Array.Empty<string>());
		}
		// Only the compiled correction rules are taken from the index; canonicalization and
		// protected forms read the raw entries.
		CompiledGlossaryIndex index = GlossaryIndexCompiler.Compile(entries, language);
		List<string> appliedRuleIds = new();
		List<string> skippedRuleIds = new();
		string corrected = options.CorrectMisrecognitions
			? ApplyCorrections(original, index.Corrections, entries, appliedRuleIds, skippedRuleIds)
			: original;
		string canonicalized = options.NormalizePreferredNames
			? ApplyCanonicalization(corrected, entries, language, appliedRuleIds)
			: corrected;
		string numberNormalized = options.ArabicNumbers ? GameNumberNormalizer.Normalize(canonicalized, language) : canonicalized;
		return new RecognitionNormalizationTrace(original, corrected, canonicalized, numberNormalized, appliedRuleIds, skippedRuleIds);
	}

	private static string ApplyCorrections(
		string text,
		IReadOnlyList<RecognitionCorrectionRule> rules,
		IReadOnlyList<GlossaryEntry> entries,
		ICollection<string> applied,
		ICollection<string> skipped)
	{
		RecognitionCorrectionRule[] confirmed = rules
			.Where(rule => rule.IsConfirmed && !string.IsNullOrWhiteSpace(rule.IncorrectText) && !string.IsNullOrWhiteSpace(rule.TargetText))
			.ToArray();
		// Confirmed rules are grouped by trimmed, NFKC-normalized source, case-insensitive, and a
		// group is ambiguous when its targets differ. For example, "foo"→"Bar" and "FOO"→"Baz" are
		// both excluded and both reported as skipped.
		Dictionary<string, string[]> ambiguousSources = confirmed
			.GroupBy(rule => NormalizeKey(rule.IncorrectText), StringComparer.OrdinalIgnoreCase)
			.Where(group => group.Select(rule => NormalizeKey(rule.TargetText)).Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any())
			.ToDictionary(group => group.Key, group => group.Select(rule => rule.RuleId).ToArray(), StringComparer.OrdinalIgnoreCase);
		// Skipped ids are recorded before the metalinguistic check, so they are reported even when
		// the line is left untouched.
		foreach (string[] ruleIds in ambiguousSources.Values)
		{
			foreach (string ruleId in ruleIds)
			{
				if (!skipped.Contains(ruleId))
				{
					skipped.Add(ruleId);
				}
			}
		}
		// A sentence that explains how another title is read is metadata, not a command to normalize the explanation.
		// Keeping the original avoids reintroducing the phrase into later correction passes.
		if (ContainsMetalinguisticExplanation(text))
		{
			return text;
		}
		// Every occurrence of every enabled entry's form text becomes a protected span, whatever
		// the form's kind.
		ProtectedFormMatch[] protectedForms = entries
			.Where(entry => entry.IsEnabled)
			.SelectMany(entry => entry.Forms)
			.Where(form => !string.IsNullOrWhiteSpace(form.Text))
			.SelectMany(form => FindExplicitMatches(text, form.Text).Select(index => new ProtectedFormMatch(index, form.Text.Length)))
			.ToArray();
		// A candidate is dropped only when it overlaps a protected span at least as long as
		// itself. Ties are then ordered by length, RuleId and position, so the greedy pick below
		// is deterministic.
		CorrectionMatch[] matches = confirmed
			.Where(rule => !ambiguousSources.ContainsKey(NormalizeKey(rule.IncorrectText)))
			.SelectMany(rule => FindCorrectionMatches(text, rule))
			// Do not let a source correction rewrite a part of an equally long or longer glossary form.
			.Where(candidate => !protectedForms.Any(form => form.Length >= candidate.Length && Overlaps(candidate, form)))
			.OrderByDescending(match => match.Length)
			.ThenBy(match => match.Rule.RuleId, StringComparer.Ordinal)
			.ThenBy(match => match.StartIndex)
			.ToArray();
		// Greedy selection: a longer match claims its span first, and any later candidate touching
		// it is discarded.
		List<CorrectionMatch> selected = new();
		foreach (CorrectionMatch candidate in matches)
		{
			if (!selected.Any(existing => Overlaps(existing, candidate)))
			{
				selected.Add(candidate);
			}
		}
		if (selected.Count == 0)
		{
			return text;
		}
		StringBuilder builder = new(text);
		// Editing from the highest start index down keeps the lower indices valid. For example, if
		// a 3-char match at 0 were replaced by 5 chars first, a match at 10 would move to 12.
		foreach (CorrectionMatch match in selected.OrderByDescending(item => item.StartIndex))
		{
			builder.Remove(match.StartIndex, match.Length);
			builder.Insert(match.StartIndex, match.Rule.TargetText);
		}
		// Ids are added in text order, and a rule that matched more than once is listed once.
		foreach (string ruleId in selected.OrderBy(item => item.StartIndex).Select(item => item.Rule.RuleId).Distinct(StringComparer.Ordinal))
		{
			applied.Add(ruleId);
		}
		return builder.ToString();
	}

	// Canonicalization maps ASR output to official project labels without changing protected official names.
	private static string ApplyCanonicalization(
		string text,
		IReadOnlyList<GlossaryEntry> entries,
		string language,
		ICollection<string> applied)
	{
		// Any language tag not starting with "ja" or "en", including an empty one, is treated as
		// "zh".
		string lane = NormalizeLanguage(language);
		GlossaryEntry[] activeEntries = entries.Where(entry => entry.IsEnabled).ToArray();
		// Official labels determine ownership when a source string also names another entity.
		(string Id, string Text)[] officialForms = activeEntries
			.SelectMany(entry => entry.Forms.Where(form => form.Kind == GlossaryFormKind.Official)
				.Select(form => (entry.Id, form.Text)))
			.Where(item => !string.IsNullOrWhiteSpace(item.Text))
			.ToArray();
		// Maps each normalized official text to the set of entry ids that use it, so an alias can
		// be checked against the entries that own the same text.
		Dictionary<string, HashSet<string>> officialOwners = officialForms
			.Select(item => (item.Id, Key: NormalizeKey(item.Text)))
			.GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
			.ToDictionary(group => group.Key, group => group.Select(item => item.Id).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
		OfficialFormMatch[] officialMatches = officialForms
			.SelectMany(form => FindExplicitMatches(text, form.Text)
				.Select(index => new OfficialFormMatch(index, form.Text.Length)))
			.ToArray();
		// Each alias targets a preferred-display form, in "en" if the alias is all ASCII or in the
		// lane otherwise. It falls back to a preferred form in the alias's own language, and then
		// to the alias itself.
		CanonicalReplacement[] replacements = activeEntries
			.SelectMany(entry => entry.Forms.Where(form => form.Kind == GlossaryFormKind.Alias)
				.Select(form =>
				{
					// Source-specific entries may retain a Chinese preferred display while their aliases use another source lane.
					string preferredLanguage = IsAscii(form.Text) ? "en" : lane;
					GlossarySurfaceForm? target = entry.Forms.FirstOrDefault(candidate =>
						candidate.IsPreferredDisplay &&
						candidate.Language.Equals(preferredLanguage, StringComparison.OrdinalIgnoreCase))
						?? entry.Forms.FirstOrDefault(candidate =>
							candidate.IsPreferredDisplay &&
							candidate.Language.Equals(form.Language, StringComparison.OrdinalIgnoreCase));
					// Groups whose targets disagree are dropped entirely. An alias equal to
					// another entry's official text is dropped, and aliases that map to
					// themselves, ignoring case, are removed.
					return new CanonicalReplacement(entry.Id, form.Id, form.Text, target?.Text ?? form.Text);
				}))
			.Where(item => item.Source.Length > 0 && item.Target.Length > 0)
			.GroupBy(item => NormalizeKey(item.Source), StringComparer.OrdinalIgnoreCase)
			.Where(group => group.Select(item => item.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
			.Select(group => group.First())
			.Where(item => !officialOwners.TryGetValue(NormalizeKey(item.Source), out HashSet<string>? owners) ||
				owners.All(owner => owner.Equals(item.ConceptId, StringComparison.OrdinalIgnoreCase)))
			.OrderByDescending(item => item.Source.Length)
			.ThenBy(item => item.FormId, StringComparer.Ordinal)
			.Where(replacement => !replacement.Source.Equals(replacement.Target, StringComparison.OrdinalIgnoreCase))
			.ToArray();
		// Unlike the correction pass, any overlap with an official-form occurrence blocks an alias
		// match, whatever its length.
		CanonicalMatch[] matches = replacements
			.SelectMany(replacement => FindExplicitMatches(text, replacement.Source)
				.Select(index => new CanonicalMatch(replacement, index, replacement.Source.Length)))
			.Where(candidate => !officialMatches.Any(official => Overlaps(candidate, official)))
			.OrderByDescending(match => match.Length)
			.ThenBy(match => match.Replacement.FormId, StringComparer.Ordinal)
			.ThenBy(match => match.StartIndex)
			.ToArray();
		List<CanonicalMatch> selected = new();
		foreach (CanonicalMatch candidate in matches)
		{
			if (!selected.Any(existing => Overlaps(existing, candidate)))
			{
				selected.Add(candidate);
			}
		}
		if (selected.Count == 0)
		{
			return text;
		}
		StringBuilder builder = new(text);
		foreach (CanonicalMatch match in selected.OrderByDescending(item => item.StartIndex))
		{
			builder.Remove(match.StartIndex, match.Length);
			builder.Insert(match.StartIndex, match.Replacement.Target);
		}
		// The "canonical:" prefix keeps form ids distinct from correction rule ids in the shared
		// applied list.
		foreach (string formId in selected.OrderBy(item => item.StartIndex).Select(item => item.Replacement.FormId).Distinct(StringComparer.Ordinal))
		{
			applied.Add("canonical:" + formId);
		}
		return builder.ToString();
	}

	private static IReadOnlyList<CorrectionMatch> FindCorrectionMatches(string original, RecognitionCorrectionRule rule)
	{
		// A rule whose source and target differ only by case produces no match.
		if (rule.IncorrectText.Equals(rule.TargetText, StringComparison.OrdinalIgnoreCase))
		{
			return Array.Empty<CorrectionMatch>();
		}
		// WholeSegment matches only when the entire whitespace-normalized text equals the source,
		// ignoring case, and then yields one span covering the whole text.
		if (rule.Scope == GlossaryCorrectionScope.WholeSegment)
		{
			return original.Equals(rule.IncorrectText, StringComparison.OrdinalIgnoreCase)
				? new[] { new CorrectionMatch(rule, 0, original.Length) }
				: Array.Empty<CorrectionMatch>();
		}
		if (rule.Scope == GlossaryCorrectionScope.ShortUtterance && !IsSafeShortUtterance(original, rule.IncorrectText))
		{
			return Array.Empty<CorrectionMatch>();
		}
		// Rules with any other scope, and ShortUtterance rules that pass the gate, match every
		// boundary-respecting occurrence.
		return FindExplicitMatches(original, rule.IncorrectText)
			.Select(index => new CorrectionMatch(rule, index, rule.IncorrectText.Length))
			.ToArray();
	}

	// ASCII source forms must respect identifier boundaries. CJK language carries that boundary through surrounding context.
	private static IEnumerable<int> FindExplicitMatches(string text, string source)
	{
		if (string.IsNullOrWhiteSpace(source))
		{
			yield break;
		}
		if (IsAscii(source))
		{
			// The lookarounds stop "ace" from matching inside "Space" or "ace_1". The pattern is
			// escaped, so source punctuation is matched literally.
			Regex regex = new(@"(?<![A-Za-z0-9_])" + Regex.Escape(source) + @"(?![A-Za-z0-9_])",
				RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
			foreach (Match match in regex.Matches(text))
			{
				yield return match.Index;
			}
			yield break;
		}
		// Ordinal case-insensitive search that resumes after each hit, so matches never overlap:
		// "ああ" in "あああ" yields only index 0.
		for (int index = 0; index < text.Length;)
		{
			int matchIndex = text.IndexOf(source, index, StringComparison.OrdinalIgnoreCase);
			if (matchIndex < 0)
			{
				break;
			}
			yield return matchIndex;
			index = matchIndex + Math.Max(1, source.Length);
		}
	}

	/// <summary>
	/// Only the first occurrence is checked. The text may be at most 12 chars longer than the
	/// source, so a 4-char source allows up to 16.
	/// </summary>
	private static bool IsSafeShortUtterance(string text, string source)
	{
		int index = text.IndexOf(source, StringComparison.OrdinalIgnoreCase);
		if (index < 0 || text.Length > source.Length + 12)
		{
			return false;
		}
		if (IsAscii(source))
		{
			return HasWordBoundaries(text, index, source.Length);
		}
		// The context is the text with that first occurrence cut out. An empty context means the
		// source is the whole line.
		string context = text.Remove(index, source.Length);
		if (context.Length == 0)
		{
			return true;
		}
		// A bare source title can be the whole line; ordinary ideographic prose must not rewrite its Han characters.
		if (context.All(IsHan))
		{
			return false;
		}
		// At least one leftover char must be a digit, ASCII, kana, punctuation or whitespace. Han
		// mixed only with other scripts, such as Hangul, still fails.
		return context.Any(character => char.IsDigit(character) || character <= 127 || IsKana(character) ||
			char.IsPunctuation(character) || char.IsWhiteSpace(character));
	}

	private static bool HasWordBoundaries(string text, int index, int length)
	{
		// Index 0 and the text end count as boundaries; otherwise the neighbouring char must not
		// be an ASCII letter, digit or underscore.
		bool leading = index == 0 || !IsAsciiWordCharacter(text[index - 1]);
		bool trailing = index + length == text.Length || !IsAsciiWordCharacter(text[index + length]);
		return leading && trailing;
	}

	private static bool IsAsciiWordCharacter(char character) =>
		character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_';

	/// <summary>
	/// An ordinal match of any of the three phrases anywhere in the line disables the whole
	/// correction pass for that line.
	/// </summary>
	private static bool ContainsMetalinguisticExplanation(string text) =>
		text.Contains("と読みます", StringComparison.Ordinal) ||
		text.Contains("と読む", StringComparison.Ordinal) ||
		text.Contains("という読み", StringComparison.Ordinal);

	/// <summary>
	/// Start and length refer to the text as it stood when that pass began, before any rewriting.
	/// </summary>
	private sealed record CorrectionMatch(RecognitionCorrectionRule Rule, int StartIndex, int Length);
	private sealed record ProtectedFormMatch(int StartIndex, int Length);
	private sealed record CanonicalReplacement(string ConceptId, string FormId, string Source, string Target);
	private sealed record CanonicalMatch(CanonicalReplacement Replacement, int StartIndex, int Length);
	private sealed record OfficialFormMatch(int StartIndex, int Length);

	/// <summary>
	/// Null becomes empty, and runs of whitespace collapse to a single space: "  a \t b " becomes
	/// "a b".
	/// </summary>
	private static string NormalizeWhitespace(string? text) => Regex.Replace(text?.Trim() ?? "", @"\s+", " ");
	/// <summary>
	/// NFKC folds compatibility forms, so full-width "ＡＢＣ" keys the same as "ABC". Case is ignored
	/// by the comparers that use these keys.
	/// </summary>
	private static string NormalizeKey(string text) => text.Trim().Normalize(NormalizationForm.FormKC);
	private static string NormalizeLanguage(string language) =>
		language.StartsWith("ja", StringComparison.OrdinalIgnoreCase) ? "ja" :
		language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh";
	/// <summary>
	/// Empty strings count as non-ASCII, so they would take the substring path rather than the
	/// regex.
	/// </summary>
	private static bool IsAscii(string value) => value.Length > 0 && value.All(character => character <= 127);

	/// <summary>
	/// This range covers CJK Extension A through the basic unified ideographs; the kana range
	/// covers the hiragana and katakana blocks.
	/// </summary>
	private static bool IsHan(char character) => character is >= '\u3400' and <= '\u9FFF';
	private static bool IsKana(char character) => character is >= '\u3040' and <= '\u30FF';
	/// <summary>
	/// Spans are half-open, so [0,3) and [3,5) touch without overlapping and can both be selected.
	/// </summary>
	private static bool Overlaps(CorrectionMatch left, CorrectionMatch right) =>
		left.StartIndex < right.StartIndex + right.Length && right.StartIndex < left.StartIndex + left.Length;
	private static bool Overlaps(CorrectionMatch correction, ProtectedFormMatch form) =>
		correction.StartIndex < form.StartIndex + form.Length && form.StartIndex < correction.StartIndex + correction.Length;
	private static bool Overlaps(CanonicalMatch left, CanonicalMatch right) =>
		left.StartIndex < right.StartIndex + right.Length && right.StartIndex < left.StartIndex + left.Length;
	private static bool Overlaps(CanonicalMatch alias, OfficialFormMatch official) =>
		alias.StartIndex < official.StartIndex + official.Length && official.StartIndex < alias.StartIndex + alias.Length;
}
