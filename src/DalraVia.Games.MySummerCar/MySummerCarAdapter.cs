/*
 * Receives car telemetry as UDP datagrams and turns each one into a shared telemetry snapshot plus
 * session metadata for pollers. SetListeningEnabled binds the socket and starts ReceiveLoopAsync
 * on the thread pool, which hands every datagram to ProcessPacket. ProcessPacket sends a datagram
 * to the JSON decoder if its first non-whitespace byte is '{', and otherwise to the binary
 * OutGauge decoder. Under one lock it stores the decoded snapshot, stamps the receive time, and
 * rebuilds the metadata when the vehicle name changes. TryPoll and IsAvailable read that state
 * under the same lock and report nothing once packets are older than the stale timeout.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Games.MySummerCar;

/// <summary>
/// My Summer Car UDP telemetry adapter. Listens on UDP 44444 by default for OutGauge packets
/// (and JSON fallback). Maps Satsuma stock gauges into the canonical telemetry layout.
/// </summary>
public sealed class MySummerCarAdapter : IGameAdapter, IDisposable
{
    /// <summary>
    /// The port is only a default; the constructor can bind any port.
    /// </summary>
    public const int DefaultUdpPort = 44444;
    /// <summary>
    /// Every binary field the decoder reads ends by byte 60, so a packet of at least this size
    /// keeps all reads in range.
    /// </summary>
    public const int OutGaugePacketSizeMin = 92;
    public const int OutGaugePacketSizeMax = 96;

    private const float SatsumaTankLiters = 36f;
    /// <summary>
    /// Used by both IsAvailable and TryPoll, so the two agree on when telemetry has gone quiet.
    /// </summary>
    private const long StalePacketTimeoutMs = 3500;

    // OutGauge ShowLights bit flags
    private const uint DlFullBeam = 0x0002;
    private const uint DlHandbrake = 0x0004;
    private const uint DlSignalL = 0x0020;
    private const uint DlSignalR = 0x0040;
    private const uint DlSignalAny = 0x0080;
    private const uint DlOilWarn = 0x0100;
    private const uint DlBattery = 0x0200;

    /// <summary>
    /// Fixed at construction, so stopping and restarting always rebinds the same port.
    /// </summary>
    private readonly int _listenPort;
    private UdpClient? _udpClient;
    private CancellationTokenSource? _listenCts;
    private Task? _listenTask;
    /// <summary>
    /// Guards the socket fields, the snapshot, the metadata and the dirty flag, which the receive
    /// loop and pollers touch from different threads.
    /// </summary>
    private readonly object _sync = new();
    private TelemetrySnapshot _latestSnapshot;
    private bool _metaDirty;
    private bool _disposed;

    /// <summary>
    /// Starts far enough in the past that the elapsed-time check fails until the first packet
    /// arrives, even when TickCount64 is small.
    /// </summary>
    private long _lastPacketTickMs = -10000;
    /// <summary>
    /// Starting empty makes the first decoded name count as a change, so the first packet always
    /// builds metadata.
    /// </summary>
    private string _lastCarName = string.Empty;

    public MySummerCarAdapter(int listenPort = DefaultUdpPort, bool startListening = true)
    {
        _listenPort = listenPort;
        // Passing false lets a caller build the adapter and decode packets by hand without binding
        // a socket.
        if (startListening)
            SetListeningEnabled(true);
    }

    public string Id => "msc";
    public string DisplayName => $"My Summer Car (UDP {_listenPort})";
    public int ListenPort => _listenPort;
    public bool IsListening { get; private set; }

    public bool IsAvailable
    {
        get
        {
            lock (_sync)
                return IsListening && Environment.TickCount64 - _lastPacketTickMs < StalePacketTimeoutMs;
        }
    }

    public TelemetryGroupMask SupportedGroups =>
        TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids;

    public SessionMetaMessage? CurrentSessionMeta { get; private set; }

    public TrackGeometryMessage? CurrentTrackGeometry => null;

    public void SetListeningEnabled(bool enabled)
    {
        // Holding the lock for the whole start or stop keeps two concurrent toggles from binding
        // two sockets.
        lock (_sync)
        {
            if (_disposed) return;
            if (enabled == IsListening) return;

            if (enabled)
            {
                UdpClient? udp = null;
                try
                {
                    udp = new UdpClient(AddressFamily.InterNetwork);
                    // ReuseAddress has to be set before Bind to have any effect, and lets the port
                    // be bound while another socket holds it.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
                    _udpClient = udp;
                    _listenCts = new CancellationTokenSource();
                    IsListening = true;
                    var ct = _listenCts.Token;
                    // The loop captures the local socket and token rather than the fields, so
                    // clearing the fields during a stop does not change what the running loop
                    // uses.
                    _listenTask = Task.Run(() => ReceiveLoopAsync(udp, ct));
                }
                catch
                {
                    // A failed bind, such as a port already in use without reuse, leaves the
                    // adapter quietly not listening; callers see this through IsListening.
                    IsListening = false;
                    udp?.Dispose();
                    _udpClient = null;
                }
            }
            else
            {
                StopListeningInternal();
            }
        }
    }

    /// <summary>
    /// Callers must hold _sync. Cancelling first makes a pending ReceiveAsync end with
    /// OperationCanceledException, and closing the socket ends it with ObjectDisposedException if
    /// the loop is between calls. The task is not awaited.
    /// </summary>
    private void StopListeningInternal()
    {
        IsListening = false;
        try { _listenCts?.Cancel(); } catch { }
        try { _udpClient?.Close(); } catch { }
        try { _udpClient?.Dispose(); } catch { }
        _udpClient = null;
        _listenCts?.Dispose();
        _listenCts = null;
    }

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                ProcessPacket(result.Buffer);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // A socket error such as a remote reset does not stop the loop; it only exits when
                // cancellation was requested.
                if (ct.IsCancellationRequested) break;
            }
            catch
            {
                // Ignore malformed datagrams.
            }
        }
    }

    internal void ProcessPacket(ReadOnlySpan<byte> packet)
    {
        // Empty datagrams are dropped before taking the lock.
        if (packet.Length == 0) return;

        lock (_sync)
        {
            // The decoders write into a local copy, so a packet that fails to decode leaves the
            // last good snapshot and timestamp unchanged.
            var snap = _latestSnapshot;
            var vehicleName = "Satsuma AMP";
            var ok = LooksLikeJson(packet)
                ? TryDecodeJsonPacket(packet, ref snap, out vehicleName)
                : TryDecodeOutGaugePacket(packet, ref snap, out vehicleName);
            if (!ok) return;

            _latestSnapshot = snap;
            _lastPacketTickMs = Environment.TickCount64;

            if (!string.Equals(vehicleName, _lastCarName, StringComparison.Ordinal) ||
                CurrentSessionMeta == null)
            {
                _lastCarName = vehicleName;
                // OutGauge packets always carry 8000, so this fallback matters only for JSON
                // values of 500 or below. Example: maxRpm 7200 gives ShiftRpm (int)(7200 * 0.85) =
                // 6120.
                var maxRpm = snap.Core.MaxRpm > 500 ? (int)MathF.Round(snap.Core.MaxRpm) : 8000;
                CurrentSessionMeta = new SessionMetaMessage
                {
                    Sim = Id,
                    VehicleName = vehicleName,
                    TrackName = "Peräjärvi",
                    MaxRpm = maxRpm,
                    ShiftRpm = (int)(maxRpm * 0.85f),
                    GearCount = snap.Core.GearCount > 0 ? snap.Core.GearCount : 4,
                    FuelCapacityL = snap.Temps.FuelCapacity > 1f
                        ? snap.Temps.FuelCapacity
                        : SatsumaTankLiters
                };
                // Set here and cleared by TryPoll, so a poller sees each metadata rebuild exactly
                // once.
                _metaDirty = true;
            }
        }
    }

    public bool TryPoll(
        uint timestampMs,
        ref TelemetrySnapshot snapshot,
        out bool sessionMetaChanged,
        out bool trackGeometryChanged)
    {
        trackGeometryChanged = false;
        lock (_sync)
        {
            // Stale or stopped telemetry leaves the caller's snapshot untouched and reports no
            // metadata change, so the dirty flag waits for the next good poll.
            if (!IsListening || Environment.TickCount64 - _lastPacketTickMs >= StalePacketTimeoutMs)
            {
                sessionMetaChanged = false;
                return false;
            }

            snapshot = _latestSnapshot;
            sessionMetaChanged = _metaDirty;
            _metaDirty = false;
            return true;
        }
    }

    /// <summary>
    /// Only the first eight bytes are checked. A packet with eight or more leading whitespace bytes
    /// is treated as binary, and the OutGauge decoder then rejects it unless its length fits.
    /// </summary>
    private static bool LooksLikeJson(ReadOnlySpan<byte> packet)
    {
        for (var i = 0; i < Math.Min(packet.Length, 8); i++)
        {
            var b = packet[i];
            if (b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
                continue;
            return b == (byte)'{';
        }

        return false;
    }

    public static bool TryDecodeOutGaugePacket(
        ReadOnlySpan<byte> packet,
        ref TelemetrySnapshot snap,
        out string vehicleName)
    {
        vehicleName = "Satsuma AMP";
        // Sizes from 92 to 128 bytes are accepted, so both OutGauge lengths decode.
        if (packet.Length < OutGaugePacketSizeMin || packet.Length > 128)
            return false;

        // The four-byte car code at offset 4 is trimmed of NUL and space padding; the code "SATS"
        // in any case is shown as the default display name.
        var carCode = Encoding.ASCII.GetString(packet.Slice(4, 4)).TrimEnd('\0', ' ');
        if (!string.IsNullOrWhiteSpace(carCode))
            vehicleName = carCode.Equals("SATS", StringComparison.OrdinalIgnoreCase)
                ? "Satsuma AMP"
                : carCode;

        var gearByte = packet[10];
        // OutGauge gear bytes go 0 for reverse, 1 for neutral and 2 upward for forward gears.
        // Example: byte 4 gives 4 - 1 = 3, third gear; values past 19 clamp to 18.
        sbyte gear = gearByte switch
        {
            0 => -1, // Reverse
            1 => 0,  // Neutral
            _ => (sbyte)Math.Clamp((int)gearByte - 1, 1, 18)
        };

        var speedMps = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(12, 4));
        var rpm = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(16, 4));
        var turbo = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(20, 4));
        var engTemp = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(24, 4));
        var oilPressure = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(32, 4));
        var oilTemp = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(36, 4));
        var fuelNormalized = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(28, 4));
        var showLights = BinaryPrimitives.ReadUInt32LittleEndian(packet.Slice(44, 4));
        var throttle = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(48, 4));
        var brake = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(52, 4));
        var clutch = BinaryPrimitives.ReadSingleLittleEndian(packet.Slice(56, 4));

        // Only non-finite speed or rpm rejects the packet. Other non-finite floats are replaced
        // with zero further down, so one bad gauge does not drop the frame.
        if (!float.IsFinite(speedMps) || !float.IsFinite(rpm))
            return false;

        // OutGauge speed is in metres per second; Abs keeps reversing speed positive. Example: 20
        // m/s gives 72 km/h.
        var speedKmh = MathF.Max(0f, MathF.Abs(speedMps) * 3.6f);
        var clampedRpm = MathF.Max(0f, rpm);
        var fuelNorm = Math.Clamp(float.IsFinite(fuelNormalized) ? fuelNormalized : 0f, 0f, 1f);
        // The fuel field is a 0 to 1 fraction of the fixed tank size. Example: 0.5 gives 18
        // litres.
        var fuelLiters = fuelNorm * SatsumaTankLiters;

        var flags = VehicleFlags.None;
        if (clampedRpm > 120f) flags |= VehicleFlags.EngineRunning;
        // The full-beam bit sets both headlight flags, because this format has no separate
        // low-beam bit.
        if ((showLights & DlFullBeam) != 0) flags |= VehicleFlags.HeadlightsLow | VehicleFlags.HeadlightsHigh;
        if ((showLights & DlHandbrake) != 0) flags |= VehicleFlags.ParkingBrake;
        if ((showLights & DlSignalL) != 0) flags |= VehicleFlags.LeftBlinker;
        if ((showLights & DlSignalR) != 0) flags |= VehicleFlags.RightBlinker;
        if ((showLights & DlSignalAny) != 0) flags |= VehicleFlags.Hazards;
        // An exactly empty tank (0) does not raise the low-fuel flag; only levels above 0 and
        // below 0.15 of the tank do.
        if (fuelNorm > 0f && fuelNorm < 0.15f) flags |= VehicleFlags.LowFuelWarn;
        if (engTemp > 105f || (showLights & DlOilWarn) != 0) flags |= VehicleFlags.OverheatWarn;

        snap.ActiveGroups = TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids;
        snap.Core = new CoreDrivetrainGroup
        {
            SpeedKmh = speedKmh,
            Rpm = clampedRpm,
            MaxRpm = 8000f,
            Gear = gear,
            GearCount = 4,
            Throttle = ToU16(throttle),
            Brake = ToU16(brake),
            Clutch = ToU16(clutch),
            Steer = 0,
            TurboBar = float.IsFinite(turbo) ? turbo : 0f,
            GLat = 0f,
            GLong = 0f,
            Flags = flags
        };
        snap.Temps = new TempsFluidsGroup
        {
            FuelLiters = fuelLiters,
            FuelCapacity = SatsumaTankLiters,
            FuelRangeKm = fuelLiters * 11f,
            WaterTempC = float.IsFinite(engTemp) ? engTemp : 0f,
            OilTempC = float.IsFinite(oilTemp) ? oilTemp : 0f,
            OilPressureBar = float.IsFinite(oilPressure) ? oilPressure : 0f,
            AirPressurePsi = 0f,
            BatteryVoltage = (showLights & DlBattery) != 0 ? 11.4f : clampedRpm > 400f ? 13.8f : 12.4f
        };
        return true;
    }

    public static bool TryDecodeJsonPacket(
        ReadOnlySpan<byte> packet,
        ref TelemetrySnapshot snap,
        out string vehicleName)
    {
        vehicleName = "Satsuma AMP";
        try
        {
            // Parsing errors and any other exception inside this method are caught below and
            // turned into false, so bad JSON never reaches the receive loop.
            using var doc = JsonDocument.Parse(packet.ToArray());
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return false;
            var root = doc.RootElement;

            // Each read tries its aliases in the order listed, so the first alias present as a
            // valid value wins. A missing or non-numeric field falls back to the default after ??.
            var speedKmh = ReadFloat(root, "speedKmh", "speed", "kmh") ?? 0f;
            var rpm = ReadFloat(root, "rpm", "engineRpm") ?? 0f;
            var maxRpm = ReadFloat(root, "maxRpm", "redline") ?? 8000f;
            // Unlike OutGauge, JSON gear values are taken as given, with -1 for reverse and 0 for
            // neutral, then clamped to -1..18 below.
            var gear = ReadInt(root, "gear") ?? 0;
            var water = ReadFloat(root, "waterTemp", "waterTempC", "engTemp", "coolantTemp", "coolant") ?? 0f;
            var oilTemp = ReadFloat(root, "oilTemp", "oilTempC") ?? 0f;
            var oilPressure = ReadFloat(root, "oilPressure", "oilPressureBar", "oilPress") ?? 0f;
            var fuel = ReadFloat(root, "fuel", "fuelLiters", "fuelLevel") ?? 0f;
            var fuelCap = ReadFloat(root, "fuelCapacity", "fuelMax") ?? SatsumaTankLiters;
            // When no voltage is sent it is estimated from rpm, the same way as in the binary path
            // without its warning bit.
            var battery = ReadFloat(root, "battery", "batteryVoltage", "voltage") ?? (rpm > 400f ? 13.8f : 12.4f);
            var throttle = ReadFloat(root, "throttle", "gas") ?? 0f;
            var brake = ReadFloat(root, "brake") ?? 0f;
            var clutch = ReadFloat(root, "clutch") ?? 0f;

            // A value from 0 to 1 with a capacity over 5 is read as a fraction, and anything else
            // as litres. Example: 0.5 with capacity 36 gives 18 L, but an actual 1 litre also
            // becomes 36 L.
            var fuelLiters = fuel is >= 0f and <= 1f && fuelCap > 5f ? fuel * fuelCap : fuel;
            var name = ReadString(root, "vehicleName", "car", "vehicle");
            if (!string.IsNullOrWhiteSpace(name))
                vehicleName = name;

            var flags = VehicleFlags.None;
            // An explicit engineRunning value beats the rpm guess, so false turns the flag off
            // even at high rpm.
            if (ReadBool(root, "engineRunning") ?? rpm > 120f) flags |= VehicleFlags.EngineRunning;
            if (ReadBool(root, "headlights", "headlightsLow", "lights") == true)
                flags |= VehicleFlags.HeadlightsLow;
            if (ReadBool(root, "highBeam", "headlightsHigh") == true)
                flags |= VehicleFlags.HeadlightsLow | VehicleFlags.HeadlightsHigh;
            if (ReadBool(root, "handbrake", "parkingBrake") == true)
                flags |= VehicleFlags.ParkingBrake;
            if (ReadBool(root, "leftBlinker", "blinkerLeft") == true)
                flags |= VehicleFlags.LeftBlinker;
            if (ReadBool(root, "rightBlinker", "blinkerRight") == true)
                flags |= VehicleFlags.RightBlinker;
            if (ReadBool(root, "hazards") == true)
                flags |= VehicleFlags.Hazards;
            // Example: 4 L in a 36 L tank is 0.11 of capacity, below 0.15, so the low-fuel flag is
            // set; an empty tank is not flagged.
            if (fuelCap > 0f && fuelLiters / fuelCap < 0.15f && fuelLiters > 0f)
                flags |= VehicleFlags.LowFuelWarn;
            if (water > 105f)
                flags |= VehicleFlags.OverheatWarn;

            snap.ActiveGroups = TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids;
            snap.Core = new CoreDrivetrainGroup
            {
                SpeedKmh = MathF.Max(0f, speedKmh),
                Rpm = MathF.Max(0f, rpm),
                MaxRpm = maxRpm > 500f ? maxRpm : 8000f,
                Gear = (sbyte)Math.Clamp(gear, -1, 18),
                GearCount = 4,
                Throttle = ToU16(throttle),
                Brake = ToU16(brake),
                Clutch = ToU16(clutch),
                Steer = 0,
                TurboBar = ReadFloat(root, "turbo", "turboBar", "boost") ?? 0f,
                GLat = 0f,
                GLong = 0f,
                Flags = flags
            };
            snap.Temps = new TempsFluidsGroup
            {
                FuelLiters = MathF.Max(0f, fuelLiters),
                FuelCapacity = fuelCap > 1f ? fuelCap : SatsumaTankLiters,
                FuelRangeKm = MathF.Max(0f, fuelLiters) * 11f,
                WaterTempC = water,
                OilTempC = oilTemp,
                OilPressureBar = oilPressure,
                AirPressurePsi = 0f,
                BatteryVoltage = battery
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The outer loop over aliases sets priority, and the inner scan matches names ignoring case. A
    /// matching property that is not a finite number is skipped, and the search moves on. When
    /// names repeat, the first in document order wins.
    /// </summary>
    private static float? ReadFloat(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                if (!prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (prop.Value.ValueKind == JsonValueKind.Number &&
                    prop.Value.TryGetSingle(out var f) &&
                    float.IsFinite(f))
                    return f;
            }
        }

        return null;
    }

    /// <summary>
    /// Besides numbers, it accepts strings "R" and "N" in any case and padded by whitespace, plus
    /// numeric strings such as "3"; any other string is skipped.
    /// </summary>
    private static int? ReadInt(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                if (!prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetInt32(out var i))
                    return i;
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    var s = prop.Value.GetString()?.Trim().ToUpperInvariant();
                    if (s == "R") return -1;
                    if (s == "N") return 0;
                    if (int.TryParse(s, out var parsed)) return parsed;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// JSON booleans map directly and whole numbers map to false only when 0. A number outside the
    /// int range and any string are skipped.
    /// </summary>
    private static bool? ReadBool(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                if (!prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (prop.Value.ValueKind == JsonValueKind.True) return true;
                if (prop.Value.ValueKind == JsonValueKind.False) return false;
                if (prop.Value.ValueKind == JsonValueKind.Number)
                {
                    if (!prop.Value.TryGetInt32(out var i)) continue;
                    return i != 0;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only string values match; a numeric or null vehicle name is ignored, so the caller keeps its
    /// default.
    /// </summary>
    private static string? ReadString(JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                if (!prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (prop.Value.ValueKind == JsonValueKind.String)
                    return prop.Value.GetString();
            }
        }

        return null;
    }

    /// <summary>
    /// Maps a 0 to 1 pedal value onto the full ushort range, clamping out-of-range input and
    /// turning non-finite input into 0. Example: 0.25 gives 16383.75, which rounds to 16384.
    /// </summary>
    private static ushort ToU16(float normalized)
    {
        if (!float.IsFinite(normalized)) return 0;
        return (ushort)MathF.Round(Math.Clamp(normalized, 0f, 1f) * 65535f);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Setting the flag before stopping makes any later SetListeningEnabled call a no-op,
            // so a disposed adapter never binds again.
            _disposed = true;
            StopListeningInternal();
        }
    }
}
