/*
 * Finds where enabled glossary entries and their known misrecognized spellings occur in a caption,
 * and returns a limited set of matched terms with their target renderings. Match scans each usable
 * form with FindMatches, which uses a word-bounded regex for ASCII forms and an ordinal scan with
 * Japanese and katakana adjacency checks otherwise. Candidates are grouped by CandidateGroupId and
 * pruned by SelectSafeCandidates. Groups whose first items overlap are resolved longest-first, and
 * the survivors are admitted whole by priority until the term limit is reached.
 */
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// 在源文本中查找已启用词条的出现位置，并选出互不重叠、可安全使用的术语及其目标译法。
/// </summary>
public static class GlossaryTermMatcher
{
    /// <summary>
    /// Returns items ordered by start index, longer first on ties, or an empty array for blank text
    /// or a non-positive limit; groups are admitted whole, so the count never exceeds maximumTerms.
    /// </summary>
    public static IReadOnlyList<MatchedTranslationTerm> Match(
        string sourceText,
        IReadOnlyList<GlossaryEntry> entries,
        string sourceLanguage,
        string targetLanguage,
        int maximumTerms)
    {
        if (string.IsNullOrWhiteSpace(sourceText) || maximumTerms <= 0)
            return [];

        var source = NormalizeLanguage(sourceLanguage);
        var target = NormalizeLanguage(targetLanguage);
        var candidates = new List<MatchedTranslationTerm>();
        // Katakana spellings from every enabled entry in any language, compared ignoring case;
        // FindMatches uses them to accept katakana that touches a match only when that neighbour
        // is itself a known term.
        var katakanaForms = entries
            .Where(entry => entry.IsEnabled)
            .SelectMany(entry => entry.Forms)
            .Select(form => form.Text)
            .Where(IsKatakanaToken)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries.Where(entry => entry.IsEnabled && entry.Forms.Count > 0))
        {
            var necessity = NormalizeNecessity(entry.TranslationPromptNecessity);
            // 使用有序候选且必要性为 none 的词条不扫描源文本本身的词形。
            var orderedSourceScanningEnabled = !entry.UsesOrderedTranslationCandidates || necessity != "none";
            var expressions = TargetExpressions(entry, target);
            if (expressions.Length == 0)
                continue;

            // && binds tighter than ||, so English forms are also scanned for Japanese or Chinese
            // sources, while an English source scans only English forms.
            foreach (var form in entry.Forms.Where(form =>
                         form.Language.Equals(source, StringComparison.OrdinalIgnoreCase) ||
                         form.Language.Equals("en", StringComparison.OrdinalIgnoreCase) &&
                         source is "ja" or "zh"))
            {
                // With scanning off the entry adds no direct matches, but its misrecognition
                // variants below are still searched.
                IEnumerable<int> positions = orderedSourceScanningEnabled
                    ? FindMatches(sourceText, form.Text, katakanaForms, source == "ja")
                    : [];
                foreach (var position in positions)
                    candidates.Add(new MatchedTranslationTerm(
                        entry.Id,
                        form.Id,
                        form.Text,
                        expressions[0],
                        entry.TranslationConstraint,
                        NecessityPriority(necessity),
                        position,
                        form.Text.Length)
                    {
                        ConceptLabel = entry.Term,
                        ConceptCategory = entry.PrimaryCategory,
                        OrderedTargetExpressions = entry.UsesOrderedTranslationCandidates ? expressions : [],
                        TranslationPromptNecessity = necessity
                    });

                // 已知的歧义误识别文本同样作为候选，仍指向原词条的概念，
                // 并记录应纠正成的正确词形。
                foreach (var misrecognition in form.AmbiguousMisrecognitions ?? [])
                foreach (var incorrect in AmbiguousCommaVariants(misrecognition.IncorrectText).Distinct(StringComparer.Ordinal))
                foreach (var position in FindMatches(sourceText, incorrect, katakanaForms, source == "ja"))
                    candidates.Add(new MatchedTranslationTerm(
                        entry.Id,
                        form.Id,
                        incorrect,
                        expressions[0],
                        GlossaryTranslationConstraint.Semantic,
                        NecessityPriority(necessity),
                        position,
                        incorrect.Length)
                    {
                        ConceptLabel = entry.Term,
                        ConceptCategory = entry.PrimaryCategory,
                        OrderedTargetExpressions = expressions,
                        TranslationPromptNecessity = necessity,
                        SourceIsAmbiguousMisrecognition = true,
                        CorrectionTargetText = form.Text
                    });
            }
        }

