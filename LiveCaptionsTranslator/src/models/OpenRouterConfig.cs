/*
 * Adds an API key, empty by default, to the inherited model settings; every assignment raises a
 * change notification.
 */
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models
{

    public class OpenRouterConfig : BaseLLMConfig
    {
        private string apiKey = "";
        public string ApiKey
        {
            get => apiKey;
            set
            {
                apiKey = value;
                OnPropertyChanged(nameof(ApiKey));
            }
        }
    }   // class OpenRouterConfig
}
