namespace DalraVia.Transports;

/// <summary>
/// Текущее состояние HTTP bridge.
/// </summary>
public readonly record struct BridgeHttpStatusInfo(double EngineHz, string ActiveSimId, bool SessionActive, int ConnectedClients, string BluetoothStatus);
