using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Appearance, lock and shortcut state of an overlay window. Every change raises
    /// PropertyChanged and schedules the deferred settings save, because the subtitle page and
    /// the overlay write these values directly.
    /// </summary>
    public class OverlayWindowState : INotifyPropertyChanged
    {
        private int opacity = 255;
        private int backgroundOpacity = SubtitleAppearanceDefaults.BackgroundOpacity;
        private bool locked;
        private string lockShortcut = "F3";
        private string expandShortcut = "F4";
        private int originalFontSize = SubtitleAppearanceDefaults.OriginalFontSize;
        private int translatedFontSize = SubtitleAppearanceDefaults.TranslatedFontSize;
        private int pronunciationFontSize = SubtitleAppearanceDefaults.PronunciationFontSize;
        private int selfOriginalFontSize = SubtitleAppearanceDefaults.OriginalFontSize;
        private int selfTranslatedFontSize = SubtitleAppearanceDefaults.TranslatedFontSize;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Whole-window opacity on a 0..255 scale; values outside it are clamped.
        /// </summary>
        public int Opacity
        {
            get => opacity;
            set => Set(ref opacity, Math.Clamp(value, 0, 255));
        }

        /// <summary>
        /// Background alpha on a 0..255 scale; values outside it are clamped.
        /// </summary>
        public int BackgroundOpacity
        {
            get => backgroundOpacity;
            set => Set(ref backgroundOpacity, Math.Clamp(value, 0, 255));
        }

        public bool Locked
        {
            get => locked;
            set => Set(ref locked, value);
        }

        public string LockShortcut
        {
            get => lockShortcut;
            set => Set(ref lockShortcut, value?.Trim() ?? "");
        }

        public string ExpandShortcut
        {
            get => expandShortcut;
            set => Set(ref expandShortcut, value?.Trim() ?? "");
        }

        public int OriginalFontSize
        {
            get => originalFontSize;
            set => Set(ref originalFontSize, value);
        }

        public int TranslatedFontSize
        {
            get => translatedFontSize;
            set => Set(ref translatedFontSize, value);
        }

        public int PronunciationFontSize
        {
            get => pronunciationFontSize;
            set => Set(ref pronunciationFontSize, value);
        }

        public int SelfOriginalFontSize
        {
            get => selfOriginalFontSize;
            set => Set(ref selfOriginalFontSize, value);
        }

        public int SelfTranslatedFontSize
        {
            get => selfTranslatedFontSize;
            set => Set(ref selfTranslatedFontSize, value);
        }

        /// <summary>
        /// Builds the packaged appearance. The arguments follow SubtitleAppearanceDefaults'
        /// order: teammate sizes, self sizes, background opacity, then pronunciation size.
        /// </summary>
        public static OverlayWindowState CreatePackagedDefault(
            int originalFontSize,
            int translatedFontSize,
            int selfOriginalFontSize,
            int selfTranslatedFontSize,
            int backgroundOpacity,
            int pronunciationFontSize) => new()
        {
            originalFontSize = originalFontSize,
            translatedFontSize = translatedFontSize,
            selfOriginalFontSize = selfOriginalFontSize,
            selfTranslatedFontSize = selfTranslatedFontSize,
            backgroundOpacity = Math.Clamp(backgroundOpacity, 0, 255),
            pronunciationFontSize = pronunciationFontSize
        };

        /// <summary>
        /// An unchanged value neither notifies nor schedules a save.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? propName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            Setting.ScheduleCurrentSave();
        }
    }
}
