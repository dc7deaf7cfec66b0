using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// The engine's mock truck mode: a loaded truck cruising a highway on a job, computed from the
/// poll's timestamp, so the values move like a drive.
/// </summary>
public sealed class MockHighwayTruckAdapter : IGameAdapter
{
    private const float CruiseKmh = 84f;
    private const float SpeedSwingKmh = 4f;
    private const float SwingPeriodSec = 45f;
    private const float FuelCapacityL = 800f;
    private const float StartFuelL = 620f;
    private const float FuelUseLPerKm = 0.32f;
    private const float RouteLengthM = 480_000f;
    private const float HeadingRad = 0.6f;

    private bool _metaReported;

    public string Id => "ets2";
    public string DisplayName => "Mock · Euro Truck Simulator 2";
    public bool IsAvailable => true;
    public TelemetryGroupMask SupportedGroups => TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.TruckNav;

    public SessionMetaMessage? CurrentSessionMeta { get; } = new()
    {
        Sim = "ets2",
        VehicleName = "Mock 6x4 Tractor",
        TrackName = "Europe Freight Network",
        MaxRpm = 2500,
        ShiftRpm = 2000,
        GearCount = 12,
        FuelCapacityL = FuelCapacityL,
        Job = new TruckJobInfo
        {
            Active = true,
            Cargo = "Machinery",
            CargoMassKg = 18_000,
            SourceCity = "Berlin",
            DestinationCity = "Prague",
            Income = 42_000,
            DeadlineSec = 4 * 3600
        }
    };

    public TrackGeometryMessage? CurrentTrackGeometry => null;

    public bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged)
    {
        sessionMetaChanged = !_metaReported;
        _metaReported = true;
        trackGeometryChanged = false;

        float t = timestampMs / 1000f;
        float phase = 2f * MathF.PI * t / SwingPeriodSec;
        float speedKmh = CruiseKmh + SpeedSwingKmh * MathF.Sin(phase);
        // Distance is the integral of the speed above, in metres.
        float distanceM = (CruiseKmh * t + SpeedSwingKmh * SwingPeriodSec / (2f * MathF.PI) * (1f - MathF.Cos(phase))) / 3.6f;
        float fuelL = MathF.Max(0f, StartFuelL - distanceM / 1000f * FuelUseLPerKm);
        float navDistM = MathF.Max(0f, RouteLengthM - distanceM);

        snapshot.ActiveGroups = SupportedGroups;
        snapshot.Core = new CoreDrivetrainGroup
        {
            SpeedKmh = speedKmh,
            Rpm = speedKmh * 14f,
            MaxRpm = 2500f,
            Gear = 12,
            GearCount = 12,
            Throttle = CoreDrivetrainGroup.NormalizePedal(0.35f + 0.1f * MathF.Cos(phase)),
            Steer = CoreDrivetrainGroup.NormalizeSteer(0.02f * MathF.Sin(phase * 3f)),
            GLong = 0.01f * MathF.Cos(phase),
            Flags = VehicleFlags.EngineRunning | VehicleFlags.HeadlightsLow | VehicleFlags.CruiseActive
        };
        snapshot.Temps = new TempsFluidsGroup
        {
            FuelLiters = fuelL,
            FuelCapacity = FuelCapacityL,
            FuelRangeKm = fuelL / FuelUseLPerKm,
            WaterTempC = 86f + MathF.Sin(phase),
            OilTempC = 94f + MathF.Sin(phase),
            OilPressureBar = 4.2f,
            AirPressurePsi = 124f,
            BatteryVoltage = 27.6f
        };
        snapshot.Truck = new TruckNavGroup
        {
            WorldX = -3000f + distanceM * MathF.Sin(HeadingRad),
            WorldY = 45f,
            WorldZ = 12_000f - distanceM * MathF.Cos(HeadingRad),
            HeadingRad = HeadingRad,
            NavDistMeters = (uint)navDistM,
            NavTimeSec = (uint)(navDistM / (CruiseKmh / 3.6f)),
            SpeedLimitKmh = 90,
            CruiseTargetKmh = (byte)CruiseKmh,
            AvgWearPct = 3
        };
        return true;
    }

    public void Dispose() { }
}
