/*
 * Decides whether overlay text is hidden. Caption segments, chat records and overlay items are all
 * funnelled into one text check that ends in CaptionLanguagePolicy.ShouldBypass.
 */
using System.Linq;
using System.Text.RegularExpressions;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Text that holds both a CJK character and a two+-token English clause
/// is never hidden; everything else defers to the caption language policy.
/// </summary>
public static class OverlayLanguagePolicy
{
    public static bool ShouldHide(string text, string? language, bool self,
                                  bool screenChat, string? myLanguage)
    {
        // Self speech, blank text and text without letters, such as "123 !!", are always shown.
        if (self || string.IsNullOrWhiteSpace(text) || !text.Any(char.IsLetter))
        {
            return false;
        }

        // Kana, CJK ideographs or Hangul together with two whitespace-separated ASCII words of two
        // or more letters, as in "我们 go now", keep mixed-language text visible.
        if (text.Any(c => c is >= '\u3041' and <= '\u30FA'
                          or >= '\u3400' and <= '\u9FFF'
                          or >= '\uAC00' and <= '\uD7AF')
            && Regex.IsMatch(text, @"[A-Za-z]{2,}\s+[A-Za-z]{2,}"))
        {
            return false;
        }

        // A throwaway teammate segment lets the caption policy judge only language, text and audio
        // source. Its bypass answer becomes the hide answer.
        return CaptionLanguagePolicy.ShouldBypass(new CaptionSegment(
            "", 0, language, text, default, default, true)
            {
                Speaker = SpeakerRole.Teammate,
                AudioSource = screenChat ? AudioSourceKind.ScreenChat : AudioSourceKind.SystemLoopback
            },
            myLanguage);
    }

    public static bool ShouldHide(CaptionSegment segment, string? myLanguage) =>
        ShouldHide(segment.Text, segment.Language, segment.Speaker == SpeakerRole.Self,
                   segment.AudioSource == AudioSourceKind.ScreenChat, myLanguage);

    /// <summary>
    /// Records translated from self toward the room language count as self and are never hidden.
    /// </summary>
    public static bool ShouldHide(ChatRecord record, string? myLanguage) =>
        ShouldHide(
            record.SourceText,
            record.Language,
            record.Speaker == ChatSpeaker.Self
            || record.TranslationDirection == TranslationDirection.SelfToRoomLanguage,
            record.AudioSource == "ScreenChat",
            myLanguage);

    public static bool ShouldHide(OverlayChatItem item, string? myLanguage) =>
        ShouldHide(item.OriginalText, item.SourceLanguage,
                   item.Speaker == ChatSpeaker.Self, item.IsChat, myLanguage);
}
