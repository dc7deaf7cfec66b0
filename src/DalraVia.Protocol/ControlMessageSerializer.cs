/*
 * Turns control messages into compact camelCase JSON with null properties left out, and turns
 * received JSON back into a concrete message record chosen by its "type" string. Writers get a
 * string or UTF-8 bytes. The string reader encodes to UTF-8 and reuses the byte path. One shared
 * options instance keeps naming and null handling the same in both directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraVia.Protocol;

/// <summary>
/// Serializes and validates small JSON control payloads carried inside <see cref="MsgType.JsonControl"/> frames.
/// </summary>
public static class ControlMessageSerializer
{
    /// <summary>
    /// Every call here uses this instance, so changing the naming policy or null handling changes
    /// the wire format for both writing and reading.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// Serializing by the runtime type rather than the declared ControlMessage type makes
    /// properties of the concrete subclass appear in the output.
    /// </summary>
    public static string Serialize(ControlMessage message) =>
        JsonSerializer.Serialize(message, message.GetType(), Options);

    public static byte[] SerializeUtf8(ControlMessage message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), Options);

    public static byte[] SerializeBeaconUtf8(DiscoveryBeaconMessage beacon) =>
        JsonSerializer.SerializeToUtf8Bytes(beacon, Options);

    public static ControlMessage? Deserialize(ReadOnlySpan<byte> utf8Json)
    {
        using var doc = JsonDocument.Parse(utf8Json.ToArray());
        // A root with no "type" property, or one whose value is not a string, yields null rather
        // than an exception.
        if (!doc.RootElement.TryGetProperty("type", out var typeElement) || typeElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var type = typeElement.GetString();
        // The type strings are matched exactly as written, including underscores; any unlisted
        // value returns null.
        return type switch
        {
            "hello" => JsonSerializer.Deserialize<HelloMessage>(doc.RootElement, Options),
            "welcome" => JsonSerializer.Deserialize<WelcomeMessage>(doc.RootElement, Options),
            "session_meta" => JsonSerializer.Deserialize<SessionMetaMessage>(doc.RootElement, Options),
            "track_geometry" => JsonSerializer.Deserialize<TrackGeometryMessage>(doc.RootElement, Options),
            "button_command" => JsonSerializer.Deserialize<ButtonCommandMessage>(doc.RootElement, Options),
            "ping" => JsonSerializer.Deserialize<PingMessage>(doc.RootElement, Options),
            "pong" => JsonSerializer.Deserialize<PongMessage>(doc.RootElement, Options),
            "error" => JsonSerializer.Deserialize<ErrorMessage>(doc.RootElement, Options),
            "preset_push" => JsonSerializer.Deserialize<PresetPushMessage>(doc.RootElement, Options),
            "shutdown_bridge" => JsonSerializer.Deserialize<ShutdownBridgeMessage>(doc.RootElement, Options),
            _ => null
        };
    }

    public static ControlMessage? Deserialize(string json) =>
        Deserialize(System.Text.Encoding.UTF8.GetBytes(json));
}
