/*
 * Wraps raw frames for byte streams as a little-endian u16 length, the frame bytes, then a
 * little-endian CRC-16 of those frame bytes, and reads such streams back. StreamFramer writes one
 * framed packet at a time. StreamFrameReader collects incoming chunks through Append and hands out
 * whole verified frames through TryReadNextFrame. The reader scans byte by byte for a plausible
 * header, so junk or corrupted data is skipped until a frame passes both its structure check and
 * its CRC.
 */
using System.Buffers.Binary;

namespace DalraVia.Protocol;

/// <summary>
/// TCP / Bluetooth RFCOMM length-prefixed framing. Payload begins immediately after the u16 length prefix.
/// </summary>
public static class StreamFramer
{
    public static int ComputeFramedSize(int rawFrameLength)
    {
        // Accepts 16 to 65535 bytes, since shorter input cannot hold a header and longer input
        // cannot fit the u16 prefix. A 16-byte ping frame becomes 20 bytes.
        if (rawFrameLength < ProtocolConstants.HeaderSize || rawFrameLength > 0xFFFF)
        {
            throw new ArgumentOutOfRangeException(nameof(rawFrameLength));
        }

        return rawFrameLength + ProtocolConstants.StreamFramingOverhead;
    }

    public static int WriteFramed(ReadOnlySpan<byte> rawFrame, Span<byte> dest)
    {
        var total = ComputeFramedSize(rawFrame.Length);
        if (dest.Length < total)
        {
            throw new ArgumentException("Destination buffer too small for stream-framed packet.", nameof(dest));
        }

        BinaryPrimitives.WriteUInt16LittleEndian(dest[..2], checked((ushort)rawFrame.Length));
        rawFrame.CopyTo(dest.Slice(2, rawFrame.Length));
        // The CRC covers only the raw frame, not the length prefix.
        var crc = Crc16Ccitt.Compute(rawFrame);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(2 + rawFrame.Length, 2), crc);
        return total;
    }

    public static byte[] FrameToNewArray(ReadOnlySpan<byte> rawFrame)
    {
        var output = new byte[ComputeFramedSize(rawFrame.Length)];
        WriteFramed(rawFrame, output);
        return output;
    }
}

/// <summary>
/// Incremental stream reader that resynchronizes on Magic0/Magic1 headers and verifies trailing CRC.
/// </summary>
public sealed class StreamFrameReader
{
    private byte[] _buffer;
    private int _count;

    public StreamFrameReader(int initialCapacity = 4096)
    {
        // The buffer never starts smaller than 512 bytes.
        _buffer = new byte[Math.Max(512, initialCapacity)];
    }

    public int BufferedBytes => _count;

    public void Append(ReadOnlySpan<byte> chunk)
    {
        if (chunk.IsEmpty)
        {
            return;
        }

        if (_count + chunk.Length > _buffer.Length)
        {
            // Growth at least doubles the buffer, which keeps repeated small appends cheap. A
            // 512-byte buffer holding 500 bytes grows to 1024 when a 100-byte chunk arrives.
            var desired = Math.Max(_buffer.Length * 2, _count + chunk.Length);
            Array.Resize(ref _buffer, desired);
        }

        chunk.CopyTo(_buffer.AsSpan(_count));
        _count += chunk.Length;
    }

    public bool TryReadNextFrame(out ReadOnlyMemory<byte> rawFrame)
    {
        var consumed = 0;
        // Twenty bytes is the smallest framed packet, a header plus prefix and CRC. Fewer leftover
        // bytes stay buffered until the next Append.
        while (_count - consumed >= ProtocolConstants.HeaderSize + ProtocolConstants.StreamFramingOverhead)
        {
            var slice = _buffer.AsSpan(consumed, _count - consumed);
            var length = BinaryPrimitives.ReadUInt16LittleEndian(slice[..2]);

            // The type byte only has to fall numerically between Telemetry and Pong. The switch
            // below then rejects any value in that range it does not handle.
            var headerLooksValid =
                length >= ProtocolConstants.HeaderSize
                && slice[2] == ProtocolConstants.Magic0
                && slice[3] == ProtocolConstants.Magic1
                && slice[4] == ProtocolConstants.ProtocolVersion
                && slice[5] is >= (byte)MsgType.Telemetry and <= (byte)MsgType.Pong;

            if (headerLooksValid)
            {
                var msgType = (MsgType)slice[5];
                var structureOk = msgType switch
                {
                    MsgType.Telemetry =>
                        BinaryFrameCodec.TryReadHeader(slice.Slice(2, ProtocolConstants.HeaderSize), out var telemetryHeader)
                        && (telemetryHeader.GroupMask & ~TelemetryGroupMask.All) == TelemetryGroupMask.None
                        && length == BinaryFrameCodec.ComputeTelemetryFrameSize(telemetryHeader.GroupMask),
                    MsgType.Ping or MsgType.Pong => length == ProtocolConstants.HeaderSize,
                    MsgType.JsonControl => true,
                    _ => false
                };

                // A failed structure check advances by a single byte, so a frame starting at the
                // next offset is still found. For example, one junk byte before a ping frame costs
                // one extra pass.
                if (!structureOk)
                {
                    consumed += 1;
                    continue;
                }

                var framedSize = length + ProtocolConstants.StreamFramingOverhead;
                // The header checks passed, but the rest of the packet has not arrived. Bytes
                // skipped so far are still compacted below, and this candidate waits for more
                // data.
                if (slice.Length < framedSize)
                {
                    break;
                }

                var raw = slice.Slice(2, length);
                var trailingCrc = BinaryPrimitives.ReadUInt16LittleEndian(slice.Slice(2 + length, 2));
                if (Crc16Ccitt.Compute(raw) != trailingCrc)
                {
                    // A CRC mismatch is treated as a false header and also skips one byte.
                    consumed++;
                    continue;
                }

                // The copy is taken before Compact because compaction overwrites the buffer region
                // this slice points into. The caller owns the returned array.
                var copy = raw.ToArray();
                consumed += framedSize;
                Compact(consumed);
                rawFrame = copy;
                return true;
            }

            consumed++;
        }

        if (consumed > 0)
        {
            Compact(consumed);
        }

        rawFrame = ReadOnlyMemory<byte>.Empty;
        return false;
    }

    /// <summary>
    /// Shifts the unread bytes to the front of the buffer. The array itself is never shrunk.
    /// </summary>
    private void Compact(int consumed)
    {
        if (consumed <= 0)
        {
            return;
        }

        var remaining = _count - consumed;
        if (remaining > 0)
        {
            Buffer.BlockCopy(_buffer, consumed, _buffer, 0, remaining);
        }

        _count = remaining;
    }
}
