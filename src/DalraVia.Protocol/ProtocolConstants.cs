/*
 * Collects the wire constants shared by the header, the stream framing, discovery and the
 * Bluetooth service.
 */
namespace DalraVia.Protocol;

public static class ProtocolConstants
{
    public const byte Magic0 = (byte)'D';
    public const byte Magic1 = (byte)'D';
    public const byte ProtocolVersion = 1;

    public const int HeaderSize = 16;
    /// <summary>
    /// The five group sizes add up to 48 + 32 + 52 + 28 + 32 = 192, which equals
    /// MaxTelemetryPayloadSize.
    /// </summary>
    public const int CoreDrivetrainSize = 48;
    public const int TempsFluidsSize = 32;
    public const int Tires4Size = 52;
    public const int RaceLapSize = 28;
    public const int TruckNavSize = 32;

    public const int MaxTelemetryPayloadSize = 192;
    /// <summary>
    /// 16 + 192 = 208 bytes.
    /// </summary>
    public const int MaxTelemetryFrameSize = HeaderSize + MaxTelemetryPayloadSize;
    public const int StreamFramingOverhead = 4; // u16 length prefix + u16 CRC suffix
    public const int DefaultTcpPort = 19840;
    public const int DefaultUdpPort = 19841;
    public const int DiscoveryUdpPort = 19842;
    public const string WebSocketPath = "/dalravia/v1";
    public const string DiscoveryProbePayload = "DALRAVIA_DISCOVER_V1";
    public const string BluetoothServiceUuid = "e8b5d400-7e1e-4d0a-9c2a-44415348444f";
    public const string BluetoothServiceName = "DalraVia Telemetry v1";
    /// <summary>
    /// Parsed once from the string above when the type initializes, so the string and Guid forms
    /// cannot disagree.
    /// </summary>
    public static readonly Guid BluetoothServiceGuid = Guid.Parse(BluetoothServiceUuid);
}
