/*
 * Holds the bindable overlay row for one utterance: its recognized text, translation and display
 * state. It is updated from live recognition segments, stored chat records and streaming
 * translation updates. Each Apply method checks revisions so stale input cannot overwrite newer
 * data. Setters go through SetField, which also raises notifications for the derived display
 * properties, so the UI refreshes when only their inputs change.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.models;

public sealed class OverlayChatItem : INotifyPropertyChanged
{
    private long revision;
    private bool isFinal;
    private string originalText;
    private string pronunciationText = "";
    private string translatedText;
    private ChatTranslationStatus translationStatus;
    private long recordId;
    /// <summary>
    /// Set when a live teammate segment is applied. It enables ShowsUntranslatedOriginal and
    /// narrows which translation updates ApplyTranslation accepts.
    /// </summary>
    private bool showUntranslatedOriginal;

    public string SourceLanguage { get; private set; } = "auto";

    public OverlayChatItem(
        string segmentId,
        DateTimeOffset timestamp,
        ChatSpeaker speaker,
        string originalText,
        string translatedText,
        long revision,
        bool isFinal,
        ChatTranslationStatus translationStatus = ChatTranslationStatus.Waiting,
        long recordId = 0,
        string sessionId = "")
    {
        SessionId = sessionId;
        SegmentId = segmentId;
        Timestamp = timestamp;
        Speaker = speaker;
        this.originalText = originalText;
        this.translatedText = translatedText;
        this.revision = revision;
        this.isFinal = isFinal;
        this.translationStatus = translationStatus;
        this.recordId = recordId;
    }

    public string SessionId { get; }
    public string SegmentId { get; }
    public string LiveKey => ChatRecordIdentity.LiveKey(SessionId, SegmentId);
    /// <summary>
    /// An item with a positive record id is keyed by that id, for example RecordId 42 gives
    /// "record:42". Otherwise the live session/segment key is used.
    /// </summary>
    public string PersistentKey => RecordId <= 0 ? LiveKey : $"record:{RecordId}";
    public long RecordId
    {
        get => recordId;
        private set => SetField(ref recordId, value);
    }
    public DateTimeOffset Timestamp { get; }
    public ChatSpeaker Speaker { get; }
    public string TimeText => Timestamp.ToString("HH:mm");
    public bool IsChat { get; private set; }
    public ScreenChatMetadata ChatMetadata { get; private set; }
    public string ChatIdentity => IsChat ? ChatMetadata?.IdentityLabel ?? "" : "";
    public bool HasChatIdentity => !string.IsNullOrWhiteSpace(ChatIdentity);
    /// <summary>
    /// Chinese passthrough puts the original text in the translated slot.
    /// </summary>
    public string DisplayTranslatedText
        => TranslationStatus == ChatTranslationStatus.ChinesePassthrough ? OriginalText : TranslatedText;
    public string SpeakerText => IsChat ? "文字聊天" : Speaker switch
    {
        ChatSpeaker.Teammate => "语音",
        ChatSpeaker.Self => "自己语音",
        _ => "语音"
    };
    public long Revision
    {
        get => revision;
        private set => SetField(ref revision, value);
    }
    public bool IsFinal
    {
        get => isFinal;
        private set
        {
            if (SetField(ref isFinal, value))
            {
                // StateText is computed from IsFinal, so it is notified together with it.
                OnPropertyChanged(nameof(StateText));
            }
        }
    }
    public ChatTranslationStatus TranslationStatus
    {
        get => translationStatus;
        private set
        {
            if (SetField(ref translationStatus, value))
            {
                OnPropertyChanged(nameof(StateText));
            }
        }
    }
    /// <summary>
    /// A non-final item always reads as still recognizing, whatever its translation status.
    /// </summary>
    public string StateText => IsFinal switch
    {
        false => "识别中",
        _ => TranslationStatus switch
        {
            ChatTranslationStatus.Waiting => "等待翻译",
            ChatTranslationStatus.Translating => "翻译中",
            ChatTranslationStatus.Failed => "翻译失败",
            ChatTranslationStatus.Interrupted => "翻译已中断",
            ChatTranslationStatus.ChinesePassthrough => "",
            _ => ""
        }
    };
    public string OriginalText
    {
        get => originalText;
        private set => SetField(ref originalText, value);
    }
    public string TranslatedText
    {
        get => translatedText;
        private set => SetField(ref translatedText, value);
    }
    public string PronunciationText
    {
        get => pronunciationText;
        private set => SetField(ref pronunciationText, value);
    }
    /// <summary>
    /// True only for a live teammate item that has no translated text yet and is still waiting or
    /// translating.
    /// </summary>
    public bool ShowsUntranslatedOriginal
    {
        get => showUntranslatedOriginal
            && string.IsNullOrWhiteSpace(TranslatedText)
            && TranslationStatus is ChatTranslationStatus.Waiting or ChatTranslationStatus.Translating;
    }

    public bool ApplyLiveTeammateRecognition(CaptionSegment segment)
    {
        // Compared before ApplyRecognition replaces OriginalText, so this checks against the old
        // text.
        bool sourceChanged = !string.Equals(OriginalText, segment.Text, StringComparison.Ordinal);
        // An item already backed by a stored record ignores live recognition. The short-circuit
        // also means such an item is never modified here.
        if (RecordId > 0 || !ApplyRecognition(segment.Revision, segment.Text, segment.IsFinal))
        {
            return false;
        }
        SourceLanguage = segment.Language;
        showUntranslatedOriginal = true;
        // A changed source makes any earlier translation stale, so the translation and
        // pronunciation are cleared and the status goes back to waiting.
        if (sourceChanged)
        {
            TranslatedText = "";
            PronunciationText = "";
            TranslationStatus = ChatTranslationStatus.Waiting;
        }
        // Notified by hand because showUntranslatedOriginal is a plain field, not set through
        // SetField.
        OnPropertyChanged(nameof(ShowsUntranslatedOriginal));
        return true;
    }

    public bool ApplyRecognition(long nextRevision, string text, bool final)
    {
        // Equal revisions are rejected too, so replaying the same segment does nothing. A starting
        // revision of -1 lets revision 0 through.
        if (nextRevision <= Revision)
        {
            return false;
        }
        Revision = nextRevision;
        OriginalText = text;
        IsFinal = final;
        return true;
    }

    public void ApplyRecord(ChatRecord record)
    {
        // IsChat and ChatMetadata are set directly rather than through SetField, so every property
        // that depends on them is notified by hand.
        IsChat = record.AudioSource == "ScreenChat";
        ChatMetadata = record.ChatMetadata;
        OnPropertyChanged(nameof(IsChat));
        OnPropertyChanged(nameof(SpeakerText));
        OnPropertyChanged(nameof(ChatIdentity));
        OnPropertyChanged(nameof(HasChatIdentity));
        OnPropertyChanged(nameof(DisplayTranslatedText));
        if (record.Id > 0)
        {
            RecordId = record.Id;
        }
        // Captured before OriginalText may be replaced below.
        bool sourceMatches = OriginalText == record.SourceText;
        // The record's text and language apply only when its revision is at least as new.
        // Finality, pronunciation and status are applied in every case.
        if (record.Revision >= Revision)
        {
            Revision = record.Revision;
            OriginalText = record.SourceText;
            SourceLanguage = record.Language;
        }
        IsFinal = true;
        // The translated text is kept only when four things hold: the record is still pending, the
        // item is a live teammate item, the source text is unchanged, and the record has no
        // translation. This stops an empty record from blanking a translation that already
        // streamed in for the same text.
        if (record.TranslationStatus is not (ChatTranslationStatus.Waiting or ChatTranslationStatus.Translating)
            || !showUntranslatedOriginal
            || !sourceMatches
            || !string.IsNullOrWhiteSpace(record.TranslatedText))
        {
            TranslatedText = record.TranslatedText;
        }
        PronunciationText = record.PronunciationText;
        TranslationStatus = record.TranslationStatus;
    }

    public bool ApplyTranslation(TranslationUpdate update)
    {
        // Updates for an older source revision are always dropped. For a live teammate item the
        // revision must match exactly, and a final item rejects updates built from a non-final
        // source.
        if (update.SourceRevision < Revision
            || showUntranslatedOriginal
                && (update.SourceRevision > Revision || IsFinal && !update.IsSourceFinal))
        {
            return false;
        }
        TranslatedText = update.TranslatedText;
        PronunciationText = update.PronunciationText;
        // A final update becomes Completed or Failed depending on its error. An intermediate
        // update marks the item as Translating.
        TranslationStatus = update.IsFinal
            ? update.Error == TranslationError.None
                ? ChatTranslationStatus.Completed
                : ChatTranslationStatus.Failed
            : ChatTranslationStatus.Translating;
        return true;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. Callers use this result to
    /// decide whether to notify StateText.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(propertyName);
        // These three properties feed the computed display properties, so those are notified as
        // well.
        if (propertyName is nameof(TranslatedText) or nameof(TranslationStatus) or nameof(OriginalText))
        {
            OnPropertyChanged(nameof(DisplayTranslatedText));
            OnPropertyChanged(nameof(ShowsUntranslatedOriginal));
        }
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
