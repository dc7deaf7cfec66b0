using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// The engine's state as the tray, the main window and the status events show it.
/// </summary>
public sealed record BridgeStatusSnapshot(
    bool SessionActive,
    string ActiveSimId,
    string ActiveSimName,
    double EngineHz,
    TelemetrySnapshot Telemetry,
    IReadOnlyList<ClientDiagnosticInfo> Clients);

/// <summary>
/// One connected client as listed in a status snapshot.
/// </summary>
public sealed record ClientDiagnosticInfo(
    string SessionId,
    string ClientName,
    string RemoteEndpoint,
    string ActiveTransport,
    int TargetRateHz,
    double CurrentHz,
    double RttMs);
