/*
 * Opens a UDP socket for the game's telemetry datagrams and turns each one into a shared telemetry
 * snapshot plus session metadata. A background receive loop passes every datagram to
 * ProcessPacket. ProcessPacket decodes it with TryDecodePacket and stores the result, under one
 * lock, as the latest snapshot. Consumers then pull that snapshot with TryPoll. Data counts as
 * usable only while listening, while the packet's race flag is set, and while the last good packet
 * is under three seconds old. Session metadata is rebuilt when the car ordinal changes, and a
 * dirty flag reports that change once through TryPoll.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Games.ForzaUdp
{
    /// <summary>
    /// Listens for Forza Motorsport / Horizon UDP "Data Out" packets and decodes them into the
    /// shared <see cref="TelemetrySnapshot"/> layout.
    /// </summary>
    public sealed class ForzaUdpAdapter : IGameAdapter, IDisposable
    {
        /// <summary>Common community export port (Forza docs default; match your Data Out settings).</summary>
        public const int DefaultUdpPort = 5300;

        /// <summary>FM7 Dash packet size (Dash fields follow the 232-byte Sled).</summary>
        public const int Fm7DashPacketSize = 311;

        /// <summary>Horizon 4 Dash packet size (Dash fields start at byte 244).</summary>
        public const int Fh4DashPacketSize = 324;

        /// <summary>FM2023 Dash packet size (FM7 layout plus trailing fields).</summary>
        public const int Fm23DashPacketSize = 331;

        /// <summary>
        /// Divides the longitudinal and lateral acceleration in m/s² to express them in g.
        /// </summary>
        private const float GravityMps2 = 9.80665f;
        private const float PsiToBar = 0.06894757f;
        /// <summary>
        /// Age limit for the last decoded packet, checked in both IsAvailable and TryPoll; anything
        /// older is treated as no data.
        /// </summary>
        private const long StalePacketTimeoutMs = 3000;

        private readonly int _listenPort;
        private UdpClient? _udpClient;
        private CancellationTokenSource? _listenCts;
        private Task? _listenTask;

        /// <summary>
        /// Holds the most recent successful decode; ProcessPacket writes it and TryPoll copies it
        /// out, both under _sync.
        /// </summary>
        private TelemetrySnapshot _latestSnapshot;
        private bool _isRaceOn;
        /// <summary>
        /// Set when CurrentSessionMeta is rebuilt and cleared by the first TryPoll that reports it,
        /// so each change is reported once.
        /// </summary>
        private bool _metaDirty;
        private bool _disposed;
        /// <summary>
        /// Guards the snapshot, race flag, timestamps, metadata and socket fields between the
        /// receive task and callers.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Starts far in the past so the staleness test fails before any packet arrives;
        /// TickCount64 is never negative, so the difference is at least 10000.
        /// </summary>
        private long _lastPacketTickMs = -10_000;
        /// <summary>
        /// Starts at -1 so the first packet always counts as a new car, independent of the
        /// null-meta check.
        /// </summary>
        private int _lastCarOrdinal = -1;

        /// <summary>
        /// With startListening false, no socket is bound until SetListeningEnabled(true) is called.
        /// </summary>
        public ForzaUdpAdapter(int listenPort = DefaultUdpPort, bool startListening = true)
        {
            _listenPort = listenPort;
            if (startListening)
            {
                SetListeningEnabled(true);
            }
        }

        public string Id => "forza";
        public string DisplayName => $"Forza (UDP {_listenPort})";
        public int ListenPort => _listenPort;
        public bool IsListening { get; private set; }

        /// <summary>
        /// Applies the same three conditions as TryPoll, so true here means a poll made now would
        /// return data.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                lock (_sync)
                {
                    return IsListening
                        && _isRaceOn
                        && Environment.TickCount64 - _lastPacketTickMs < StalePacketTimeoutMs;
                }
            }
        }

        public TelemetryGroupMask SupportedGroups =>
            TelemetryGroupMask.CoreDrivetrain |
            TelemetryGroupMask.Tires4 |
            TelemetryGroupMask.TempsFluids |
            TelemetryGroupMask.RaceLap;

        public SessionMetaMessage? CurrentSessionMeta { get; private set; }
        public TrackGeometryMessage? CurrentTrackGeometry => null;

        /// <summary>
        /// Idempotent: asking for the current state, or calling after Dispose, does nothing.
        /// Enabling binds the port and starts the receive task. Disabling tears both down through
        /// StopListeningInternal.
        /// </summary>
        public void SetListeningEnabled(bool enabled)
        {
            UdpClient? udp = null;
            lock (_sync)
            {
                if (_disposed) return;
                if (enabled == IsListening) return;
                if (enabled)
                {
                    try
                    {
                        udp = new UdpClient(AddressFamily.InterNetwork);
                        // Must be set before Bind for it to affect this bind.
                        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        udp.Client.Bind(new IPEndPoint(IPAddress.Any, _listenPort));
                        _udpClient = udp;
                        _listenCts = new CancellationTokenSource();
                        IsListening = true;
                        // The loop receives on the local client and token captured here, not on
                        // the fields, which StopListeningInternal later clears.
                        var ct = _listenCts.Token;
                        _listenTask = Task.Run(() => ReceiveLoopAsync(udp, ct));
                    }
                    catch
                    {
                        // A failed create or bind is swallowed; IsListening stays false, so
                        // callers detect failure by reading it afterwards.
                        IsListening = false;
                        udp?.Dispose();
                        _udpClient = null;
                    }
                    return;
                }

                StopListeningInternal();
            }
        }

        /// <summary>
        /// Callers must already hold _sync. Cancelling comes first so that the loop, when woken by
        /// Close, sees cancellation and exits through OperationCanceledException or
        /// ObjectDisposedException. It does not retry.
        /// </summary>
        private void StopListeningInternal()
        {
            IsListening = false;
            _isRaceOn = false;
            try { _listenCts?.Cancel(); } catch { }
            try { _udpClient?.Close(); } catch { }
            try { _udpClient?.Dispose(); } catch { }
            _udpClient = null;
            _listenCts?.Dispose();
            _listenCts = null;
        }

        /// <summary>
        /// Runs until its captured token is cancelled. A malformed or short datagram only makes
        /// TryDecodePacket return false, and any other exception is swallowed, so one bad packet
        /// never stops reception.
        /// </summary>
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
                    // A socket error while still active is ignored and the loop receives again;
                    // after cancellation it ends the loop.
                    if (ct.IsCancellationRequested) break;
                }
                catch
                {
                }
            }
        }

        /// <summary>Parse one Forza UDP datagram into the shared snapshot.</summary>
        internal void ProcessPacket(ReadOnlySpan<byte> packet)
        {
            lock (_sync)
            {
                // Decodes into a copy, so a rejected packet leaves _latestSnapshot and the
                // timestamp untouched and the data can go stale.
                var snapshot = _latestSnapshot;
                if (!TryDecodePacket(packet, ref snapshot, out bool isRaceOn, out int carOrdinal))
                {
                    return;
                }

                _latestSnapshot = snapshot;
                _isRaceOn = isRaceOn;
                _lastPacketTickMs = Environment.TickCount64;

                // Rebuilt only on a car change or first packet, not for every packet, so
                // _metaDirty stays false between changes.
                if (carOrdinal != _lastCarOrdinal || CurrentSessionMeta is null)
                {
                    _lastCarOrdinal = carOrdinal;
                    // Example: MaxRpm 7800.4 gives 7800 and ShiftRpm (int)(7800 × 0.92) = 7176; a
                    // MaxRpm of 500 or less falls back to 8500.
                    int maxRpm = snapshot.Core.MaxRpm > 500f
                        ? (int)MathF.Round(snapshot.Core.MaxRpm)
                        : 8500;
                    CurrentSessionMeta = new SessionMetaMessage
                    {
                        Sim = Id,
                        VehicleName = carOrdinal > 0 ? $"Forza Car #{carOrdinal}" : "Forza Vehicle",
                        TrackName = "Forza Session",
                        MaxRpm = maxRpm,
                        ShiftRpm = (int)(maxRpm * 0.92f),
                        GearCount = snapshot.Core.GearCount > 0 ? snapshot.Core.GearCount : (byte)6,
                        FuelCapacityL = 100f,
                    };
                    _metaDirty = true;
                }
            }
        }

        /// <summary>
        /// The timestampMs argument is not used; freshness is judged from the receive time of the
        /// last packet. On false, the caller's snapshot is left as it was.
        /// </summary>
        public bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged)
        {
            trackGeometryChanged = false;
            lock (_sync)
            {
                if (!IsListening || !_isRaceOn || Environment.TickCount64 - _lastPacketTickMs >= StalePacketTimeoutMs)
                {
                    sessionMetaChanged = false;
                    return false;
                }

                snapshot = _latestSnapshot;
                // Reading and clearing happen under one lock, so concurrent pollers cannot both
                // see the same change.
                sessionMetaChanged = _metaDirty;
                _metaDirty = false;
                return true;
            }
        }

        /// <summary>Decode a Forza UDP packet into a SHARED-layout snapshot.</summary>
        public static bool TryDecodePacket(ReadOnlySpan<byte> data, ref TelemetrySnapshot snapshot, out bool isRaceOn, out int carOrdinal)
        {
            isRaceOn = false;
            carOrdinal = 0;
            // Anything shorter than the smallest known packet is rejected, whatever its layout.
            if (data.Length < Fm7DashPacketSize) return false;

            // Example: 323- or 324-byte packets read the dash block at 244; 311, 331 and every
            // other accepted length read it at 232.
            int offset = data.Length switch
            {
                323 or Fh4DashPacketSize => 244,
                _ => 232,
            };
            // The last byte read is offset + 76, so this check covers every read below: 232 + 79 =
            // 311 and 244 + 79 = 323.
            if (data.Length < offset + 79) return false;

            // Decoding continues even when the flag is zero; the flag only gates availability,
            // EngineRunning and the lap adjustment.
            isRaceOn = BinaryPrimitives.ReadInt32LittleEndian(data[..4]) != 0;
            float engineMaxRpm = ReadFiniteFloat(data, 8);
            float engineRpm = ReadFiniteFloat(data, 16);
            float accelX = ReadFiniteFloat(data, 20);
            float accelZ = ReadFiniteFloat(data, 28);
            // Read at a fixed position, not relative to the dash offset.
            carOrdinal = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(212, 4));

            float speedMps = ReadFiniteFloat(data, offset + 12);
            float tireTempFl = ReadFiniteFloat(data, offset + 24);
            float tireTempFr = ReadFiniteFloat(data, offset + 28);
            float tireTempRl = ReadFiniteFloat(data, offset + 32);
            float tireTempRr = ReadFiniteFloat(data, offset + 36);
            float boostPsi = ReadFiniteFloat(data, offset + 40);
            // Clamped to 0..1 before feeding both the fuel litres and the low-fuel flag.
            float fuelFraction = Math.Clamp(ReadFiniteFloat(data, offset + 44), 0f, 1f);
            float bestLapSec = ReadFiniteFloat(data, offset + 52);
            float lastLapSec = ReadFiniteFloat(data, offset + 56);
            float currentLapSec = ReadFiniteFloat(data, offset + 60);
            ushort raceLapIndex = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset + 68, 2));
            byte racePosition = data[offset + 70];
            byte pedalThrottle = data[offset + 71];
            byte pedalBrake = data[offset + 72];
            byte pedalClutch = data[offset + 73];
            byte pedalHandbrake = data[offset + 74];
            byte gearByte = data[offset + 75];
            // Reinterprets the byte as signed, so 0x81 becomes -127 and maps to -1.0 after
            // division by 127.
            sbyte steerRaw = unchecked((sbyte)data[offset + 76]);

            // Example: byte 0 becomes -1, 3 stays 3, and 11 or higher becomes 0.
            sbyte gear = gearByte switch
            {
                0 => (sbyte)-1,
                >= 1 and <= 10 => (sbyte)gearByte,
                _ => (sbyte)0,
            };

            VehicleFlags flags = 0;
            if (isRaceOn && engineRpm > 50f) flags |= VehicleFlags.EngineRunning;
            if (pedalHandbrake > 127) flags |= VehicleFlags.ParkingBrake;
            // Exactly empty fuel does not raise LowFuelWarn. Only levels strictly between 0 and 12%
            // do.
            if (fuelFraction > 0f && fuelFraction < 0.12f) flags |= VehicleFlags.LowFuelWarn;

            // Always declares all four groups the adapter supports, matching SupportedGroups.
            snapshot.ActiveGroups = TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.Tires4 | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.RaceLap;
            snapshot.Core = new CoreDrivetrainGroup
            {
                SpeedKmh = MathF.Max(0f, speedMps * 3.6f),
                Rpm = MathF.Max(0f, engineRpm),
                MaxRpm = engineMaxRpm > 0f ? engineMaxRpm : 8500f,
                Gear = gear,
                GearCount = Math.Max((byte)6, gearByte is >= 1 and <= 10 ? gearByte : (byte)6),
                Throttle = CoreDrivetrainGroup.NormalizePedal(pedalThrottle / 255f),
                Brake = CoreDrivetrainGroup.NormalizePedal(pedalBrake / 255f),
                Clutch = CoreDrivetrainGroup.NormalizePedal(pedalClutch / 255f),
                Steer = CoreDrivetrainGroup.NormalizeSteer(steerRaw / 127f),
                TurboBar = boostPsi * PsiToBar,
                GLat = accelX / GravityMps2,
                GLong = accelZ / GravityMps2,
                Flags = flags,
            };
            snapshot.Temps = new TempsFluidsGroup
            {
                FuelLiters = fuelFraction * 100f,
                FuelCapacity = 100f,
                FuelRangeKm = 0f,
                WaterTempC = 0f,
                OilTempC = 0f,
                OilPressureBar = 0f,
                AirPressurePsi = 0f,
                BatteryVoltage = 12.6f,
            };

            var wear = default(Byte4);
            // Wear is read only for long packets on the 232 layout, from the four floats right
            // after the 311-byte dash block; otherwise it stays all zeros.
            if (data.Length >= Fm23DashPacketSize && offset == 232)
            {
                wear = new Byte4(
                    WearToPercent(ReadFiniteFloat(data, Fm7DashPacketSize)),
                    WearToPercent(ReadFiniteFloat(data, 315)),
                    WearToPercent(ReadFiniteFloat(data, 319)),
                    WearToPercent(ReadFiniteFloat(data, 323)));
            }

            snapshot.Tires = new Tires4Group
            {
                TireTempC = new Float4(
                    FahrenheitToCelsius(tireTempFl),
                    FahrenheitToCelsius(tireTempFr),
                    FahrenheitToCelsius(tireTempRl),
                    FahrenheitToCelsius(tireTempRr)),
                TirePressurePsi = default,
                BrakeTempC = default,
                TireWearPct = wear,
            };

            int bestMs = SecondsToMs(bestLapSec);
            int lastMs = SecondsToMs(lastLapSec);
            int currentMs = SecondsToMs(currentLapSec);
            snapshot.Race = new RaceLapGroup
            {
                Lap = isRaceOn ? (ushort)(raceLapIndex + 1) : raceLapIndex,
                TotalLaps = 0,
                Position = racePosition,
                TotalCars = 0,
                CurrentLapMs = currentMs,
                BestLapMs = bestMs,
                LastLapMs = lastMs,
                DeltaMs = bestMs > 0 && lastMs > 0 ? lastMs - bestMs : 0,
                SplinePos = 0f,
            };

            return true;
        }

        /// <summary>
        /// NaN or infinite values become 0 so they never reach the snapshot.
        /// </summary>
        private static float ReadFiniteFloat(ReadOnlySpan<byte> data, int offset)
        {
            float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            return float.IsFinite(value) ? value : 0f;
        }

        private static float FahrenheitToCelsius(float f) => (f - 32f) * (5f / 9f);

        private static int SecondsToMs(float seconds)
        {
            // The negated comparison also rejects NaN, and zero or negative times give 0, meaning
            // no lap time; 1.2345 s rounds to 1235 ms.
            if (!(seconds > 0f) || !float.IsFinite(seconds)) return 0;
            return (int)MathF.Round(seconds * 1000f);
        }

        /// <summary>
        /// Example: 0.456 gives 46; values above 1 clamp to 100 and negatives to 0.
        /// </summary>
        private static byte WearToPercent(float wear01)
        {
            float pct = MathF.Round(wear01 * 100f);
            return (byte)Math.Clamp(pct, 0f, 100f);
        }

        /// <summary>
        /// Marks the adapter disposed under the lock, so later SetListeningEnabled calls return
        /// without rebinding.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                StopListeningInternal();
            }
        }
    }
}
