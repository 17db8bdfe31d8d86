/*
 * Settings for LM Studio: an API base URL that defaults to port 1234 on localhost, and a response
 * shape with model and output fields.
 */
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models
{

    public class LMStudioConfig : BaseLLMConfig
    {
        public class Response
        {
            public string model { get; set; }
            public string output { get; set; }
        }

        private string apiUrl = "http://localhost:1234/api/v1";
        public string ApiUrl
        {
            get => apiUrl;
            set
            {
                apiUrl = value;
                OnPropertyChanged(nameof(ApiUrl));
            }
        }
    }   // class LMStudioConfig
}
