/*
 * Bit flags marking telemetry groups; All combines the five single-bit groups, bits 0 to 4.
 */
namespace DalraVia.Protocol;

[Flags]
public enum TelemetryGroupMask : uint
{
    None = 0,
    CoreDrivetrain = 1 << 0,
    TempsFluids = 1 << 1,
    Tires4 = 1 << 2,
    RaceLap = 1 << 3,
    TruckNav = 1 << 4,
    All = CoreDrivetrain | TempsFluids | Tires4 | RaceLap | TruckNav
}
