/*
 * Holds four float values named Fl, Fr, Rl and Rr, and lets callers loop over them by index 0 to 3
 * in that order.
 */
namespace DalraVia.Protocol;

public record struct Float4(
    float Fl,
    float Fr,
    float Rl,
    float Rr)
{
    public float this[int index]
    {
        // Any index outside 0 to 3 throws ArgumentOutOfRangeException, in both the getter and the
        // setter.
        readonly get => index switch
        {
            0 => Fl,
            1 => Fr,
            2 => Rl,
            3 => Rr,
            _ => throw new ArgumentOutOfRangeException(nameof(index))
        };
        // The setter changes this struct value in place, so writing through a copy leaves the
        // original untouched.
        set
        {
            switch (index)
            {
                case 0:
                    Fl = value;
                    return;
                case 1:
                    Fr = value;
                    return;
                case 2:
                    Rl = value;
                    return;
                case 3:
                    Rr = value;
                    return;
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
