/*
 * Defines an unsigned 32-bit bitmask of vehicle states and warnings, one bit per value, so several
 * can be combined with | and tested with & or HasFlag.
 */
using System;

namespace DalraVia.Protocol;

[Flags]
public enum VehicleFlags : uint
{
    /// <summary>
    /// Zero means no bit is set, so HasFlag(None) is true for every value.
    /// </summary>
    None            = 0,
    EngineRunning   = 1 << 0,
    HeadlightsLow   = 1 << 1,
    HeadlightsHigh  = 1 << 2,
    LeftBlinker     = 1 << 3,
    RightBlinker    = 1 << 4,
    Hazards         = 1 << 5,
    ParkingBrake    = 1 << 6,
    CruiseActive    = 1 << 7,
    RetarderActive  = 1 << 8,
    AbsActive       = 1 << 9,
    TcActive        = 1 << 10,
    PitLimiter      = 1 << 11,
    DrsAvailable    = 1 << 12,
    DrsActive       = 1 << 13,
    LowFuelWarn     = 1 << 14,
    LowAirWarn      = 1 << 15,
    /// <summary>
    /// Bit 16 is the highest in use, which leaves bits 17 to 31 free for new flags.
    /// </summary>
    OverheatWarn    = 1 << 16,
}
