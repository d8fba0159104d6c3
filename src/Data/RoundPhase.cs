/*
 * Models the server's round phase as a small class hierarchy and picks the subclass from the
 * "phase" string in the phase object. "lobby" and "finished" carry no data and are built directly.
 * "intermission" and "running" are deserialized from the whole object into their fields, which
 * give times both as absolute stamps and as relative offsets. An unknown or missing phase raises
 * JsonException, and writing is not supported.
 */
using System;
using System.Text;
using System.Text.Encodings;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TimeAttackCore.Data;

internal abstract class RoundPhase : ReceiveMessage
{
}

sealed class RoundPhaseConverter : JsonConverter<RoundPhase>
{
    public override RoundPhase Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        if (!root.TryGetProperty("phase", out var typeProp))
            throw new JsonException("Missing 'phase' property");

        // The whole object, phase key included, is passed on. Deserializing a concrete subclass
        // does not recurse into this converter, because JsonConverter<RoundPhase> only claims the
        // RoundPhase type itself.
        var json = root.GetRawText();
        var typeName = typeProp.GetString();

        return typeName switch
        {
            "lobby" => new Lobby(),
            "intermission" => JsonSerializer.Deserialize<Intermission>(json, options)!,
            "running" => JsonSerializer.Deserialize<Running>(json, options)!,
            "finished" => new Finished(),
            _ => throw new JsonException($"Unknown phase: {typeName}")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        RoundPhase value,
        JsonSerializerOptions options)
        => throw new NotSupportedException();
}

sealed class Lobby : RoundPhase
{
    public Lobby() : base() {}
}

sealed class Intermission : RoundPhase
{
    public int next_round;
    /// <summary>
    /// Nullable times accept a JSON null as well as a number.
    /// </summary>
    public long? starts_at_ms;
    public long? end_at_ms;
    public long? starts_in_ms;
    public long? end_in_ms;
    public ExpeditionData? level;
}

sealed class Running : RoundPhase
{
    public int round;
    public long started_at_ms;
    /// <summary>
    /// The start is non-nullable here, unlike the end, so a running phase always carries a start
    /// stamp.
    /// </summary>
    public long? ends_at_ms;
    public long? end_in_ms;
    public ExpeditionData? level;
}

sealed class Finished : RoundPhase
{
    public Finished() : base() {}
}
