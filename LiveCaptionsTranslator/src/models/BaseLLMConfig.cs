/*
 * Configuration shared by LLM translation backends: a model name and a sampling temperature that
 * start as "" and 1.0. Each setter raises a change notification through the base class's
 * OnPropertyChanged, even when the value is unchanged.
 */
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models
{

    public class BaseLLMConfig : TranslateAPIConfig
    {
        /// <summary>
        /// Chat message shape. The property names are lowercase so that, without a naming policy,
        /// they serialize as the JSON keys role and content.
        /// </summary>
        public class Message
        {
            public string role { get; set; }
            public string content { get; set; }
        }

        private string modelName = "";
        [JsonInclude]
        public string ModelName
        {
            get => modelName;
            set
            {
                modelName = value;
                OnPropertyChanged(nameof(ModelName));
            }
        }

        private double temperature = 1.0;
        [JsonInclude]
        public double Temperature
        {
            get => temperature;
            set
            {
                temperature = value;
                OnPropertyChanged(nameof(Temperature));
            }
        }
    }   // class BaseLLMConfig
}
