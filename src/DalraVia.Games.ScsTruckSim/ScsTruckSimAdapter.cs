/*
 * Adapts the truck-sim shared-memory reader to the generic game adapter. IsAvailable probes the
 * reader at most once a second. TryPoll reads a snapshot, picks ATS or ETS2 identity from the game
 * id and fills the core drivetrain, temps/fluids and truck navigation groups of the caller's
 * snapshot. Session metadata is rebuilt only when a key built from vehicle, job and route fields
 * changes, and _currentMeta holds it until the next change. No track geometry is produced. Unit
 * conversions happen here, with clamps sized to the byte fields they fill.
 */
using System;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Games.ScsTruckSim;

public sealed class ScsTruckSimAdapter : IGameAdapter
{
    private readonly ScsSharedMemoryReader _reader = new();
    private bool _available;
    /// <summary>
    /// Starts far in the past so the first IsAvailable check probes immediately, since TickCount64
    /// is never negative.
    /// </summary>
    private long _lastProbeMs = -5000;
    /// <summary>
    /// Concatenation of the fields that define session metadata; a change in any of them produces a
    /// new SessionMetaMessage.
    /// </summary>
    private string _lastMetaKey = string.Empty;
    /// <summary>
    /// Defaults to false, so Id and DisplayName report ETS2 until a snapshot says otherwise.
    /// </summary>
    private bool _isAts;
    private SessionMetaMessage? _currentMeta;

    public string Id => _isAts ? "ats" : "ets2";
    public string DisplayName => _isAts ? "American Truck Simulator" : "Euro Truck Simulator 2";
    public TelemetryGroupMask SupportedGroups => TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.TruckNav;

    public SessionMetaMessage? CurrentSessionMeta => _currentMeta;
    public TrackGeometryMessage? CurrentTrackGeometry => null;

    public bool IsAvailable
    {
        get
        {
            long now = Environment.TickCount64;
            // Between probes the cached value is returned; TryPoll also updates it on every poll.
            if (now - _lastProbeMs >= 1000)
            {
                _lastProbeMs = now;
                // TryOpen returns true while a view is held even if the SDK flag inside is off;
                // only TryPoll reads that flag.
                _available = _reader.TryOpen();
            }
            return _available;
        }
    }

