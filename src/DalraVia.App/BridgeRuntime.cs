using DalraVia.Core;
using DalraVia.Games.F1Udp;
using DalraVia.Games.ForzaUdp;
using DalraVia.Games.MySummerCar;
using DalraVia.Transports;

namespace DalraVia.App;

/// <summary>
/// The engine and the parts the main window drives. Disposing disposes the engine, which stops
/// the transports and disposes the adapters.
/// </summary>
public sealed class BridgeRuntime(
    TelemetryEngine engine,
    LanTransportServer lan,
    BluetoothRfcommServer bluetooth,
    ForzaUdpAdapter forza,
    F1UdpAdapter f1,
    MySummerCarAdapter mySummerCar) : IAsyncDisposable
{
    public TelemetryEngine Engine { get; } = engine;
    public LanTransportServer Lan { get; } = lan;
    public BluetoothRfcommServer Bluetooth { get; } = bluetooth;
    public ForzaUdpAdapter Forza { get; } = forza;
    public F1UdpAdapter F1 { get; } = f1;
    public MySummerCarAdapter MySummerCar { get; } = mySummerCar;

    public ValueTask DisposeAsync() => Engine.DisposeAsync();
}
