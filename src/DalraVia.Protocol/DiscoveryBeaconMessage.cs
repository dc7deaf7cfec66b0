/*
 * Describes one discovery beacon. Its JSON property names are fixed by attributes, so they stay as
 * written whatever naming policy the serializer uses. Every property defaults to a protocol
 * constant or a plain value, so an instance built with no initializers already carries the default
 * path, version, ports and Bluetooth UUID.
 */
using System.Text.Json.Serialization;

namespace DalraVia.Protocol;

/// <summary>
/// UDP LAN + Bluetooth RFCOMM discovery beacon / inventory snapshot for hub UI and pairing UX.
/// </summary>
public sealed record DiscoveryBeaconMessage
{
    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = ProtocolConstants.WebSocketPath;

    [JsonPropertyName("version")]
    public int Version { get; init; } = ProtocolConstants.ProtocolVersion;

    /// <summary>
    /// Read from the local machine each time an instance is created, unless an initializer
    /// overrides it.
    /// </summary>
    [JsonPropertyName("hostName")]
    public string HostName { get; init; } = Environment.MachineName;

    [JsonPropertyName("tcpPort")]
    public int TcpPort { get; init; } = ProtocolConstants.DefaultTcpPort;

    [JsonPropertyName("udpPort")]
    public int UdpPort { get; init; } = ProtocolConstants.DefaultUdpPort;

    [JsonPropertyName("btUuid")]
    public string BtUuid { get; init; } = ProtocolConstants.BluetoothServiceUuid;

    [JsonPropertyName("activeSim")]
    public string ActiveSim { get; init; } = "none";

    [JsonPropertyName("sessionActive")]
    public bool SessionActive { get; init; }
}
