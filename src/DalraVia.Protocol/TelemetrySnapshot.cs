/*
 * Bundles one instance of each of the five telemetry groups with a TelemetryGroupMask field,
 * ActiveGroups.
 */
namespace DalraVia.Protocol;

public struct TelemetrySnapshot
{
    public TelemetryGroupMask ActiveGroups;
    public CoreDrivetrainGroup Core;
    public TempsFluidsGroup Temps;
    public Tires4Group Tires;
    public RaceLapGroup Race;
    public TruckNavGroup Truck;
}
