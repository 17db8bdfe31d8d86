namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Main window options kept in the settings file.
    /// </summary>
    public class MainWindowState
    {
        /// <summary>
        /// When true, each translation is prefixed with its latency, for example "[  85 ms] ".
        /// </summary>
        public bool LatencyShow { get; set; }
    }
}
