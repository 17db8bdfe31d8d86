/*
 * Reads recognition credentials from a JSON file named 运行环境.json in the runtime directory and
 * reports the outcome as a PortableTestCredentialResult instead of throwing.
 * ResolveRuntimeDirectory chooses the folder, Read parses the file leniently and fills in the
 * result, and ReadString fetches optional string properties. The result tells apart a missing
 * file, a file that produced an error message, and a file whose credentials passed validation.
 */
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.recognition;
using LiveCaptionsTranslator.translation;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LiveCaptionsTranslator.security;

public sealed record PortableTestCredentialResult(
    bool FileExists,
    string Name,
    AlibabaRecognitionCredentials? Credentials,
    string Error)
{
    /// <summary>
    /// True only when credentials were built and pass IsValid; every error result carries null
    /// credentials.
    /// </summary>
    public bool IsAvailable => Credentials?.IsValid == true;
}

public static class PortableTestCredentialFile
{
    public const string FileName = "运行环境.json";
    public const string MissingMessage = "请填写程序目录中的运行环境.json。";

    public static string DefaultPath => Path.Combine(ResolveRuntimeDirectory(), FileName);

    /// <summary>
    /// An explicit directory always wins. Otherwise the executable's own folder is used only when
    /// the process is named GameVoiceCN, and the application base directory in every other case.
    /// </summary>
    public static string ResolveRuntimeDirectory(string? directory = null)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            return Path.GetFullPath(directory);
        }

        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath))
        {
            string fileName = Path.GetFileNameWithoutExtension(processPath);
            if (fileName.Equals("GameVoiceCN", StringComparison.OrdinalIgnoreCase))
            {
                string? processDirectory = Path.GetDirectoryName(processPath);
                if (!string.IsNullOrWhiteSpace(processDirectory))
                {
                    return Path.GetFullPath(processDirectory);
                }
            }
        }

        return Path.GetFullPath(AppContext.BaseDirectory);
    }

    public static PortableTestCredentialResult Read(string? directory = null)
    {
        string path = Path.Combine(ResolveRuntimeDirectory(directory), FileName);
        if (!File.Exists(path))
        {
            return new PortableTestCredentialResult(
                false, "", null, MissingMessage);
        }

        try
        {
            byte[] raw = File.ReadAllBytes(path);
            ReadOnlyMemory<byte> bytes = raw;
            // Strips a UTF-8 byte order mark so that parsing starts at the first JSON character.
            if (raw.Length >= 3 && raw[0] == 0xef && raw[1] == 0xbb && raw[2] == 0xbf)
            {
                bytes = raw.AsMemory(3);
            }
            // Trailing commas and comments are accepted, so hand-edited files still parse.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            });
            JsonElement root = document.RootElement;
            string name = ReadString(root, "备注").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "未命名运行环境";
            }
            // Names are capped at 80 characters, and a blank 备注 gets a default name.
            if (name.Length > 80)
            {
                name = name[..80];
            }
            string key = ReadString(root, "访问凭据").Trim();
            if (key.Length == 0)
            {
                return new PortableTestCredentialResult(
                    true, name, null, "访问凭据为空，请填写程序目录中的运行环境.json。");
            }

            // A blank 服务地址 falls back to a fixed default, and every endpoint is normalized by
            // AlibabaEndpointResolver before validation.
            string endpoint = ReadString(root, "服务地址").Trim();
            if (endpoint.Length == 0)
            {
                endpoint = "wss://ws-your-workspace-id.cn-beijing.maas.aliyuncs.com/api-ws/v1/inference";
            }
            endpoint = AlibabaEndpointResolver.NormalizeForStorage(endpoint);
            var credentials = new AlibabaRecognitionCredentials(key, endpoint);
            return credentials.IsValid
                ? new PortableTestCredentialResult(true, name, credentials, "")
                : new PortableTestCredentialResult(
                    true, name, null, "服务地址无效，请检查程序目录中的运行环境.json。");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or
            JsonException or ArgumentException or InvalidOperationException)
        {
            // Only I/O, access, JSON, argument and invalid-operation errors become an error
            // result; any other exception reaches the caller.
            return new PortableTestCredentialResult(
                true, "", null, "运行环境.json 格式错误：" + exception.Message);
        }
    }

    /// <summary>
    /// Returns an empty string when the root is not an object, the property is missing, or its
    /// value is not a JSON string, so a numeric 访问凭据 counts as blank.
    /// </summary>
    private static string ReadString(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return value.GetString() ?? "";
    }
}
