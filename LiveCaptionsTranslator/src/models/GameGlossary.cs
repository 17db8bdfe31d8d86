using System;
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// A record, so two entries compare equal by value; the list and dictionary members still
    /// compare by reference.
    /// </summary>
    public sealed record GlossaryEntry
    {
        public required string Id { get; init; }

        public required string Term { get; set; }

        public required string Translation { get; set; }

        /// <summary>
        /// Entries with no explicit game fall under "common" rather than an empty id, so lookups
        /// keyed by game never see a blank key.
        /// </summary>
        public string GameId { get; init; } = "common";

        /// <summary>
        /// Original human-authored language of this entry. Runtime and JSON
        /// values remain stable ISO-like identifiers, for example ja, en, zh,
        /// zh-Hans, zh-Hant, es, pt-BR, ko, ru, fr, de, it.
        /// </summary>
        public string Language { get; set; } = "ja";

        /// <summary>
        /// Japanese writings are exact term and spoken-alias candidates.
        /// </summary>
        public string JapaneseWriting { get; set; } = "";

        /// <summary>
        /// English writings are wording/context candidates, not automatically exact term aliases.
        /// </summary>
        public string EnglishWriting { get; set; } = "";

        /// <summary>
        /// Simplified/traditional Chinese writings are wording/context candidates. The initial
        /// Chinese graph merges both regional writings under one entry instead of duplicating entries.
        /// </summary>
        public string ChineseWriting { get; set; } = "";

        public IReadOnlyList<string> JapaneseAliases { get; set; } = [];

        public IReadOnlyList<string> EnglishAliases { get; set; } = [];

        public IReadOnlyList<string> ChineseAliases { get; set; } = [];

        /// <summary>
        /// Language-neutral automatic recognition aliases.
        /// </summary>
        public IReadOnlyList<string> Aliases { get; set; } = [];

        public IReadOnlyList<string> CommonMisrecognitions { get; set; } = [];

        /// <summary>
        /// Rich source-language surface forms. Existing scalar fields remain available for
        /// browser context and compact glossary authoring.
        /// </summary>
        public IReadOnlyList<GlossarySurfaceForm> Forms { get; set; } = [];

        /// <summary>
        /// Optional per-language translation preferences. Keys accept same-language output
        /// names such as zh-Hans/zh-Hant as well as the active main/assistant labels.
        /// </summary>
        public IReadOnlyDictionary<string, string> PreferredByLanguage { get; set; }
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Ordered language-specific expressions for brackets such as 【expression1】.
        /// </summary>
        public IReadOnlyDictionary<string, string[]> OrderedExpressionsByLanguage { get; set; }
            = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Defaults to "suggested", so every entry feeds the translation prompt unless it is set
        /// otherwise.
        /// </summary>
        public string TranslationPromptNecessity { get; set; } = "suggested";

        public bool UsesOrderedTranslationCandidates { get; set; }

        /// <summary>
        /// Translations are a preference by default; an entry has to opt in to any stricter
        /// constraint.
        /// </summary>
        public GlossaryTranslationConstraint TranslationConstraint { get; set; }
            = GlossaryTranslationConstraint.Preferred;

        public string Scope { get; init; } = "";

        public string PrimaryCategory { get; init; } = "uncategorized";

        public IReadOnlyList<string> Tags { get; init; } = [];

        public IReadOnlyList<string> SourceReferences { get; init; } = [];

        public IReadOnlyList<GlossaryPhrase> JapanesePhrases { get; init; } = [];

        public IReadOnlyList<GlossaryPhrase> EnglishPhrases { get; init; } = [];

        public IReadOnlyList<GlossaryPhrase> ChinesePhrases { get; init; } = [];

        /// <summary>
        /// Seven is the weight an entry gets when none is given; nothing in this record bounds the
        /// value, so any range check has to live in the code that reads it.
        /// </summary>
        public int RecognitionWeight { get; set; } = 7;

        public bool IsEnabled { get; set; } = true;

        public bool DeterministicCorrectionEnabled { get; set; } = true;

        public long ResourceVersion { get; set; }

        /// <summary>
        /// The default is taken when the record is constructed, so an entry built or deserialized
        /// without this value gets the current time, not a fixed epoch.
        /// </summary>
        public DateTimeOffset UpdatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    }

    public sealed record GameGlossaryProfile
    {
        /// <summary>
        /// Profiles built without an explicit version are stamped 6, so older files need their
        /// version read from the data before this default hides it.
        /// </summary>
        public int SchemaVersion { get; init; } = 6;

        public required string Id { get; init; }

        public required string DisplayName { get; init; }

        /// <summary>
        /// Defaults to an empty list, so a profile with no entries is valid and never null.
        /// </summary>
        public IReadOnlyList<GlossaryEntry> Entries { get; init; }
            = [];
    }
}
