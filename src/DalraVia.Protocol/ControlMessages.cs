/*
 * Defines the JSON control messages: a base record with a type discriminator and an optional
 * sequence and timestamp, and a hello message whose defaults describe the client and the telemetry
 * groups it requests.
 */
using System.Text.Json.Serialization;

namespace DalraVia.Protocol;

public abstract record ControlMessage
{
    /// <summary>
    /// Each concrete message returns a fixed string here, and that string is written as the "type"
    /// field.
    /// </summary>
    [JsonPropertyName("type")]
    public abstract string Type { get; }

    /// <summary>
    /// Left out of the JSON when null instead of written as null, and tsMs below works the same
    /// way.
    /// </summary>
    [JsonPropertyName("seq")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? Seq { get; init; }

    [JsonPropertyName("tsMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? TsMs { get; init; }
}

public sealed record HelloMessage : ControlMessage
{
    public override string Type => "hello";

    /// <summary>
    /// Defaults are taken from ProtocolConstants, so this message stays in step with the codec's
    /// version and UDP port.
    /// </summary>
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; init; } = ProtocolConstants.ProtocolVersion;

    [JsonPropertyName("clientName")]
    public string ClientName { get; init; } = "DalraVia Android";

    [JsonPropertyName("appVersion")]
    public string AppVersion { get; init; } = "1.0.0";

    [JsonPropertyName("transport")]
    public string Transport { get; init; } = "wifi";

    [JsonPropertyName("preferUdp")]
    public bool PreferUdp { get; init; } = true;

    [JsonPropertyName("udpPort")]
    public int UdpPort { get; init; } = ProtocolConstants.DefaultUdpPort;

    /// <summary>
    /// All is written as the number 31, which sets bits 0 to 4.
    /// </summary>
    [JsonPropertyName("requestedGroups")]
    public uint RequestedGroups { get; init; } = (uint)TelemetryGroupMask.All;
}
