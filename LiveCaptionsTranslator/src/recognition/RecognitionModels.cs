/*
 * Builds a case-insensitive storage key from a game, model and language triple.
 */
using System.Security.Cryptography;

namespace LiveCaptionsTranslator.recognition;

public sealed record VocabularyBindingKey(
    string GameId,
    string ModelId,
    string Language)
{
    public string ToStorageKey()
    {
        return $"{Normalize(GameId)}|{Normalize(ModelId)}|{Normalize(Language)}";
    }

    private static string Normalize(string value)
    {
        // Blank or null parts become "default" and others are trimmed and lowercased, so (" Game1
        // ", "", "EN") gives "game1|default|en".
        return string.IsNullOrWhiteSpace(value) ? "default" : value.Trim().ToLowerInvariant();
    }
}

public sealed record AlibabaVocabularyPreviewWord(
    string Text,
    int Weight,
    string Language);
