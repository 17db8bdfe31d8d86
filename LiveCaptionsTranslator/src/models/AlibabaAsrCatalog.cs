/*
 * Describes speech-recognition models by transport and feature flags, deriving realtime status,
 * sample rates and further capabilities from them, and counts billable characters in text. Text
 * beginning with a "<speak" element is reduced to its text nodes before counting, and CJK
 * ideographs then weigh two units against one for every other code point.
 */
using System;
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models;

public sealed record AlibabaAsrModelDescriptor(
    string Id,
    string DisplayName,
    string Family,
    AlibabaAsrTransport Transport,
    bool SupportsTeammate,
    bool SupportsSelf,
    bool SupportsAutomaticLanguage,
    IReadOnlySet<string> SupportedLanguages,
    bool SupportsHotwords = false,
    bool SupportsContextPrompt = false,
    bool SupportsSentenceSilence = false,
    bool SupportsPunctuation = false,
    bool SupportsMultiThreshold = false,
    bool SupportsItn = false,
    bool SupportsDisfluencyRemoval = false,
    bool SupportsWordTimestamps = false,
    bool SupportsSpeakerDiarization = false,
    bool SupportsEmotion = false,
    string Notes = "")
{
    public bool IsRealtime => Transport is AlibabaAsrTransport.DashScopeTaskWebSocket or AlibabaAsrTransport.RealtimeWebSocket or AlibabaAsrTransport.OmniRealtime;
    /// <summary>
    /// Any Id containing "8k" in any case offers only 8000 Hz; all other models offer 16000, 24000
    /// and 48000.
    /// </summary>
    public IReadOnlyList<int> SupportedSampleRates => Id.Contains("8k", StringComparison.OrdinalIgnoreCase) ? [8000] : [16000, 24000, 48000];
    public bool SupportsHeartbeat => IsRealtime;
    public bool SupportsNoiseThreshold => IsRealtime && Family.Equals("Fun-ASR", StringComparison.OrdinalIgnoreCase);
    public bool SupportsSemanticSegmentation => SupportsPunctuation || Transport == AlibabaAsrTransport.OmniRealtime;
}

public static class AlibabaCharacterBilling
{
    public static long Count(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Leading whitespace is skipped when detecting markup, and only text, CDATA and whitespace
        // values are kept, so tags and attributes cost nothing.
        if (text.TrimStart().StartsWith("<speak", StringComparison.OrdinalIgnoreCase))
        {
            var sb = new System.Text.StringBuilder();
            using var stringReader = new System.IO.StringReader(text);
            // DTDs are rejected and external resolution is off; malformed or oversized markup
            // makes Read throw, which Count does not catch.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1_000_000
            };
            using var reader = System.Xml.XmlReader.Create(stringReader, settings);
            while (reader.Read())
            {
                if (reader.NodeType == System.Xml.XmlNodeType.Text ||
                    reader.NodeType == System.Xml.XmlNodeType.CDATA ||
                    reader.NodeType == System.Xml.XmlNodeType.Whitespace ||
                    reader.NodeType == System.Xml.XmlNodeType.SignificantWhitespace)
                    sb.Append(reader.Value);
            }
            text = sb.ToString();
        }
        long n = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            var v = rune.Value;
            // Enumerating runes counts a surrogate pair once, so "a中" gives 1 + 2 = 3.
            n += v is >= 0x4E00 and <= 0x9FFF or >= 0x3400 and <= 0x4DBF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x323AF ? 2 : 1;
        }
        return n;
    }
}
