/*
 * Decides what message text ordinary users may see and formats a redacted diagnostic string. Error
 * and ForOrdinaryUi pass a message through, trimmed, only when IsSafeForOrdinaryUi finds it
 * non-blank and free of technical terms, web addresses and secret-like tokens; otherwise they show
 * the fixed ServiceUnavailable text. DiagnosticMetadata keeps a category made only of ASCII
 * letters, digits, hyphens and underscores. It also masks secrets, addresses, content fields and
 * task identifiers in the detail text.
 */
using System.Linq;
using System.Text.RegularExpressions;

using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.presentation;

/// <summary>Maps retained technical telemetry to safe ordinary Chinese text and compact redacted diagnostics.</summary>
public static partial class ClientSafePresentation
{
    public const string ServiceUnavailable = "服务暂时不可用，请稍后重试。";

    /// <summary>
    /// Case-insensitive and whole-word for the English terms, so "Model ID missing" is rejected
    /// while a plain Chinese network message passes.
    /// </summary>
    [GeneratedRegex("(?i)\\b(?:qwen|cosyvoice|dashscope|alibaba|model[_ -]?id|voice[_ -]?id|provider|endpoint|task[_ -]?id|tts|asr|llm|api|json)\\b|运行环境\\.json")]
    private static partial Regex TechnicalMarkerRegex();
    [GeneratedRegex("(?i)https?://\\S+")]
    private static partial Regex UriRegex();
    [GeneratedRegex("(?i)(?:bearer\\s+|\\bsk-[A-Za-z0-9._-]+|(?:api[_ -]?key|token|secret)\\s*[:=]\\s*)\\S+")]
    private static partial Regex SecretRegex();
    [GeneratedRegex("(?i)(?:sample|text|audio|content)\\s*[:=]\\s*[^;\\r\\n]+")]
    private static partial Regex SampleRegex();
    [GeneratedRegex("(?i)task[_ -]?id\\s*[:=]\\s*\\S+")]
    private static partial Regex TaskRegex();

    public static string Error(string? technicalMessage) =>
        IsSafeForOrdinaryUi(technicalMessage) ? technicalMessage!.Trim() : ServiceUnavailable;

    /// <summary>
    /// Besides the message, clears ModelId, VoiceId and Error, so none of them reach ordinary UI.
    /// </summary>
    public static TtsTelemetry ForOrdinaryUi(TtsTelemetry telemetry) =>
        telemetry with
        {
            Message = telemetry.State == TtsRunState.Error ? Error(telemetry.Message) : Error(telemetry.Message),
            ModelId = "", VoiceId = "", Error = ""
        };

    public static bool IsSafeForOrdinaryUi(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && !TechnicalMarkerRegex().IsMatch(value!)
        && !UriRegex().IsMatch(value!)
        && !SecretRegex().IsMatch(value!);

    public static string DiagnosticMetadata(string? category, string? technicalDetail)
    {
        // A null category becomes "unknown"; other characters are dropped, so "net err!" becomes
        // "neterr".
        var safeCategory = new string((category ?? "unknown")
            .Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_')
            .ToArray());
        var detail = technicalDetail ?? "";
        // Secrets are masked before the broader patterns run. The content pattern stops at a
        // semicolon or line break, so "text: hello; code 5" becomes "[content]; code 5".
        // "task_id=abc" ends as "task=[redacted]".
        detail = SecretRegex().Replace(detail, "[redacted]");
        detail = UriRegex().Replace(detail, "[endpoint]");
        detail = SampleRegex().Replace(detail, "[content]");
        detail = TaskRegex().Replace(detail, "task=[redacted]");
        return "category=" + safeCategory + "; detail=" + detail.Trim();
    }
}
