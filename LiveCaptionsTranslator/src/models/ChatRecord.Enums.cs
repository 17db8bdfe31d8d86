/*
 * Enums describing chat records: the speaker, translation progress and the kind of change. Their
 * default values are Unknown, Waiting and Recognized.
 */
namespace LiveCaptionsTranslator.models;

public enum ChatSpeaker
{
    Unknown,
    Teammate,
    Self
}

public enum ChatTranslationStatus
{
    Waiting,
    Translating,
    Completed,
    ChinesePassthrough,
    Failed,
    Interrupted
}

public enum ChatRecordChangeKind
{
    Recognized,
    TranslationCompleted,
    MetadataUpdated,
    OverlayDismissed,
    Dropped
}
