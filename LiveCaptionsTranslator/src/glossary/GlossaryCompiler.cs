/*
 * Declares the immutable records that make up a compiled glossary index. These are recognition
 * hotwords, correction rules that map incorrect text to target text, translation terms carrying a
 * constraint and priority, and exclusions recording why a form was left out.
 */
using System.Collections.Generic;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.glossary;

public sealed record RecognitionCorrectionRule(
    string RuleId,
    string ConceptId,
    string FormId,
    string Language,
    string IncorrectText,
    string TargetText,
    GlossaryCorrectionScope Scope,
    bool IsConfirmed);

public sealed record GlossaryTranslationTerm(
    string ConceptId,
    string FormId,
    string Language,
    string Text,
    GlossaryTranslationConstraint Constraint,
    int Priority);

public sealed record GlossaryCompileExclusion(
    string ConceptId,
    string FormId,
    string Text,
    string Reason);

public sealed record CompiledGlossaryIndex(
    IReadOnlyList<RecognitionHotword> Hotwords,
    IReadOnlyList<RecognitionCorrectionRule> Corrections,
    IReadOnlyList<GlossaryTranslationTerm> TranslationTerms,
    IReadOnlyList<GlossaryCompileExclusion> Exclusions);
