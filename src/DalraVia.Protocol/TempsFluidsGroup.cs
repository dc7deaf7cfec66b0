/*
 * Holds fuel, temperature, pressure and battery readings as floats, each field name giving its
 * unit.
 */
namespace DalraVia.Protocol;

public record struct TempsFluidsGroup
{
    public float FuelLiters;
    public float FuelCapacity;
    public float FuelRangeKm;
    public float WaterTempC;
    public float OilTempC;
    public float OilPressureBar;
    public float AirPressurePsi;
    public float BatteryVoltage;
}
