using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Base of every translation API config. A changed value raises PropertyChanged and schedules
    /// the same deferred settings save that Setting's own setters schedule. The base class holds
    /// no values, so an API without a config class of its own gets this empty config.
    /// </summary>
    public class TranslateAPIConfig : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            Setting.ScheduleCurrentSave();
        }
    }   // class TranslateAPIConfig
}
