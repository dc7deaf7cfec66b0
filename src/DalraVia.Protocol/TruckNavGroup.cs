/*
 * Holds world position, heading in radians, navigation distance and time as unsigned integers, and
 * four byte-sized speed and wear values.
 */
namespace DalraVia.Protocol;

public record struct TruckNavGroup
{
    public float WorldX;
    public float WorldY;
    public float WorldZ;
    public float HeadingRad;
    public uint NavDistMeters;
    public uint NavTimeSec;
    public byte SpeedLimitKmh;
    public byte CruiseTargetKmh;
    public byte RetarderLevel;
    public byte AvgWearPct;
    public uint Reserved;
}
