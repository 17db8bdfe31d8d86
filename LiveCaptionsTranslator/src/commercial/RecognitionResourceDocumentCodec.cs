/*
 * Declares immutable record types for recognition resources: a document, for one game and
 * language, holds concepts, and each concept holds its spoken or written forms. Records compare by
 * value, so two documents with the same contents are equal.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// DeterministicCorrectionEnabled is false unless a caller passes true.
/// </summary>
public sealed record RecognitionResourceDocument(
    int SchemaVersion,
    long ConfigVersion,
    string GameId,
    string Language,
    RecognitionResourceConcept[] Concepts,
    bool DeterministicCorrectionEnabled = false);

/// <summary>
/// When omitted, a concept is enabled, its constraint is "preferred", its prompt necessity is
/// "suggested", and OrderedExpressionsByLanguage is null rather than empty.
/// </summary>
public sealed record RecognitionResourceConcept(
    string ConceptId,
    Dictionary<string, string> PreferredByLanguage,
    RecognitionResourceForm[] Forms,
    string TranslationConstraint = "preferred",
    Dictionary<string, string[]> OrderedExpressionsByLanguage = null,
    string TranslationPromptNecessity = "suggested",
    bool Enabled = true);

/// <summary>
/// When omitted, a form has weight 5, is a hotword candidate, is not the preferred display, and its
/// correction and misrecognition arrays are null.
/// </summary>
public sealed record RecognitionResourceForm(
    string FormId,
    string Language,
    string Text,
    string Kind,
    string[] ConfirmedMisrecognitions,
    bool IsPreferredDisplay = false,
    bool IsHotwordCandidate = true,
    int RecognitionWeight = 5,
    RecognitionResourceCorrection[] CorrectionRules = null,
    string[] DeterministicMisrecognitions = null,
    string[] AmbiguousMisrecognitions = null);
