/*
 * None is the first member, so no reading is shown unless one is selected.
 */
namespace LiveCaptionsTranslator.models
{
    /// <summary>译文下方额外显示的读音类型。</summary>
    public enum PronunciationMode
    {
        None,
        Kana,
        Romaji,
        Pinyin,
        Ipa
    }
}
