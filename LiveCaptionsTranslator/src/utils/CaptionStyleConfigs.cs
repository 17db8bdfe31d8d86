namespace LiveCaptionsTranslator.Utils;

/// <summary>
/// Translation and subtitle are ordered the same way as in CaptionVisible.
/// </summary>
public enum CaptionLocation
{
    TranslationTop,
    SubtitleTop,
}

public enum CaptionVisible
{
    Both,
    TranslationOnly,
    SubtitleOnly,
}

/// <summary>
/// Member order differs from CaptionVisible, so same-named members have different integers. Never
/// cast between them.
/// </summary>
public enum FontBold
{
    None,
    TranslationOnly,
    SubtitleOnly,
    Both,
}
