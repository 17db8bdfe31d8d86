/*
 * Reads input and output token counts from a JSON response and combines successive readings into a
 * running total. Read accepts a usage object only when both counts are non-negative integers.
 * Otherwise it looks in a nested payload object, recursively. MergeCumulative treats each observed
 * reading as a cumulative total, so merged counts never decrease.
 */
using System.Text.Json;

namespace LiveCaptionsTranslator.models;

public readonly record struct ModelTokenUsage(long InputTokens, long OutputTokens, bool Observed)
{
    public static ModelTokenUsage Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return default;
        }
        if (root.TryGetProperty("usage", out JsonElement usage)
            && usage.ValueKind == JsonValueKind.Object
            && usage.TryGetProperty("input_tokens", out JsonElement input)
            && input.ValueKind == JsonValueKind.Number
            && input.TryGetInt64(out long inputTokens)
            && inputTokens >= 0
            && usage.TryGetProperty("output_tokens", out JsonElement output)
            && output.ValueKind == JsonValueKind.Number
            && output.TryGetInt64(out long outputTokens)
            && outputTokens >= 0)
        {
            return new ModelTokenUsage(inputTokens, outputTokens, true);
        }
        // When this level has no valid usage, the search moves into payload. A non-object root or
        // a missing payload yields default, whose Observed is false.
        return root.TryGetProperty("payload", out JsonElement payload) ? Read(payload) : default;
    }

    /// <summary>
    /// Example: current (10, 5) merged with an observed (8, 7) gives (10, 7). An unobserved next
    /// leaves this value unchanged.
    /// </summary>
    public ModelTokenUsage MergeCumulative(ModelTokenUsage next)
        => next.Observed
            ? new ModelTokenUsage(
                Math.Max(InputTokens, next.InputTokens),
                Math.Max(OutputTokens, next.OutputTokens),
                true)
            : this;
}
