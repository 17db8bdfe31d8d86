/*
 * Declares two thin subclasses of LlamaCppTranslationProvider that only fix the display name and
 * model identifier given to the base and pass the service, optional client and ownership flag
 * through unchanged; the second also sets disableThinking, which makes the base prefix every user
 * prompt.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.translation;
using LiveCaptionsTranslator.utils;

namespace LiveCaptionsTranslator.providers;

public sealed class HyMt2TranslationProvider : LlamaCppTranslationProvider
{
    public HyMt2TranslationProvider(
        LiveCaptionsTranslator.contracts.ILocalLlmService service,
        HttpClient? client = null,
        bool ownsService = true) : base("Hy-MT2", "Hy-MT2-1.8B", service, client, ownsService)
    {
    }
}

public sealed class Qwen3LocalTranslationProvider : LlamaCppTranslationProvider
{
    public Qwen3LocalTranslationProvider(
        LiveCaptionsTranslator.contracts.ILocalLlmService service,
        HttpClient? client = null,
        bool ownsService = true) : base("Qwen3-1.7B", "Qwen3-1.7B", service, client, ownsService, disableThinking: true)
    {
    }
}
