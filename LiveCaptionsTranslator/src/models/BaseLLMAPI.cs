/*
 * Request bodies for OpenAI-compatible chat endpoints, one class per provider. The base
 * constructor stores the model, messages and temperature, and fixes max_tokens at 128 and
 * keep_alive at 600 for every provider. stream is never set there, so it stays false unless a
 * caller sets it. Each subclass adds only the field its provider reads to switch off or lower
 * reasoning or thinking, with a default that needs no further setup. The lowercase property names
 * match the JSON field names the endpoints expect.
 */
using System.Collections.Generic;

namespace LiveCaptionsTranslator.models
{
    // OpenAI 兼容请求体基类
    public class BaseLLMRequestData
    {
        public BaseLLMRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature)
        {
            this.model = model;
            this.messages = messages;
            this.temperature = temperature;
            // The 128 cap bounds every reply's length. The same keep_alive value is sent whichever
            // subclass builds the request.
            this.max_tokens = 128;
            this.keep_alive = 600;
        }

        public string model { get; set; }
        public List<BaseLLMConfig.Message> messages { get; set; }
        public double temperature { get; set; }
        public int max_tokens { get; set; }
        public bool stream { get; set; }
        public int keep_alive { get; set; }
    }

    // Ollama 请求体：新增thinking思维链控制字段
    public class OllamaRequestData : BaseLLMRequestData
    {
        public OllamaRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        /// <summary>
        /// A bool defaults to false, so unless a caller sets it the request asks Ollama not to
        /// think.
        /// </summary>
        public bool think { get; set; }
    }

    // OpenRouter 请求体：新增reasoning字段来关闭OpenRouter的推理
    public class OpenRouterRequestData : BaseLLMRequestData
    {
        public OpenRouterRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        public class Reasoning
        {
            /// <summary>
            /// Disabling reasoning and excluding it together keeps reasoning text out of the reply
            /// even if the model still reasons.
            /// </summary>
            public bool enabled { get; set; } = false;
            public bool exclude { get; set; } = true;
        }

        public Reasoning reasoning { get; set; } = new Reasoning();
    }

    // Anthropic 请求体：新增thinking字段来关闭extended thinking
    public class AnthropicRequestData : BaseLLMRequestData
    {
        public AnthropicRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        public class Thinking
        {
            /// <summary>
            /// "disabled" is the type value that turns extended thinking off, and every new
            /// instance starts with it.
            /// </summary>
            public string type { get; set; } = "disabled";
        }

        public Thinking thinking { get; set; } = new Thinking();
    }

    // Aliyun 请求体：新增思考开关（enable_thinking）
    public class AliyunRequestData : BaseLLMRequestData
    {
        public AliyunRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        /// <summary>
        /// Left false by default, so thinking stays off unless a caller enables it.
        /// </summary>
        public bool enable_thinking { get; set; }
    }

    // OpenAI 请求体：新增 reasoning.effort
    public class OpenAIRequestData : BaseLLMRequestData
    {
        public OpenAIRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        public class Reasoning
        {
            /// <summary>
            /// Every OpenAI request asks for low reasoning effort unless changed.
            /// </summary>
            public string effort { get; set; } = "low";
        }

        public Reasoning reasoning { get; set; } = new Reasoning();
    }

    // xAI 请求体：新增 reasoning_effort，默认 low
    public class XAIRequestData : BaseLLMRequestData
    {
        public XAIRequestData(string model, List<BaseLLMConfig.Message> messages, double temperature) : base(model, messages, temperature) { }

        /// <summary>
        /// Uses a flat string field rather than a nested object, set to low by default.
        /// </summary>
        public string reasoning_effort { get; set; } = "low";
    }
}
