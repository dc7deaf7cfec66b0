/*
 * Defines the control-channel message records derived from ControlMessage. Each one overrides Type
 * with a fixed string and maps its properties to camelCase JSON keys through JsonPropertyName.
 * Property initializers supply the value a message keeps when System.Text.Json deserializes JSON
 * that omits that key; a button command, for example, defaults to an 80 ms "pulse" of value 1.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraVia.Protocol;

public sealed record TrackGeometryMessage : ControlMessage
{
    public override string Type => "track_geometry";

    [JsonPropertyName("trackId")]
    public string TrackId { get; init; } = string.Empty;

    [JsonPropertyName("trackName")]
    public string TrackName { get; init; } = string.Empty;

    [JsonPropertyName("trackLengthM")]
    public int TrackLengthM { get; init; }

    /// <summary>
    /// When the key is absent from the JSON, ClosedLoop stays true, so a track reads as a closed
    /// loop unless the sender writes false.
    /// </summary>
    [JsonPropertyName("closedLoop")]
    public bool ClosedLoop { get; init; } = true;

    [JsonPropertyName("sectors")]
    public IReadOnlyList<float> Sectors { get; init; } = [];

    [JsonPropertyName("bounds")]
    public TrackBounds Bounds { get; init; } = new();

    /// <summary>
    /// Each point is a bare float array, and nothing here enforces a length for each array.
    /// </summary>
    [JsonPropertyName("points")]
    public IReadOnlyList<float[]> Points { get; init; } = [];
}

public sealed record ButtonCommandMessage : ControlMessage
{
    public override string Type => "button_command";

    [JsonPropertyName("actionId")]
    public string ActionId { get; init; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; init; } = "pulse";

    [JsonPropertyName("pulseMs")]
    public int PulseMs { get; init; } = 80;

    [JsonPropertyName("value")]
    public float Value { get; init; } = 1f;
}

public sealed record PingMessage : ControlMessage
{
    public override string Type => "ping";

    [JsonPropertyName("nonce")]
    public long Nonce { get; init; }

    /// <summary>
    /// With WhenWritingNull, the requestedTransport key is left out of the JSON entirely while
    /// RequestedTransport is null, instead of being written as null.
    /// </summary>
    [JsonPropertyName("requestedTransport")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequestedTransport { get; init; }
}

public sealed record PongMessage : ControlMessage
{
    public override string Type => "pong";

    [JsonPropertyName("nonce")]
    public long Nonce { get; init; }

    [JsonPropertyName("serverTsMs")]
    public long ServerTsMs { get; init; }

    /// <summary>
    /// Stays "udp" when the JSON omits activeTransport.
    /// </summary>
    [JsonPropertyName("activeTransport")]
    public string ActiveTransport { get; init; } = "udp";
}

public sealed record ErrorMessage : ControlMessage
{
    public override string Type => "error";

    [JsonPropertyName("code")]
    public string Code { get; init; } = "INTERNAL_ERROR";

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("recoverable")]
    public bool Recoverable { get; init; } = true;
}

public sealed record PresetPushMessage : ControlMessage
{
    public override string Type => "preset_push";

    /// <summary>
    /// A JsonElement keeps the preset as untyped JSON. If the key is absent it stays default, whose
    /// ValueKind is Undefined.
    /// </summary>
    [JsonPropertyName("preset")]
    public JsonElement Preset { get; init; }
}

/// <summary>
/// Carries no fields beyond its Type string.
/// </summary>
public sealed record ShutdownBridgeMessage : ControlMessage
{
    public override string Type => "shutdown_bridge";
}
