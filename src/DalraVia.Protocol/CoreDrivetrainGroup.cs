/*
 * Holds one sample of drivetrain and driver-input values; pedals are stored as 0 to 65535 and
 * steering as a signed 16-bit value, scaled by the two helpers.
 */
namespace DalraVia.Protocol;

public record struct CoreDrivetrainGroup
{
    public float SpeedKmh;
    public float Rpm;
    public float MaxRpm;
    public sbyte Gear;
    public byte GearCount;
    public ushort Throttle;
    public ushort Brake;
    public ushort Clutch;
    public short Steer;
    public ushort Reserved0;
    public float TurboBar;
    public float GLat;
    public float GLong;
    public VehicleFlags Flags;

    /// <summary>
    /// Scales 0..1 to 0..65535 and clamps anything outside; for example 0.5 gives 32767.5, which
    /// MathF.Round rounds to even, 32768.
    /// </summary>
    public static ushort NormalizePedal(float value01) =>
        (ushort)Math.Clamp(MathF.Round(value01 * 65535f), 0f, 65535f);

    /// <summary>
    /// Maps -1..1 to -32767..32767, so -32768 appears only when input below -1 is clamped.
    /// </summary>
    public static short NormalizeSteer(float valueNeg1To1) =>
        (short)Math.Clamp(MathF.Round(valueNeg1To1 * 32767f), short.MinValue, short.MaxValue);
}
