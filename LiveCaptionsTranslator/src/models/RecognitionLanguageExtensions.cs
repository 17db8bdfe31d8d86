/*
 * Maps RecognitionLanguage values to short codes and Chinese display names, and parses codes back.
 * Any value other than English or Chinese falls to Japanese in every method.
 */
using System;

namespace LiveCaptionsTranslator.models;

public static class RecognitionLanguageExtensions
{
    public static string ToCode(this RecognitionLanguage language) => language switch
    {
        RecognitionLanguage.English => "en",
        RecognitionLanguage.Chinese => "zh",
        _ => "ja",
    };

    public static string ToDisplayName(this RecognitionLanguage language) => language switch
    {
        RecognitionLanguage.English => "英语",
        RecognitionLanguage.Chinese => "中文",
        _ => "日语",
    };

    /// <summary>
    /// Trims and lowercases first, so " ZH-CN " becomes "zh-cn" and maps to Chinese. Null, empty or
    /// unknown input such as "en-us" yields Japanese.
    /// </summary>
    public static RecognitionLanguage ParseCode(this string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "en" => RecognitionLanguage.English,
        "zh" or "zh-cn" => RecognitionLanguage.Chinese,
        _ => RecognitionLanguage.Japanese,
    };
}
