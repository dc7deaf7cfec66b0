/*
 * Computes a 16-bit CRC most-significant-bit first, using a 256-entry lookup table built once when
 * the type initializes; the stream framer and reader use it to seal and check frames.
 */
using System.Buffers.Binary;

namespace DalraVia.Protocol;

/// <summary>
/// CRC-16/CCITT-FALSE (poly 0x1021, init 0xFFFF, no reflection).
/// </summary>
public static class Crc16Ccitt
{
    private const ushort Polynomial = 0x1021;
    private const ushort InitialValue = 0xFFFF;

    private static readonly ushort[] Table = BuildTable();

    private static ushort[] BuildTable()
    {
        var table = new ushort[256];
        for (var i = 0; i < 256; i++)
        {
            // Each entry is the index moved into the high byte and run through eight shift-and-xor
            // steps. For i = 1 the bit reaches 0x8000 after seven shifts, and the eighth gives
            // 0x1021.
            var crc = (ushort)(i << 8);
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0
                    ? (ushort)((crc << 1) ^ Polynomial)
                    : (ushort)(crc << 1);
            }

            table[i] = crc;
        }

        return table;
    }

    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        // Empty input returns 0xFFFF unchanged.
        var crc = InitialValue;
        foreach (var b in data)
        {
            crc = (ushort)((crc << 8) ^ Table[((crc >> 8) ^ b) & 0xFF]);
        }

        return crc;
    }
}
