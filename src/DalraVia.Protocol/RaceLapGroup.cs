/*
 * Holds lap, position and lap-time values as integer milliseconds, plus a float SplinePos, for one
 * sample.
 */
namespace DalraVia.Protocol;

public record struct RaceLapGroup
{
    public ushort Lap;
    public ushort TotalLaps;
    public byte Position;
    public byte TotalCars;
    public ushort Reserved;
    public int CurrentLapMs;
    public int BestLapMs;
    public int LastLapMs;
    public int DeltaMs;
    public float SplinePos;
}
