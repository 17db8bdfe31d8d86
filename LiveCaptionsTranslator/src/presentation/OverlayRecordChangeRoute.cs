/*
 * Maps each chat record change kind one to one onto the overlay action that handles it.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.presentation;

public static class OverlayRecordChangeRoute
{
    /// <summary>
    /// Any value outside the five listed kinds throws ArgumentOutOfRangeException instead of being
    /// ignored.
    /// </summary>
    public static OverlayRecordChangeAction Resolve(ChatRecordChangeKind kind) => kind switch
    {
        ChatRecordChangeKind.Recognized => OverlayRecordChangeAction.Recognize,
        ChatRecordChangeKind.TranslationCompleted => OverlayRecordChangeAction.CompleteTranslation,
        ChatRecordChangeKind.MetadataUpdated => OverlayRecordChangeAction.RefreshMetadata,
        ChatRecordChangeKind.OverlayDismissed => OverlayRecordChangeAction.Dismiss,
        ChatRecordChangeKind.Dropped => OverlayRecordChangeAction.Drop,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };
}
