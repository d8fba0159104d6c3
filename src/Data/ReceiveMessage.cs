/*
 * Reads server messages shaped as an envelope with a "type" string and a "data" object, and picks
 * the concrete ReceiveMessage subclass from the type. "RoundPhase" and "Leaderboard" are
 * understood; a missing property or any other type raises JsonException. Writing is not supported.
 */
using System;
using System.Text;
using System.Text.Encodings;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TimeAttackCore.Data;

[Serializable]
internal abstract class ReceiveMessage {}

internal sealed class ReceiveMessageConverter : JsonConverter<ReceiveMessage>
{
    public override ReceiveMessage Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Unwrap { "type": "...", "data": { ... } }
        if (!root.TryGetProperty("type", out var typeProp))
            throw new JsonException("Missing 'type' property");

        if (!root.TryGetProperty("data", out var dataProp))
            throw new JsonException("Missing 'data' property");

        // The inner object is turned back into text and deserialized with the same options, so any
        // converters they carry also apply to it.
        var json = dataProp.GetRawText();
        // GetString throws InvalidOperationException if "type" is not a string; a JSON null gives
        // null, which falls through to the unknown-type case.
        var typeName = typeProp.GetString();

        return typeName switch
        {
            "RoundPhase" => JsonSerializer.Deserialize<RoundPhase>(json, options)!,
            "Leaderboard" => JsonSerializer.Deserialize<LeaderboardRender>(json, options)!,
            _ => throw new JsonException($"Unknown type: {typeName}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        ReceiveMessage value,
        JsonSerializerOptions options)
        => throw new NotSupportedException();
}
