/*
 * Wraps each signaling message in an envelope holding a type string, an optional request id and
 * the payload as raw JSON; Create and DeserializePayload share one option set, so written and read
 * field names match.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorroMex.Protocol.Models;

/// <summary>Sinyalleme zarfı — WebSocket üzerinden taşınan mesajlar.</summary>
public sealed record SignalingEnvelope(string Type, string? RequestId, JsonElement Payload)
{
    public static SignalingEnvelope Create<T>(string type, T payload, string? requestId = null)
    {
        var el = JsonSerializer.SerializeToElement(payload, SignalingJson.Options);
        return new SignalingEnvelope(type, requestId, el);
    }

    /// <summary>
    /// A missing or JSON-null payload returns default (null for reference types) instead of being
    /// deserialized.
    /// </summary>
    public T? DeserializePayload<T>() =>
        Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? default :
            Payload.Deserialize<T>(SignalingJson.Options);
}

public static class SignalingJson
{
    /// <summary>
    /// Writes camelCase names, omits null properties and matches names on read regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };
}
