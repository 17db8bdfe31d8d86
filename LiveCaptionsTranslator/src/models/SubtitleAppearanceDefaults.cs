/*
 * Keeps the packaged defaults for subtitle appearance and applies them in two ways. CreateOverlay
 * builds a new OverlayWindowState from them. Reset writes them in place onto an existing Setting
 * and its OverlayWindow. Teammate and self text share the same font sizes and hold time.
 */
namespace LiveCaptionsTranslator.models
{
    // 字幕字号、背景/文字颜色、宽度、间距、历史高度、最近字幕上限、当前字幕停留时长
    // 和识别面板透明度的默认值来源。
    internal static class SubtitleAppearanceDefaults
    {
        internal const int OriginalFontSize = 8;
        internal const int TranslatedFontSize = 11;
        internal const int PronunciationFontSize = 9;
        internal const int Width = 434;
        internal const int SpacingPercent = 40;
        internal const int HistoryHeight = 558;
        internal const int RecentCount = 2;
        internal const int HoldMilliseconds = 8000;
        internal const int BackgroundOpacity = 105;
        internal const int RecognitionOpacity = 194;
        internal const string BackgroundColor = "#000000";
        internal const string TextColor = "#FFFFFF";
        internal const string RecognitionAccent = "#27D7D0";

        internal static OverlayWindowState CreateOverlay()
        {
            // The original and translated sizes are each passed twice, so both pairs of sizes
            // start out equal. The order of the arguments must match the parameter order of
            // CreatePackagedDefault.
            return OverlayWindowState.CreatePackagedDefault(
                OriginalFontSize,
                TranslatedFontSize,
                OriginalFontSize,
                TranslatedFontSize,
                BackgroundOpacity,
                PronunciationFontSize);
        }

        // 恢复字幕相关的显示设置默认值。
        internal static void Reset(Setting settings)
        {
            // Reset changes the existing overlay object and does not replace it, so
            // settings.OverlayWindow must already be set.
            var overlay = settings.OverlayWindow;
            overlay.OriginalFontSize = overlay.SelfOriginalFontSize = OriginalFontSize;
            overlay.TranslatedFontSize = overlay.SelfTranslatedFontSize = TranslatedFontSize;
            overlay.PronunciationFontSize = PronunciationFontSize;
            overlay.BackgroundOpacity = BackgroundOpacity;
            // Overall opacity is set from the literal 255, not from a constant, and is separate
            // from BackgroundOpacity.
            overlay.Opacity = 255;
            settings.ShowOriginal = true;
            settings.ShowTeammatePronunciation = false;
            settings.ShowSelfPronunciation = true;
            settings.OverlayMiniModeEnabled = true;
            settings.SubtitleBackgroundColorHex = BackgroundColor;
            // This percentage is a literal that is independent of the BackgroundOpacity constant
            // of 105 used for the overlay.
            settings.SubtitleBackgroundOpacityPercent = 41;
            // The chained assignments give all three text colors the same value, white (#FFFFFF).
            settings.ChatTextColorHex = settings.SelfTextColorHex = settings.TeammateTextColorHex = TextColor;
            // Both history accent colors also reuse TextColor; they have no accent constant of
            // their own.
            settings.SelfHistoryAccentColorHex = settings.TeammateHistoryAccentColorHex = TextColor;
            settings.RecognitionAccentColorHex = RecognitionAccent;
            settings.RecognitionPanelOpacity = RecognitionOpacity;
            // Both collapsed heights are set to 0, while only the teammate expanded height gets
            // HistoryHeight.
            settings.TeammateHistoryCollapsedHeight = settings.SelfHistoryCollapsedHeight = 0;
            settings.SubtitleWidth = Width;
            settings.SubtitleSpacingPercent = SpacingPercent;
            settings.TeammateHistoryExpandHeight = HistoryHeight;
            settings.RecentSubtitleMaxCount = RecentCount;
            // Teammate and self current subtitles each stay for 8000 ms, which is 8 seconds.
            settings.TeammateCurrentHoldMs = settings.SelfCurrentHoldMs = HoldMilliseconds;
        }
    }
}
