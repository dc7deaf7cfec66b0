/*
 * Holds four byte values named Fl, Fr, Rl and Rr and exposes them through an indexer in that
 * order, 0 to 3; any other index throws ArgumentOutOfRangeException.
 */
namespace DalraVia.Protocol;

public record struct Byte4(byte Fl, byte Fr, byte Rl, byte Rr)
{
    public byte this[int index]
    {
        // A readonly getter lets reads run on readonly instances without the compiler copying the
        // struct first.
        readonly get => index switch
        {
            0 => Fl,
            1 => Fr,
            2 => Rl,
            3 => Rr,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };
        set
        {
            switch (index)
            {
                case 0: Fl = value; break;
                case 1: Fr = value; break;
                case 2: Rl = value; break;
                case 3: Rr = value; break;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
