using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// The one caption state the translator loops write and the windows bind to: the latest
    /// original and translated text in full, shortened for display and split for the overlay,
    /// plus the recent history entries used as translation context.
    /// </summary>
    public class Caption : INotifyPropertyChanged
    {
        private static Caption? instance;
        private static readonly object InstanceSync = new();

        private string originalCaption = "";
        private string translatedCaption = "";
        private string displayOriginalCaption = "";
        private string displayTranslatedCaption = "";
        private string overlayOriginalCaption = "";
        private string overlayCurrentTranslation = "";
        private string overlayNoticePrefix = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        private Caption() { }

        public static Caption GetInstance()
        {
            lock (InstanceSync)
                return instance ??= new Caption();
        }

        public string OriginalCaption { get => originalCaption; set { originalCaption = value; OnPropertyChanged(); } }
        public string TranslatedCaption { get => translatedCaption; set { translatedCaption = value; OnPropertyChanged(); } }
        public string DisplayOriginalCaption { get => displayOriginalCaption; set { displayOriginalCaption = value; OnPropertyChanged(); } }
        public string DisplayTranslatedCaption { get => displayTranslatedCaption; set { displayTranslatedCaption = value; OnPropertyChanged(); } }
        public string OverlayOriginalCaption { get => overlayOriginalCaption; set { overlayOriginalCaption = value; OnPropertyChanged(); } }
        public string OverlayCurrentTranslation { get => overlayCurrentTranslation; set { overlayCurrentTranslation = value; OnPropertyChanged(); } }
        public string OverlayNoticePrefix { get => overlayNoticePrefix; set { overlayNoticePrefix = value; OnPropertyChanged(); } }

        /// <summary>
        /// Recent history entries, oldest first. Translator keeps at most 10.
        /// </summary>
        public Queue<TranslationHistoryEntry> Contexts { get; } = new();

        /// <summary>
        /// The source texts of the last NumContexts entries (all of them without settings),
        /// oldest first and joined by spaces, sent ahead of a sentence to a non-LLM translator.
        /// </summary>
        public string AwareContextsCaption
        {
            get
            {
                var entries = Contexts.ToArray();
                int count = Math.Clamp(Translator.Setting?.NumContexts ?? entries.Length, 0, entries.Length);
                return string.Join(" ", entries.Skip(entries.Length - count)
                    .Select(entry => entry.SourceText?.Trim())
                    .Where(text => !string.IsNullOrEmpty(text)));
            }
        }

        public void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
