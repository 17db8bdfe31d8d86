namespace LiveCaptionsTranslator.translation;

/// <summary>
/// An opaque token that stands in the prompt for one exact glossary term, and the term whose
/// target text the token must become in the translation.
/// </summary>
public sealed record ExactTermPlaceholder(string Token, MatchedTranslationTerm Term);
