using System.Threading.Channels;
using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// Contract for an active LAN transport client (USB or Wi-Fi).
/// Encapsulates connection state, active telemetry groups, target rates, and write channel.
/// </summary>
public interface IClientSession
{
    string SessionId { get; }
    string ClientName { get; }
    string RemoteEndpoint { get; }
    string TransportType { get; }
    string ActiveTransport { get; }
    TelemetryGroupMask RequestedGroups { get; }
    /// <summary>
    /// TelemetryEngine sends the downgraded frame when this is 30 or less, and the full-rate frame
    /// otherwise.
    /// </summary>
    int TargetRateHz { get; }
    double CurrentHz { get; }
    double RttMs { get; }

    /// <summary>
    /// Broadcast channel writer. Engine writes serialized binary frames here; transport writes to stream.
    /// </summary>
    ChannelWriter<byte[]> TelemetryChannel { get; }

    /// <summary>
    /// The engine catches any exception from this and counts it as a failed send.
    /// </summary>
    ValueTask SendControlAsync(ControlMessage message, CancellationToken ct = default);
}

/// <summary>
/// Contract for an active LAN transport server (USB/ADB or Wi-Fi TCP).
/// </summary>
public interface ITransportServer
{
    string Name { get; }
    bool IsRunning { get; }
    string StatusText { get; }
    /// <summary>
    /// Enumerated by the engine on every tick that has clients and on every broadcast.
    /// </summary>
    IReadOnlyList<IClientSession> ConnectedClients { get; }

    event Action<IClientSession>? ClientConnected;
    event Action<IClientSession>? ClientDisconnected;
    event Action<IClientSession, ButtonCommandMessage>? ButtonCommandReceived;
    event Action<IClientSession>? ShutdownRequested;

    /// <summary>
    /// A throw here is logged by the engine, which then starts the remaining transports.
    /// </summary>
    Task StartAsync(CancellationToken ct);
    Task StopAsync();
}
