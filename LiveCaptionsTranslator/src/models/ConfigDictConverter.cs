using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveCaptionsTranslator.models
{
    /// <summary>
    /// Reads and writes the per-API config lists. Each list is keyed by its API name, and its
    /// entries are read as that API's config class (LiveCaptionsTranslator.models.{name}Config),
    /// or as the base TranslateAPIConfig when the API has none, the same lookup Setting.Load
    /// uses. Entries are written with their runtime type so subclass values are kept.
    /// </summary>
    public class ConfigDictConverter : JsonConverter<Dictionary<string, List<TranslateAPIConfig>>>
    {
        public override Dictionary<string, List<TranslateAPIConfig>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("翻译接口配置必须是 JSON 对象。");
            var configs = new Dictionary<string, List<TranslateAPIConfig>>();
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName)
                    throw new JsonException("翻译接口配置格式无效。");
                string apiName = reader.GetString()!;
                reader.Read();
                if (reader.TokenType != JsonTokenType.StartArray)
                    throw new JsonException($"翻译接口 {apiName} 的配置必须是数组。");
                var configType = ConfigType(apiName);
                var list = new List<TranslateAPIConfig>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    var config = (TranslateAPIConfig?)JsonSerializer.Deserialize(ref reader, configType, options);
                    list.Add(config ?? (TranslateAPIConfig)Activator.CreateInstance(configType)!);
                }
                configs[apiName] = list;
            }
            return configs;
        }

        public override void Write(Utf8JsonWriter writer, Dictionary<string, List<TranslateAPIConfig>> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            foreach (var (apiName, list) in value)
            {
                writer.WritePropertyName(apiName);
                writer.WriteStartArray();
                foreach (var config in list)
                    JsonSerializer.Serialize(writer, config, config.GetType(), options);
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// With a namespace-qualified name and no assembly, Type.GetType searches only the calling
        /// assembly and the core library. A config class for an API must live in this assembly
        /// under this namespace, or the base TranslateAPIConfig is used.
        /// </summary>
        internal static Type ConfigType(string apiName)
        {
            var configType = Type.GetType($"LiveCaptionsTranslator.models.{apiName}Config");
            return configType != null && typeof(TranslateAPIConfig).IsAssignableFrom(configType)
                ? configType
                : typeof(TranslateAPIConfig);
        }
    }
}
