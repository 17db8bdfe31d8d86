using System.Windows;
using System.Windows.Threading;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation;

/// <summary>
/// Copies the final translation of the player's own line to the clipboard when
/// <see cref="Setting.SelfTranslationAutoCopy"/> is on, so it can be pasted into the game's chat.
/// </summary>
public sealed class SelfTranslationClipboardService
{
    private string lastCopiedKey = "";

    /// <summary>
    /// Only a successful final translation of a settled self line is copied, once per segment
    /// revision. The copy is queued to the UI thread at background priority; the caller starts TTS
    /// beside it, so playback never waits for the clipboard.
    /// </summary>
    public async Task CopyIfEligibleAsync(TranslationUpdate update, Setting setting)
    {
        if (!setting.SelfTranslationAutoCopy
            || update.Direction != TranslationDirection.SelfToRoomLanguage
            || !update.IsFinal
            || !update.IsSourceFinal
            || !update.IsSuccess)
            return;
        var key = $"{update.LiveKey}:{update.SourceRevision}";
        if (Interlocked.Exchange(ref lastCopiedKey, key) == key) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        var text = update.TranslatedText.Trim();
        await dispatcher.InvokeAsync(() => Clipboard.SetText(text), DispatcherPriority.Background);
    }
}
