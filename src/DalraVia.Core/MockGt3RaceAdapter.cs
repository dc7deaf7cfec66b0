using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// The engine's mock race mode: a GT3 car lapping a closed circuit with four corners, computed
/// from the poll's timestamp, with the circuit's geometry for the track map.
/// </summary>
public sealed class MockGt3RaceAdapter : IGameAdapter
{
    private const int LapMs = 96_000;
    private const int TotalLaps = 20;
    private const int TrackLengthM = 4200;
    private const int GeometryPoints = 64;
    private const float FuelCapacityL = 120f;
    private const float StartFuelL = 60f;
    private const float FuelPerLapL = 2.5f;

    private bool _metaReported;
    private bool _geometryReported;

    public string Id => "ac";
    public string DisplayName => "Mock · Assetto Corsa";
    public bool IsAvailable => true;
    public TelemetryGroupMask SupportedGroups =>
        TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.Tires4 | TelemetryGroupMask.RaceLap;

    public SessionMetaMessage? CurrentSessionMeta { get; } = new()
    {
        Sim = "ac",
        VehicleName = "Mock GT3",
        TrackName = "Mock Circuit",
        TrackLengthM = TrackLengthM,
        MaxRpm = 8500,
        ShiftRpm = 7800,
        GearCount = 6,
        FuelCapacityL = FuelCapacityL
    };

    public TrackGeometryMessage? CurrentTrackGeometry { get; } = BuildGeometry();

    /// <summary>
    /// The circuit is a closed curve; spline position s runs from 0 to 1 around it.
    /// </summary>
    private static (float X, float Z) TrackPoint(float s)
    {
        float a = 2f * MathF.PI * s;
        return (600f * MathF.Cos(a) + 150f * MathF.Cos(3f * a), 350f * MathF.Sin(a));
    }

    private static TrackGeometryMessage BuildGeometry()
    {
        var points = new List<float[]>(GeometryPoints);
        for (int i = 0; i < GeometryPoints; i++)
        {
            var (x, z) = TrackPoint(i / (float)GeometryPoints);
            points.Add([x, z]);
        }

        return new TrackGeometryMessage
        {
            TrackId = "mock_circuit",
            TrackName = "Mock Circuit",
            TrackLengthM = TrackLengthM,
            ClosedLoop = true,
            Sectors = [0f, 0.33f, 0.67f],
            Bounds = new TrackBounds
            {
                MinX = points.Min(p => p[0]),
                MaxX = points.Max(p => p[0]),
                MinZ = points.Min(p => p[1]),
                MaxZ = points.Max(p => p[1])
            },
            Points = points
        };
    }

    public bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged)
    {
        sessionMetaChanged = !_metaReported;
        trackGeometryChanged = !_geometryReported;
        _metaReported = _geometryReported = true;

        int lapsDone = (int)(timestampMs / LapMs);
        int currentLapMs = (int)(timestampMs % LapMs);
        float s = currentLapMs / (float)LapMs;
        // Four corners a lap: slowest at 90 km/h in each apex, 240 km/h at the end of each straight.
        float cornerPhase = 2f * MathF.PI * 4f * s;
        float speedKmh = 165f + 75f * MathF.Cos(cornerPhase);
        bool braking = MathF.Sin(cornerPhase) > 0f;
        float brake = braking ? 0.8f * MathF.Sin(cornerPhase) : 0f;
        int gear = Math.Clamp(1 + (int)(speedKmh / 45f), 1, 6);
        float rpm = 4500f + 3500f * (speedKmh - 45f * (gear - 1)) / 45f;
        float fuelL = MathF.Max(0f, StartFuelL - FuelPerLapL * timestampMs / LapMs);
        byte wearPct = (byte)Math.Min(100u, timestampMs / 60_000);

        snapshot.ActiveGroups = SupportedGroups;
        snapshot.Core = new CoreDrivetrainGroup
        {
            SpeedKmh = speedKmh,
            Rpm = MathF.Min(rpm, 8500f),
            MaxRpm = 8500f,
            Gear = (sbyte)gear,
            GearCount = 6,
            Throttle = CoreDrivetrainGroup.NormalizePedal(braking ? 0f : 1f),
            Brake = CoreDrivetrainGroup.NormalizePedal(brake),
            Steer = CoreDrivetrainGroup.NormalizeSteer(0.4f * (1f - (speedKmh - 90f) / 150f)),
            GLat = 2.2f * (1f - (speedKmh - 90f) / 150f),
            GLong = braking ? -1.5f * brake : 0.6f,
            Flags = VehicleFlags.EngineRunning
        };
        snapshot.Temps = new TempsFluidsGroup
        {
            FuelLiters = fuelL,
            FuelCapacity = FuelCapacityL,
            WaterTempC = 90f,
            OilTempC = 105f,
            OilPressureBar = 4.8f,
            BatteryVoltage = 13.8f
        };
        float tireTemp = 82f + 12f * brake;
        float brakeTemp = 320f + 380f * brake;
        snapshot.Tires = new Tires4Group
        {
            TireTempC = new Float4(tireTemp + 3f, tireTemp, tireTemp - 2f, tireTemp - 4f),
            TirePressurePsi = new Float4(27.5f, 27.5f, 27.1f, 27.1f),
            BrakeTempC = new Float4(brakeTemp, brakeTemp, brakeTemp * 0.8f, brakeTemp * 0.8f),
            TireWearPct = new Byte4(wearPct, wearPct, wearPct, wearPct)
        };
        snapshot.Race = new RaceLapGroup
        {
            Lap = (ushort)(lapsDone + 1),
            TotalLaps = TotalLaps,
            Position = (byte)Math.Max(1, 3 - lapsDone / 5),
            TotalCars = 16,
            CurrentLapMs = currentLapMs,
            LastLapMs = lapsDone > 0 ? LapMs : 0,
            BestLapMs = lapsDone > 0 ? LapMs : 0,
            SplinePos = s
        };
        return true;
    }

    public void Dispose() { }
}