    public bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged)
    {
        sessionMetaChanged = false;
        trackGeometryChanged = false;

        // A failed read, including an inactive SDK flag, marks the adapter unavailable and leaves
        // the snapshot untouched.
        if (!_reader.TryReadSnapshot(out var data))
        {
            _available = false;
            return false;
        }
        _available = true;
        // Must be set before the vehicle name and meta key are built, since DisplayName and Id
        // both read it.
        _isAts = data.GameId == 2;

        string brand = data.TruckBrand;
        string name = data.TruckName;
        // An empty brand yields the name alone; if both are blank, the game's display name is
        // used.
        string vehicleName = string.IsNullOrWhiteSpace(brand) ? name : $"{brand} {name}".Trim();
        if (string.IsNullOrWhiteSpace(vehicleName)) vehicleName = DisplayName;

        // OnJob and JobIncome are part of the key, so starting or ending a job republishes
        // metadata even when the truck is unchanged.
        string metaKey = $"{Id}|{vehicleName}|{data.OnJob}|{data.Cargo}|{data.CitySrc}|{data.CityDst}|{data.JobIncome}";
        if (!string.Equals(metaKey, _lastMetaKey, StringComparison.Ordinal))
        {
            _lastMetaKey = metaKey;
            
            // A max RPM of 100 or less is treated as unknown and replaced by 2500, which gives a
            // ShiftRpm of 2000.
            int maxRpm = data.EngineRpmMax > 100f ? (int)MathF.Round(data.EngineRpmMax) : 2500;
            // The difference is cast to int and then multiplied by 60. For example, 1500 and 1200
            // give 300 × 60 = 18000, and a deadline at or before the current time gives 0.
            int deliveryRemainingSec = data.DeliveryTimeAbs > data.TimeAbs ? (int)(data.DeliveryTimeAbs - data.TimeAbs) * 60 : 0;

            _currentMeta = new SessionMetaMessage
            {
                Sim = Id,
                VehicleName = vehicleName,
                TrackName = _isAts ? "North America Highway Network" : "Europe Freight Network",
                MaxRpm = maxRpm,
                ShiftRpm = (int)(maxRpm * 0.8f),
                GearCount = (int)Math.Clamp(data.GearsForward, 1, 18),
                FuelCapacityL = data.FuelCapacity,
                Job = data.OnJob ? new TruckJobInfo
                {
                    Active = true,
                    Cargo = data.Cargo,
                    CargoMassKg = (int)MathF.Round(data.CargoMassKg),
                    SourceCity = data.CitySrc,
                    DestinationCity = data.CityDst,
                    Income = (long)data.JobIncome,
                    DeadlineSec = deliveryRemainingSec
                } : null
            };
            sessionMetaChanged = true;
        }

        // Abs makes reversing report a positive speed; 25 m/s becomes 90 km/h.
        float speedKmh = MathF.Abs(data.SpeedMs) * 3.6f;
        float maxRpmActive = data.EngineRpmMax > 100f ? data.EngineRpmMax : 2500f;
        // The gear is clamped to -1..18 so it fits the sbyte and stays within the gear count
        // range.
        sbyte gear = (sbyte)Math.Clamp(data.GearDashboard, -1, 18);
        byte gearCount = (byte)Math.Clamp(data.GearsForward, 1, 18);

        VehicleFlags flags = 0;
        // An RPM above 100 counts as running even when the engine flag is clear.
        if (data.EngineEnabled || data.EngineRpm > 100f) flags |= VehicleFlags.EngineRunning;
        if (data.LightsBeamLow) flags |= VehicleFlags.HeadlightsLow;
        if (data.LightsBeamHigh) flags |= VehicleFlags.HeadlightsHigh;
        if (data.BlinkerLeftOn) flags |= VehicleFlags.LeftBlinker;
        if (data.BlinkerRightOn) flags |= VehicleFlags.RightBlinker;
        if (data.LightsHazard) flags |= VehicleFlags.Hazards;
        if (data.ParkBrake) flags |= VehicleFlags.ParkingBrake;
        // A cruise speed above 0.5 m/s sets cruise active even without the cruise flag.
        if (data.CruiseControl || data.CruiseControlSpeedMs > 0.5f) flags |= VehicleFlags.CruiseActive;
        // Any nonzero retarder value or the motor brake sets RetarderActive.
        if (data.RetarderBrake > 0 || data.MotorBrake) flags |= VehicleFlags.RetarderActive;
        if (data.FuelWarning) flags |= VehicleFlags.LowFuelWarn;
        if (data.AirPressureWarning || data.AirPressureEmergency) flags |= VehicleFlags.LowAirWarn;
        if (data.WaterTemperatureWarning) flags |= VehicleFlags.OverheatWarn;

        // Steer is negated, which flips the raw axis sign, and clamped to -1..1 before
        // normalizing. Longitudinal g likewise uses the negated Z acceleration divided by standard
        // gravity.
        snapshot.Core = new CoreDrivetrainGroup
        {
            SpeedKmh = speedKmh,
            Rpm = MathF.Max(0f, data.EngineRpm),
            MaxRpm = maxRpmActive,
            Gear = gear,
            GearCount = gearCount,
            Throttle = CoreDrivetrainGroup.NormalizePedal(data.GameThrottle),
            Brake = CoreDrivetrainGroup.NormalizePedal(data.GameBrake),
            Clutch = CoreDrivetrainGroup.NormalizePedal(data.GameClutch),
            Steer = CoreDrivetrainGroup.NormalizeSteer(Math.Clamp(-data.GameSteer, -1f, 1f)),
            TurboBar = 0f,
            GLat = data.AccelX / 9.80665f, // Convert m/s^2 to Gs
            GLong = -data.AccelZ / 9.80665f,
            Flags = flags
        };

        // Oil pressure is converted from psi to bar, so 29 psi gives about 2.0 bar, while air
        // pressure stays in psi.
        snapshot.Temps = new TempsFluidsGroup
        {
            FuelLiters = data.FuelLiters,
            FuelCapacity = data.FuelCapacity,
            FuelRangeKm = data.FuelRangeKm,
            WaterTempC = data.WaterTempC,
            OilTempC = data.OilTempC,
            OilPressureBar = data.OilPressurePsi / 14.5038f,
            AirPressurePsi = data.AirPressurePsi,
            BatteryVoltage = data.BatteryVoltage
        };

        // The five wear values are averaged and shown as a percentage: 0.1, 0.2, 0, 0 and 0
        // average 0.06, which gives 6.
        float wearAvg = (data.WearEngine + data.WearTransmission + data.WearCabin + data.WearChassis + data.WearWheels) / 5.0f;
        byte avgWearPct = (byte)Math.Clamp(MathF.Round(wearAvg * 100f), 0f, 100f);

        // Heading in turns becomes radians, so 0.25 gives about 1.571. Negative route distance or
        // time is floored at 0. The speed limit and cruise target become rounded km/h clamped to
        // 0..255, so 22.22 m/s gives 80.
        snapshot.Truck = new TruckNavGroup
        {
            WorldX = data.WorldX,
            WorldY = data.WorldY,
            WorldZ = data.WorldZ,
            HeadingRad = data.HeadingTurns * MathF.PI * 2f,
            NavDistMeters = (uint)Math.Max(0f, data.RouteDistanceMeters),
            NavTimeSec = (uint)Math.Max(0f, data.RouteTimeSeconds),
            SpeedLimitKmh = (byte)Math.Clamp(MathF.Round(MathF.Max(0f, data.SpeedLimitMs) * 3.6f), 0f, 255f),
            CruiseTargetKmh = (byte)Math.Clamp(MathF.Round(MathF.Max(0f, data.CruiseControlSpeedMs) * 3.6f), 0f, 255f),
            RetarderLevel = (byte)Math.Clamp(data.RetarderBrake, 0, 255),
            AvgWearPct = avgWearPct
        };

        // All three supported groups are flagged, since each one is filled on every successful
        // poll.
        snapshot.ActiveGroups = SupportedGroups;
        return true;
    }

    /// <summary>
    /// Closes the shared mapping held by the reader.
    /// </summary>
    public void Dispose() => _reader.Dispose();
}