        // 先在每个候选组内选出安全候选，再按跨度从长到短选出互不重叠的组。
        var overlapGroups = new List<IReadOnlyList<MatchedTranslationTerm>>();
        var selected = new List<MatchedTranslationTerm>();
        // The longest first candidate wins an overlap, and start, source text and concept id act
        // as ordinal tie-breaks so the choice is repeatable; groups emptied by
        // SelectSafeCandidates drop out here.
        foreach (var group in candidates.GroupBy(item => item.CandidateGroupId, StringComparer.OrdinalIgnoreCase)
                     .Select(SelectSafeCandidates)
                     .Where(group => group.Count > 0)
                     .OrderByDescending(group => group[0].Length)
                     .ThenBy(group => group[0].StartIndex)
                     .ThenBy(group => group[0].SourceText, StringComparer.Ordinal)
                     .ThenBy(group => group[0].ConceptId, StringComparer.Ordinal))
        {
            var representative = group[0];
            // Only group first items are compared, using half-open spans, so terms that merely
            // touch are both kept.
            if (!selected.Any(existing => Overlaps(existing, representative)))
            {
                overlapGroups.Add(group);
                selected.Add(representative);
            }
        }

        // 按优先级依次纳入整组候选；放不下的组被跳过，不占用上限。
        var result = new List<MatchedTranslationTerm>();
        // Example with maximumTerms 3 and group sizes 2, 2, 1 in this order: the first fills 2,
        // the second would make 4 and is skipped, the third brings the count to 3 and the loop
        // stops.
        foreach (var group in overlapGroups
                     .OrderByDescending(group => group.Max(item => item.Priority))
                     .ThenByDescending(group => group[0].Length)
                     .ThenBy(group => group[0].StartIndex))
        {
            if (result.Count + group.Count <= maximumTerms)
            {
                result.AddRange(group);
                if (result.Count == maximumTerms) break;
            }
        }
        return result.OrderBy(item => item.StartIndex).ThenByDescending(item => item.Length).ToArray();
    }

    /// <summary>
    /// Ordered entries return their per-language list unchanged, or empty. Other entries return at
    /// most one expression, taken from the preferred mapping, then a target-language form marked
    /// for preferred display, then any target-language form; an empty result makes Match skip the
    /// entry.
    /// </summary>
    private static string[] TargetExpressions(GlossaryEntry entry, string targetLanguage)
    {
        // 有序候选保持原始顺序，不重排目标集合。
        if (entry.UsesOrderedTranslationCandidates)
            return entry.OrderedExpressionsByLanguage.GetValueOrDefault(targetLanguage) ?? [];

        var preferred = entry.PreferredByLanguage.GetValueOrDefault(targetLanguage);
        var form = entry.Forms.FirstOrDefault(form =>
                       form.Language.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase) &&
                       form.IsPreferredDisplay) ??
                   entry.Forms.FirstOrDefault(form =>
                       form.Language.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(preferred)) preferred = form?.Text;
        return string.IsNullOrWhiteSpace(preferred) ? [] : [preferred];
    }

    /// <summary>
    /// Null, blank or unknown values become "suggested".
    /// </summary>
    private static string NormalizeNecessity(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "required" => "required",
        "none" => "none",
        _ => "suggested"
    };

    /// <summary>
    /// Higher values are admitted first when the limit forces a choice.
    /// </summary>
    private static int NecessityPriority(string value) => value switch
    {
        "required" => 2,
        "suggested" => 1,
        _ => 0
    };

    /// <summary>
    /// Sorts by priority, then concept and form id. If any candidate is Exact, only Exact
    /// candidates survive, and only when they agree on target text ignoring case; two different
    /// Exact targets empty the group.
    /// </summary>
    private static IReadOnlyList<MatchedTranslationTerm> SelectSafeCandidates(IEnumerable<MatchedTranslationTerm> candidates)
    {
        var ordered = candidates.OrderByDescending(item => item.Priority)
            .ThenBy(item => item.ConceptId, StringComparer.Ordinal)
            .ThenBy(item => item.SourceFormId, StringComparer.Ordinal)
            .ToArray();
        var exact = ordered.Where(item => item.Constraint == GlossaryTranslationConstraint.Exact).ToArray();
        if (exact.Length == 0) return ordered;
        if (exact.Select(item => item.TargetText).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() != 1)
            return [];
        return exact;
    }

    /// <summary>
    /// 返回原文本；若文本含假名且逗号只出现在内部（不在首尾），另外返回去掉逗号
    /// 的版本以及统一为半角逗号的版本．
    /// </summary>
    private static IEnumerable<string> AmbiguousCommaVariants(string value)
    {
        yield return value;
        var containsKana = value.Any(c => c is >= '\u3040' and <= '\u30FF') && value.Length > 0;
        // Kana means U+3040–U+30FF; a comma of any of the three kinds at either end stops after
        // the original text.
        var notInteriorComma = !containsKana || value[0] is ',' or '、' or '，' || value[^1] is ',' or '、' or '，';
        if (notInteriorComma) yield break;
        var withoutCommas = value.Replace("、", "").Replace(",", "").Replace("，", "");
        // Example: "あ、い" yields "あ、い", "あい" and "あ,い"; text already using ',' yields itself twice,
        // which the caller's Distinct removes.
        if (withoutCommas != value)
        {
            yield return withoutCommas;
            yield return value.Replace('、', ',').Replace('，', ',');
        }
    }

    private static IEnumerable<int> FindMatches(
        string text,
        string value,
        HashSet<string> katakanaForms,
        bool japaneseSource)
    {
        if (string.IsNullOrWhiteSpace(value))
            yield break;

        if (IsAscii(value))
        {
            // 至少三个字母组成的纯字母词条允许紧跟 1 到 3 位数字（其后不能再接
            // 字母、数字、下划线或“小数点加数字”），以兼容语音识别把词条与编号
            // 连写的情况；其他 ASCII 词条右侧必须是词边界。左侧始终要求词边界．
            var suffix = value is { Length: >= 3 } && value.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                ? @"(?:(?![A-Za-z0-9_])|(?=[0-9]{1,3}(?![A-Za-z0-9_]|\.[0-9])))"
                : @"(?![A-Za-z0-9_])";
            // Example for the letters-only form "GPT": "GPT4 model" matches at 0, but "GPT1234"
            // and "GPT4.5" do not, because the digits must stop within three and not continue as a
            // decimal.
            var pattern = $@"(?<![A-Za-z0-9_]){Regex.Escape(value)}{suffix}";
            var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            foreach (Match match in regex.Matches(text))
                yield return match.Index;
            yield break;
        }

        // Each search resumes after the previous hit, so matches of one form never overlap each
        // other.
        for (var offset = 0; offset < text.Length;)
        {
            var index = text.IndexOf(value, offset, StringComparison.OrdinalIgnoreCase);
            if (index < 0) break;
            if (japaneseSource && IsDownFragmentInsideWord(text, value, index))
            {
                offset = index + value.Length;
                continue;
            }
            // 片假名词条若与相邻片假名相连，只有相邻部分本身是已知片假名词形时
            // 才接受匹配，避免命中更长外来语内部的子串。
            var left = index;
            while (left > 0 && IsKatakana(text[left - 1])) left--;
            var right = index + value.Length;
            while (right < text.Length && IsKatakana(text[right])) right++;
            // Both neighbouring katakana runs are measured in full, and a katakana form is
            // rejected unless each non-empty run is a known katakana form. Example: "データ" inside
            // "ビッグデータ" is accepted only if "ビッグ" is in katakanaForms.
            if (IsKatakanaToken(value) && ((left != index && !katakanaForms.Contains(text[left..index])) || (right != index + value.Length && !katakanaForms.Contains(text[(index + value.Length)..right]))))
            {
                offset = index + Math.Max(1, value.Length);
                continue;
            }
            yield return index;
            offset = index + Math.Max(1, value.Length);
        }
    }

    /// <summary>
    /// Half-open spans: [0,3) and [3,5) do not overlap, while [0,3) and [2,4) do.
    /// </summary>
    private static bool Overlaps(MatchedTranslationTerm left, MatchedTranslationTerm right)
    {
        return left.StartIndex < right.StartIndex + right.Length &&
               right.StartIndex < left.StartIndex + left.Length;
    }

    private static bool IsAscii(string value)
    {
        return value.All(character => character <= 127);
    }

    private static bool IsDownFragmentInsideWord(string text, string value, int index)
    {
        // 「下」后接がる／がっ／げ／ろ／手等时属于更长的词语，不作为单独词条匹配。
        if (value == "下")
        {
            // At the end of the text this span is empty, so no continuation matches.
            var following = text.AsSpan(index + 1);
            foreach (var continuation in new[] { "がる", "がっ", "がり", "がれ", "がら", "げ", "ろ", "手" })
                if (following.StartsWith(continuation, StringComparison.Ordinal)) return true;
        }

        // 紧接在假名或汉字之后（「の」除外）的「した」通常是动词活用词尾，
        // 不作为词条匹配．
        if (value == "した" && index > 0 && text[index - 1] is not 'の')
        {
            var left = text[index - 1];
            return left is >= '\u3040' and <= '\u30FF' or >= '\u3400' and <= '\u9FFF';
        }
        return false;
    }

    private static bool IsKatakanaToken(string value) => value.Length > 0 && value.All(IsKatakana);

    /// <summary>
    /// Covers U+30A1–U+30FA plus the prolonged sound mark U+30FC, so words containing ー still count
    /// as katakana.
    /// </summary>
    private static bool IsKatakana(char character) => character is >= '\u30A1' and <= '\u30FA' or '\u30FC';

    private static string NormalizeLanguage(string language)
    {
        if (language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)) return "ja";
        if (language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        // Every tag not starting with ja or en is treated as Chinese.
        return "zh";
    }
}
