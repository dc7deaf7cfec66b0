/*
 * Holds four-value tire and brake readings: three Float4 sets and one Byte4 for wear.
 */
namespace DalraVia.Protocol;

public record struct Tires4Group
{
    public Float4 TireTempC;
    public Float4 TirePressurePsi;
    public Float4 BrakeTempC;
    public Byte4 TireWearPct;
}
