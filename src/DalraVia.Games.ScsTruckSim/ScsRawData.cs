/*
 * One snapshot of raw values held as plain public fields, grouped into flags, counters, floats,
 * strings and job data. It has no methods or logic of its own. Because it is a struct, each
 * assignment copies every field, so a copy kept by one reader does not change when another copy is
 * refilled.
 */
namespace DalraVia.Games.ScsTruckSim;

/// <summary>
/// Internal, so only code in this assembly can create or read it.
/// </summary>
internal struct ScsRawData
{
    public bool SdkActive;
    public bool Paused;

    public uint GameId;
    public uint GearsForward;
    public uint RetarderSteps;
    public uint DeliveryTimeAbs;
    public uint TimeAbs;
    public uint RetarderBrake;
    /// <summary>
    /// Signed, unlike the other counters, so it can hold negative values.
    /// </summary>
    public int GearDashboard;

    public float FuelCapacity;
    public float EngineRpmMax;
    public float CargoMassKg;
    public float SpeedMs;
    public float EngineRpm;
    public float GameSteer;
    public float GameThrottle;
    public float GameBrake;
    public float GameClutch;
    public float CruiseControlSpeedMs;
    public float AirPressurePsi;
    public float FuelLiters;
    public float FuelRangeKm;
    public float OilPressurePsi;
    public float OilTempC;
    public float WaterTempC;
    public float BatteryVoltage;

    public float WearEngine;
    public float WearTransmission;
    public float WearCabin;
    public float WearChassis;
    public float WearWheels;

    public float RouteDistanceMeters;
    public float RouteTimeSeconds;
    public float SpeedLimitMs;

    public bool ParkBrake;
    public bool MotorBrake;
    public bool AirPressureWarning;
    public bool AirPressureEmergency;
    public bool FuelWarning;
    public bool OilPressureWarning;
    public bool WaterTemperatureWarning;
    public bool EngineEnabled;

    public bool BlinkerLeftOn;
    public bool BlinkerRightOn;
    public bool LightsBeamLow;
    public bool LightsBeamHigh;
    public bool LightsHazard;
    public bool CruiseControl;

    public float AccelX;
    public float AccelZ;
    public float WorldX;
    public float WorldY;
    public float WorldZ;
    public float HeadingTurns;

    /// <summary>
    /// These strings default to null in a default instance, while the numeric and bool fields
    /// default to zero and false.
    /// </summary>
    public string? TruckBrand;
    public string? TruckName;
    public string? Cargo;
    public string? CityDst;
    public string? CitySrc;
    /// <summary>
    /// Unsigned, so it cannot hold a negative amount.
    /// </summary>
    public ulong JobIncome;
    public bool OnJob;
}
