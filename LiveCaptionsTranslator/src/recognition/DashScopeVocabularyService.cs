/*
 * Declares immutable data records for a vocabulary: a preview of its state and words, a
 * verification result that nests that preview with an expected count and missing words, and an
 * internal binding tying a vocabulary id to a model, language and content hash.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.recognition
{
    public sealed record AlibabaVocabularyPreview(
        bool IsAvailable,
        string VocabularyId,
        string TargetModel,
        string Status,
        DateTimeOffset? ModifiedAt,
        int TotalCount,
        IReadOnlyList<AlibabaVocabularyPreviewWord> Words,
        string Message);

    public sealed record AlibabaVocabularyVerification(
        bool IsVerified,
        AlibabaVocabularyPreview Preview,
        int ExpectedCount,
        IReadOnlyList<string> MissingWords,
        string Message);

    /// <summary>
    /// Being a record, two bindings compare equal only when every member matches, including
    /// WordCount and UpdatedAtUtc, not just the ContentHash.
    /// </summary>
    internal sealed record AlibabaVocabularyBinding(
        string VocabularyId,
        string TargetModel,
        string Language,
        string ContentHash,
        int WordCount,
        DateTimeOffset UpdatedAtUtc);
}
