using System.Security.Cryptography;
using DalraVia.Core;
using DalraVia.Games.F1Udp;
using DalraVia.Games.ForzaUdp;
using DalraVia.Games.MySummerCar;
using DalraVia.Games.ScsTruckSim;
using DalraVia.Transports;

namespace DalraVia.App;

public static class Program
{
    /// <summary>
    /// The optional first argument names the starting mode (AutoDetect, MockHighwayTruck or
    /// MockGt3Race), without regard to case.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var mode = args.Length > 0 && Enum.TryParse<BridgeMode>(args[0], ignoreCase: true, out var parsed)
            ? parsed
            : BridgeMode.AutoDetect;
        new App(mode).Run();
    }

    /// <summary>
    /// Creates the adapters, the transports and the engine over them. Nothing is started here.
    /// </summary>
    public static BridgeRuntime CreateRuntime(BridgeMode mode)
    {
        TelemetryEngine? engine = null;
        (string, bool, uint) State() => (engine!.ActiveSimId, engine.IsSessionActive, engine.CurrentTimestampMs);

        var bluetooth = new BluetoothRfcommServer(State);
        var lan = new LanTransportServer(
            State,
            pairingToken: RandomNumberGenerator.GetHexString(32, lowercase: true),
            httpStatusProvider: () => new BridgeHttpStatusInfo(engine!.MeasuredHz, engine.ActiveSimId, engine.IsSessionActive, engine.GetStatusSnapshot().Clients.Count, bluetooth.StatusText),
            broadcastControlAsync: (message, ct) => engine!.BroadcastControlMessageAsync(message, ct));
        var forza = new ForzaUdpAdapter();
        var f1 = new F1UdpAdapter();
        var mySummerCar = new MySummerCarAdapter();

        engine = new TelemetryEngine(
            [new ScsTruckSimAdapter(), forza, f1, mySummerCar],
            new MockHighwayTruckAdapter(),
            new MockGt3RaceAdapter(),
            [lan, bluetooth],
            new InputInjector(),
            new ProcessWatcher())
        {
            Mode = mode
        };
        return new BridgeRuntime(engine, lan, bluetooth, forza, f1, mySummerCar);
    }
}
