/*
 * Receives EA SPORTS F1 telemetry datagrams on a background loop and decodes the player car's
 * entry from lap data, car telemetry and car status packets into one shared TelemetrySnapshot.
 * Each packet is decoded into a copy of the latest snapshot under a lock, and the copy is
 * committed only when decoding succeeds. Each packet kind writes only its own fields, so values
 * from the other kinds carry over between packets. Session metadata is rebuilt when the packet
 * format or max RPM changes, and it stays flagged until TryPoll reports it. TryPoll hands out data
 * only while listening and while the last decoded packet is under three seconds old.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Games.F1Udp;

/// <summary>
/// UDP receiver for EA SPORTS F1 series telemetry (F1 2023, F1 2024, EA SPORTS F1 25).
/// Decodes F1 UDP packets and maps them to the standard TelemetrySnapshot.
/// </summary>
public sealed class F1UdpAdapter : IGameAdapter
{
    public const int DefaultUdpPort = 20777;
    /// <summary>
    /// Header length in bytes. TryDecodePacket reads the format from bytes 0-1, the packet id from
    /// byte 6 and the player car index from byte 27, and per-car entries start right after the
    /// header.
    /// </summary>
    public const int HeaderSize = 29;
    /// <summary>
    /// The player index must be below this. Each decoder finds its entry at HeaderSize + index *
    /// entry size.
    /// </summary>
    public const int MaxCars = 22;
    public const byte PacketIdLapData = 2;
    public const byte PacketIdCarTelemetry = 6;
    public const byte PacketIdCarStatus = 7;

    public const int CarTelemetryEntrySize = 60;
    public const int CarStatusEntrySize = 55;
    public const int LapDataEntrySize2023 = 50;
    /// <summary>
    /// Lap data entries are 57 bytes from format 2024 onward and 50 bytes for 2023, and
    /// DecodeLapData picks the size from the packet format.
    /// </summary>
    public const int LapDataEntrySize2024 = 57;

    /// <summary>
    /// If no packet has decoded within this many milliseconds, IsAvailable and TryPoll both treat
    /// the feed as stale.
    /// </summary>
    private const long StalePacketTimeoutMs = 3000;

    private readonly int _listenPort;
    private UdpClient? _udpClient;
    private CancellationTokenSource? _listenCts;
    private Task? _listenTask;
    private readonly object _sync = new();

    private TelemetrySnapshot _latestSnapshot;
    /// <summary>
    /// TickCount64 is never negative, so starting at -10000 makes the elapsed time at least 10000
    /// ms. The adapter therefore reads as stale until the first good packet arrives.
    /// </summary>
    private long _lastPacketTickMs = -10000;
    /// <summary>
    /// These hold the format and max RPM behind the current session metadata. ProcessPacket
    /// compares them against each new packet to decide whether to rebuild.
    /// </summary>
    private ushort _lastPacketFormat;
    private int _lastMetaMaxRpm;
    /// <summary>
    /// ProcessPacket sets this when it rebuilds metadata, and TryPoll clears it once it has
    /// reported the change.
    /// </summary>
    private bool _metaDirty;
    private bool _disposed;

    public F1UdpAdapter(int listenPort = DefaultUdpPort, bool startListening = true)
    {
        _listenPort = listenPort;
        // These defaults give the snapshot plausible values before any car status packet supplies
        // the real max RPM and gear count.
        _latestSnapshot.Core.MaxRpm = 13500f;
        _latestSnapshot.Core.GearCount = 8;
        if (startListening)
        {
            SetListeningEnabled(true);
        }
    }

    public string Id => "f1";
    public string DisplayName => $"EA SPORTS F1 (UDP {_listenPort})";
    public int ListenPort => _listenPort;
    public bool IsListening { get; private set; }
    public bool IsAvailable
    {
        get
        {
            lock (_sync)
            {
                // This uses the same staleness rule as TryPoll, read under the lock so it sees the
                // timestamp ProcessPacket last wrote.
                return IsListening && (Environment.TickCount64 - _lastPacketTickMs) < StalePacketTimeoutMs;
            }
        }
    }

    public TelemetryGroupMask SupportedGroups =>
        TelemetryGroupMask.CoreDrivetrain |
        TelemetryGroupMask.Tires4 |
        TelemetryGroupMask.TempsFluids |
        TelemetryGroupMask.RaceLap;

    public SessionMetaMessage? CurrentSessionMeta { get; private set; }
    /// <summary>
    /// This adapter provides no track geometry, and TryPoll always reports trackGeometryChanged as
    /// false.
    /// </summary>
    public TrackGeometryMessage? CurrentTrackGeometry => null;

    public void SetListeningEnabled(bool enabled)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Repeated calls with the current state do nothing, so the socket is never bound twice
            // or closed twice.
            if (enabled == IsListening)
            {
                return;
            }

            if (enabled)
            {
                UdpClient? udp = null;
                try
                {
                    udp = new(AddressFamily.InterNetwork);
                    // Address reuse is set before Bind because the option has to be in place when
                    // the socket binds.
                    udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // The socket binds on all IPv4 interfaces at the configured port.
                    udp.Client.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
                    _udpClient = udp;
                    _listenCts = new CancellationTokenSource();
                    IsListening = true;
                    // The loop is given the local socket and token rather than the fields, so
                    // clearing the fields on stop does not affect a receive already in progress.
                    var ct = _listenCts.Token;
                    _listenTask = Task.Run(() => ReceiveLoopAsync(udp, ct));
                }
                catch
                {
                    // If creating or binding the socket fails, the adapter stays not listening and
                    // the half-built socket is released. The exception is swallowed, so callers
                    // learn of the failure only through IsListening.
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
    /// Callers hold _sync. The token is cancelled first so the loop exits, then the socket is
    /// closed to end a pending receive. The listen task is not awaited, so the loop may finish
    /// after this returns.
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

    /// <summary>
    /// The loop ends on cancellation, on a disposed socket, or on a socket error after
    /// cancellation. Other socket errors and any other exception are swallowed and receiving
    /// continues.
    /// </summary>
    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
                // ProcessPacket takes the lock itself, so the receive loop needs no
                // synchronization of its own.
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
                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
            catch { }
        }
    }

    internal void ProcessPacket(ReadOnlySpan<byte> packet)
    {
        lock (_sync)
        {
            // Decoding works on a copy, so _latestSnapshot and the freshness timestamp change only
            // for packets that decode. Unknown or malformed packets leave both untouched.
            TelemetrySnapshot workingSnapshot = _latestSnapshot;
            if (!TryDecodePacket(packet, ref workingSnapshot, out byte packetId, out ushort packetFormat))
            {
                return;
            }
            _latestSnapshot = workingSnapshot;
            _lastPacketTickMs = Environment.TickCount64;

            // A max RPM above 500 is rounded, for example 12000.4 becomes 12000. Anything at or
            // below 500 falls back to 13500.
            int maxRpm = workingSnapshot.Core.MaxRpm > 500 ? (int)MathF.Round(workingSnapshot.Core.MaxRpm) : 13500;
            bool metaChanged = packetFormat != _lastPacketFormat || maxRpm != _lastMetaMaxRpm;
            if (metaChanged || CurrentSessionMeta == null)
            {
                _lastPacketFormat = packetFormat;
                _lastMetaMaxRpm = maxRpm;
                // For format 2024 the vehicle name is "F1 24 Car". The shift RPM is 92 percent of
                // max, so 13500 gives 12420.
                CurrentSessionMeta = new SessionMetaMessage
                {
                    Sim = Id,
                    VehicleName = packetFormat >= 2023 ? $"F1 {packetFormat % 100:D2} Car" : "F1 Car",
                    TrackName = "F1 Session",
                    MaxRpm = maxRpm,
                    ShiftRpm = (int)(maxRpm * 0.92f),
                    GearCount = workingSnapshot.Core.GearCount > 0 ? workingSnapshot.Core.GearCount : (byte)8,
                    FuelCapacityL = workingSnapshot.Temps.FuelCapacity > 0 ? workingSnapshot.Temps.FuelCapacity : 110f
                };
                _metaDirty = true;
            }
        }
    }

    /// <summary>
    /// When the feed is not listening or is stale, this returns false and leaves the caller's
    /// snapshot unchanged.
    /// </summary>
    public bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged)
    {
        trackGeometryChanged = false;
        lock (_sync)
        {
            if (!IsListening || (Environment.TickCount64 - _lastPacketTickMs) >= StalePacketTimeoutMs)
            {
                sessionMetaChanged = false;
                return false;
            }

            snapshot = _latestSnapshot;
            // The dirty flag is read and cleared together under the lock, so each metadata change
            // is reported to exactly one poll.
            sessionMetaChanged = _metaDirty;
            _metaDirty = false;
            return true;
        }
    }

    /// <summary>
    /// The header is validated before dispatch. Packets shorter than the header, formats outside
    /// 2023-2030, a player index of 22 or more, and packet ids other than 2, 6 and 7 all return
    /// false.
    /// </summary>
    public static bool TryDecodePacket(ReadOnlySpan<byte> data, ref TelemetrySnapshot snapshot, out byte packetId, out ushort packetFormat)
    {
        packetId = 0;
        packetFormat = 0;
        if (data.Length < HeaderSize)
        {
            return false;
        }

        packetFormat = BinaryPrimitives.ReadUInt16LittleEndian(data[..2]);
        if (packetFormat < 2023 || packetFormat > 2030)
        {
            return false;
        }

        packetId = data[6];
        byte playerIdx = data[27];
        // An index such as 255 is rejected here, before it can push an entry offset past the data.
        if (playerIdx >= MaxCars)
        {
            return false;
        }

        return packetId switch
        {
            PacketIdCarTelemetry => DecodeCarTelemetry(data, playerIdx, ref snapshot),
            PacketIdLapData => DecodeLapData(data, packetFormat, playerIdx, ref snapshot),
            PacketIdCarStatus => DecodeCarStatus(data, playerIdx, ref snapshot),
            _ => false
        };
    }

    private static bool DecodeCarTelemetry(ReadOnlySpan<byte> data, byte playerIdx, ref TelemetrySnapshot snapshot)
    {
        // For example, player index 3 gives an offset of 29 + 180 = 209, so the packet must be at
        // least 269 bytes long.
        int offset = HeaderSize + (playerIdx * CarTelemetryEntrySize);
        if (data.Length < offset + CarTelemetryEntrySize)
        {
            return false;
        }
        ReadOnlySpan<byte> entry = data.Slice(offset, CarTelemetryEntrySize);

        ushort speedKmh = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(0, 2));
        // Non-finite floats are first turned into 0, then clamped to the pedal range and steering
        // range.
        float throttle = Math.Clamp(ReadFiniteFloat(entry, 2), 0f, 1f);
        float steer = Math.Clamp(ReadFiniteFloat(entry, 6), -1f, 1f);
        float brake = Math.Clamp(ReadFiniteFloat(entry, 10), 0f, 1f);
        // The clutch is sent as a 0-100 percentage and is scaled to 0-1 before it is normalized.
        byte clutchPercent = entry[14];
        // The gear byte is reinterpreted as signed, so 255 becomes -1.
        sbyte gear = (sbyte)entry[15];
        ushort engineRpm = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(16, 2));
        bool drs = entry[18] > 0;
        ushort brakeTempRl = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(22, 2));
        ushort brakeTempRr = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(24, 2));
        ushort brakeTempFl = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(26, 2));
        ushort brakeTempFr = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(28, 2));
        // The packet lists wheels in rear-left, rear-right, front-left, front-right order, while
        // Float4 below is built front-left first.
        byte surfTempRl = entry[30];
        byte surfTempRr = entry[31];
        byte surfTempFl = entry[32];
        byte surfTempFr = entry[33];
        // The single engine temperature is used for both the water and oil readings.
        ushort engineTemp = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(38, 2));
        float pressureRl = ReadFiniteFloat(entry, 40);
        float pressureRr = ReadFiniteFloat(entry, 44);
        float pressureFl = ReadFiniteFloat(entry, 48);
        float pressureFr = ReadFiniteFloat(entry, 52);

        // Only the flags this packet reports are cleared. PitLimiter, DrsAvailable and LowFuelWarn
        // come from car status packets and are kept.
        VehicleFlags flags = snapshot.Core.Flags & ~(VehicleFlags.EngineRunning | VehicleFlags.DrsActive);
        // Engine running is inferred from RPM, since this entry provides no explicit flag for it.
        if (engineRpm > 500)
        {
            flags |= VehicleFlags.EngineRunning;
        }
        if (drs)
        {
            flags |= VehicleFlags.DrsActive;
        }

        snapshot.ActiveGroups |= TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.Tires4 | TelemetryGroupMask.TempsFluids;
        snapshot.Core = snapshot.Core with
        {
            SpeedKmh = speedKmh,
            Rpm = engineRpm,
            MaxRpm = snapshot.Core.MaxRpm > 0 ? snapshot.Core.MaxRpm : 13500f,
            Gear = gear,
            GearCount = snapshot.Core.GearCount > 0 ? snapshot.Core.GearCount : (byte)8,
            Throttle = CoreDrivetrainGroup.NormalizePedal(throttle),
            Brake = CoreDrivetrainGroup.NormalizePedal(brake),
            Clutch = CoreDrivetrainGroup.NormalizePedal(clutchPercent / 100f),
            Steer = CoreDrivetrainGroup.NormalizeSteer(steer),
            Flags = flags
        };

        snapshot.Temps = snapshot.Temps with
        {
            WaterTempC = engineTemp,
            OilTempC = engineTemp
        };

        snapshot.Tires = snapshot.Tires with
        {
            TireTempC = new Float4(surfTempFl, surfTempFr, surfTempRl, surfTempRr),
            TirePressurePsi = new Float4(pressureFl, pressureFr, pressureRl, pressureRr),
            BrakeTempC = new Float4(brakeTempFl, brakeTempFr, brakeTempRl, brakeTempRr)
        };

        return true;
    }

    private static bool DecodeLapData(ReadOnlySpan<byte> data, ushort packetFormat, byte playerIdx, ref TelemetrySnapshot snapshot)
    {
        bool is2024 = packetFormat >= 2024;
        int entryLength = is2024 ? LapDataEntrySize2024 : LapDataEntrySize2023;
        int offset = HeaderSize + (playerIdx * entryLength);
        if (data.Length < offset + entryLength)
        {
            return false;
        }
        ReadOnlySpan<byte> entry = data.Slice(offset, entryLength);

        uint lastLapTimeMs = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(0, 4));
        uint currentLapTimeMs = BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(4, 4));
        ushort deltaMsPart = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(14, 2));

        int deltaMs;
        byte position, lap;
        if (is2024)
        {
            byte deltaMinutesPart = entry[16];
            // The 2024 layout adds a minutes byte, so 1 minute plus 2345 ms gives 62345. The 2023
            // layout has only the 16-bit millisecond part.
            deltaMs = (deltaMinutesPart * 60000) + deltaMsPart;
            position = entry[32];
            lap = entry[33];
        }
        else
        {
            deltaMs = deltaMsPart;
            position = entry[30];
            lap = entry[31];
        }

        // The best lap is kept by the adapter, not read from the packet. A zero last lap is
        // ignored, and 0 means no best lap yet. For example, best 90500 and last 89800 gives
        // 89800.
        int bestLapMs = snapshot.Race.BestLapMs;
        if (lastLapTimeMs > 0)
        {
            if (bestLapMs == 0 || lastLapTimeMs < (uint)bestLapMs)
            {
                // Lap times are unsigned, so they are capped at int.MaxValue before the cast to
                // int.
                bestLapMs = (int)Math.Min(lastLapTimeMs, int.MaxValue);
            }
        }

        snapshot.ActiveGroups |= TelemetryGroupMask.RaceLap;
        snapshot.Race = snapshot.Race with
        {
            Lap = lap,
            Position = position,
            CurrentLapMs = (int)Math.Min(currentLapTimeMs, int.MaxValue),
            LastLapMs = (int)Math.Min(lastLapTimeMs, int.MaxValue),
            BestLapMs = bestLapMs,
            DeltaMs = deltaMs
        };

        return true;
    }

    private static bool DecodeCarStatus(ReadOnlySpan<byte> data, byte playerIdx, ref TelemetrySnapshot snapshot)
    {
        int offset = HeaderSize + (playerIdx * CarStatusEntrySize);
        if (data.Length < offset + CarStatusEntrySize)
        {
            return false;
        }
        ReadOnlySpan<byte> entry = data.Slice(offset, CarStatusEntrySize);

        bool pitLimiter = entry[4] > 0;
        float fuelInTank = MathF.Max(0f, ReadFiniteFloat(entry, 5));
        float fuelCapacity = MathF.Max(0f, ReadFiniteFloat(entry, 9));
        ushort maxRpm = BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(17, 2));
        byte maxGears = entry[21];
        bool drsAllowed = entry[22] > 0;

        // Only the flags set by car status are cleared, so EngineRunning and DrsActive from
        // telemetry packets survive.
        VehicleFlags flags = snapshot.Core.Flags & ~(VehicleFlags.PitLimiter | VehicleFlags.DrsAvailable | VehicleFlags.LowFuelWarn);
        if (pitLimiter)
        {
            flags |= VehicleFlags.PitLimiter;
        }
        if (drsAllowed)
        {
            flags |= VehicleFlags.DrsAvailable;
        }
        // The capacity check avoids dividing by zero. For example, 9.5 L of 110 L is about 0.086,
        // which sets LowFuelWarn.
        if (fuelCapacity > 0 && (fuelInTank / fuelCapacity) < 0.1f)
        {
            flags |= VehicleFlags.LowFuelWarn;
        }

        snapshot.ActiveGroups |= TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids;
        snapshot.Core = snapshot.Core with
        {
            MaxRpm = maxRpm > 0 ? maxRpm : snapshot.Core.MaxRpm > 0 ? snapshot.Core.MaxRpm : 13500f,
            GearCount = maxGears > 0 ? maxGears : (byte)8,
            Flags = flags
        };

        snapshot.Temps = snapshot.Temps with
        {
            FuelLiters = fuelInTank,
            FuelCapacity = fuelCapacity > 0 ? fuelCapacity : 110f
        };

        return true;
    }

    /// <summary>
    /// NaN and infinities become 0, so the clamps, the fuel ratio and the snapshot values stay
    /// finite.
    /// </summary>
    private static float ReadFiniteFloat(ReadOnlySpan<byte> data, int offset)
    {
        float val = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
        return float.IsFinite(val) ? val : 0f;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before stopping, so later SetListeningEnabled calls return at once
            // and the socket is never reopened.
            _disposed = true;
            StopListeningInternal();
        }
    }
}
