/*
 * Captures model request payloads as bounded, redacted JSON snapshots and keeps a trace's list of
 * them within fixed limits. Capture parses the payload and replaces the values of sensitive keys
 * at any depth. It then cuts the re-serialized text to 12,000 characters while recording the full
 * sanitized length. AppendBounded joins the existing and new snapshots and drops the oldest until
 * at most 8 remain and their serialized size totals at most 48,000 characters. The count of
 * dropped snapshots is stamped on the new first item.
 */
namespace LiveCaptionsTranslator.models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed record ModelRequestSnapshot
{
    public const int MaxPayloadCharacters = 12_000;
    public const int MaxSnapshotsPerTrace = 8;
    public const int MaxSerializedSnapshotsCharacters = 48_000;
    public required string Stage { get; init; } = "";
    public required string RequestKind { get; init; } = "";
    public string SessionId { get; init; } = "";
    public string SegmentId { get; init; } = "";
    public long Revision { get; init; }
    public string SharedScope { get; init; } = "segment";
    public required string PayloadJson { get; init; } = "";
    public bool Truncated { get; init; }
    public int OriginalCharacters { get; init; }
    public string MissingReason { get; init; } = "";
    public int DroppedEarlierSnapshots { get; init; }

    public static ModelRequestSnapshot Capture(
        string stage,
        string requestKind,
        string payloadJson,
        string sessionId = "",
        string segmentId = "",
        long revision = 0,
        string sharedScope = "segment")
    {
        // Turns a null payload into an empty string so the parse step always receives a string.
        payloadJson ??= "";
        string normalizedPayload = SanitizeJson(payloadJson);
        // The length is checked after sanitizing, so redaction can change it. For example, a
        // 15,000-character sanitized payload stores its first 12,000 characters with Truncated
        // true and OriginalCharacters 15,000.
        bool truncated = normalizedPayload.Length > MaxPayloadCharacters;
        return new ModelRequestSnapshot
        {
            Stage = stage,
            RequestKind = requestKind,
            SessionId = sessionId,
            SegmentId = segmentId,
            Revision = revision,
            SharedScope = sharedScope,
            PayloadJson = truncated ? normalizedPayload[..MaxPayloadCharacters] : normalizedPayload,
            Truncated = truncated,
            OriginalCharacters = normalizedPayload.Length
        };
    }

    private static string SanitizeJson(string json)
    {
        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            // Unparseable input is never stored, even in part; a fixed marker object takes its
            // place.
            return "{\"captureError\":\"invalid_json_not_persisted\"}";
        }

        SanitizeNode(node);
        // A payload that is the JSON literal null parses to a null node, so the text "null" is
        // written back.
        return node?.ToJsonString() ?? "null";
    }

    private static void SanitizeNode(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // The keys are copied to an array first, because assigning obj[key] while enumerating
            // the live object would change the collection mid-enumeration.
            foreach (string key in obj.Select(item => item.Key).ToArray())
            {
                if (IsSensitiveKey(key))
                {
                    // This replaces the whole value, so a sensitive key holding a nested object,
                    // such as "headers", loses all of its contents.
                    obj[key] = "[REDACTED]";
                }
                else
                {
                    SanitizeNode(obj[key]);
                }
            }

            return;
        }

        if (node is JsonArray array)
        {
            foreach (JsonNode? item in array)
            {
                SanitizeNode(item);
            }
        }
    }

    private static bool IsSensitiveKey(string key)
    {
        // Dashes and underscores are removed and the key is lowercased before an exact match. For
        // example, "Access_Token" becomes "accesstoken" and matches, but "apiKeyId" becomes
        // "apikeyid" and does not.
        string normalized = key
            .Replace("-", "", StringComparison.Ordinal)
            .Replace("_", "", StringComparison.Ordinal)
            .ToLowerInvariant();
        return normalized is "authorization" or "apikey" or "secret" or "accesskey" or "secretkey"
            or "secretid" or "password" or "token" or "accesstoken" or "refreshtoken" or "headers";
    }

    public static IReadOnlyList<ModelRequestSnapshot> AppendBounded(
        IEnumerable<ModelRequestSnapshot> existing,
        IEnumerable<ModelRequestSnapshot> additions)
    {
        // Existing items come first, so removing index 0 always drops the oldest snapshot.
        var result = existing.Concat(additions).ToList();
        int dropped = 0;
        // Both limits are rechecked after each removal by serializing every remaining item. For
        // example, 6 existing plus 4 added snapshots, all small, lose 2 and keep 8.
        while (result.Count > MaxSnapshotsPerTrace ||
               result.Sum(item => JsonSerializer.Serialize(item).Length) > MaxSerializedSnapshotsCharacters)
        {
            result.RemoveAt(0);
            dropped++;
        }

        // The count is added to any earlier count on the surviving first item, and its
        // MissingReason is overwritten. If nothing survives, no record of the drop is kept.
        if (dropped > 0 && result.Count > 0)
        {
            result[0] = result[0] with
            {
                DroppedEarlierSnapshots = result[0].DroppedEarlierSnapshots + dropped,
                MissingReason = "earlier_snapshots_dropped_by_trace_limit"
            };
        }

        return result;
    }
}
