/*
 * Encodes and decodes the protocol's binary frames: a fixed little-endian header, followed in
 * telemetry frames by a payload of optional fixed-size groups. The header's group mask selects
 * which groups are present. Writer and reader walk the groups in the same fixed order (core
 * drivetrain, temps and fluids, tires, race lap, truck nav), moving an offset forward by each
 * group's size constant, so the mask alone fixes the layout. ComputePayloadSize sums those same
 * constants, which lets callers size buffers and lets the reader reject short input before
 * slicing. Control frames reuse the header and carry a payload that is copied as given.
 */
using System.Buffers.Binary;

namespace DalraVia.Protocol;

public static class BinaryFrameCodec
{
    /// <summary>
    /// Adds the size constant of each selected group, and bits outside the five named groups add
    /// nothing. For example, a mask with only CoreDrivetrain and RaceLap gives CoreDrivetrainSize +
    /// RaceLapSize, and an empty mask gives 0.
    /// </summary>
    public static int ComputePayloadSize(TelemetryGroupMask groupMask)
    {
        var size = 0;
        if ((groupMask & TelemetryGroupMask.CoreDrivetrain) != 0) size += ProtocolConstants.CoreDrivetrainSize;
        if ((groupMask & TelemetryGroupMask.TempsFluids) != 0) size += ProtocolConstants.TempsFluidsSize;
        if ((groupMask & TelemetryGroupMask.Tires4) != 0) size += ProtocolConstants.Tires4Size;
        if ((groupMask & TelemetryGroupMask.RaceLap) != 0) size += ProtocolConstants.RaceLapSize;
        if ((groupMask & TelemetryGroupMask.TruckNav) != 0) size += ProtocolConstants.TruckNavSize;
        return size;
    }

    /// <summary>
    /// The full telemetry frame length is the header plus the payload for this mask, which equals
    /// the offset WriteTelemetryFrame returns for the same mask.
    /// </summary>
    public static int ComputeTelemetryFrameSize(TelemetryGroupMask groupMask) => ProtocolConstants.HeaderSize + ComputePayloadSize(groupMask);

    public static void WriteHeader(Span<byte> dest, in FrameHeader header)
    {
        // Throws instead of writing a partial header. Only the first 16 bytes of dest are touched,
        // and everything after them is left for the payload.
        if (dest.Length < ProtocolConstants.HeaderSize) throw new ArgumentException("Destination buffer is too small for 16-byte header.", nameof(dest));

        dest[0] = header.Magic0;
        dest[1] = header.Magic1;
        dest[2] = header.Version;
        dest[3] = (byte)header.MsgType;
        
        // Bytes 0 to 3 are single bytes. The three 32-bit fields sit at offsets 4, 8 and 12 in
        // little-endian order, whatever the host byte order.
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(4, 4), header.Sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(8, 4), header.TimestampMs);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(12, 4), (uint)header.GroupMask);
    }

    public static bool TryReadHeader(ReadOnlySpan<byte> src, out FrameHeader header)
    {
        if (src.Length < ProtocolConstants.HeaderSize)
        {
            // Input too short to hold a header gives a default header and a false result.
            header = default;
            return false;
        }

        var magic0 = src[0];
        var magic1 = src[1];
        var version = src[2];
        // Any byte is accepted as a MsgType here, and callers compare it against specific values
        // such as Telemetry.
        var msgType = (MsgType)src[3];
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(4, 4));
        var timestampMs = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(8, 4));
        // Undefined bits stay in the mask so that TryReadTelemetryFrame can see them and reject
        // the frame.
        var groupMask = (TelemetryGroupMask)BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(12, 4));

        header = new FrameHeader(magic0, magic1, version, msgType, sequence, timestampMs, groupMask);
        // The header is fully filled in even when this returns false, so a caller can inspect the
        // magic or version that failed the check.
        return header.IsValidMagicAndVersion;
    }

    public static int WriteControlFrame(Span<byte> dest, MsgType msgType, uint sequence, uint timestampMs, ReadOnlySpan<byte> payload = default)
    {
        // Telemetry frames need a group mask and a structured payload, so they are refused here.
        if (msgType == MsgType.Telemetry) throw new ArgumentException("Use WriteTelemetryFrame for Telemetry frames.", nameof(msgType));
        // The payload may be empty (the default), which gives a header-only frame of HeaderSize
        // bytes.
        var totalSize = ProtocolConstants.HeaderSize + payload.Length;
        if (dest.Length < totalSize) throw new ArgumentException("Destination buffer too small for control frame.", nameof(dest));

        var header = FrameHeader.CreateControl(msgType, sequence, timestampMs);
        WriteHeader(dest, header);
        if (!payload.IsEmpty) payload.CopyTo(dest.Slice(ProtocolConstants.HeaderSize));
        // Returns the number of bytes used, so the caller sends only dest[..totalSize].
        return totalSize;
    }

    public static int WriteTelemetryFrame(Span<byte> dest, uint sequence, uint timestampMs, TelemetryGroupMask groupMask, in TelemetrySnapshot snapshot)
    {
        // Drops bits outside All so the mask written to the header describes exactly the groups
        // written below. The reader refuses frames whose mask has bits outside All.
        var actualMask = groupMask & TelemetryGroupMask.All;
        var totalRequired = ComputeTelemetryFrameSize(actualMask);
        // The size is checked once up front, so no group writer starts on a buffer too small for
        // the whole frame.
        if (dest.Length < totalRequired) throw new ArgumentException("Destination buffer is too small for telemetry frame.", nameof(dest));

        var header = FrameHeader.CreateTelemetry(sequence, timestampMs, actualMask);
        WriteHeader(dest, header);

        // Groups are packed back to back after the header with no gap between them, and this order
        // must match TryReadTelemetryFrame.
        var offset = ProtocolConstants.HeaderSize;

        if ((actualMask & TelemetryGroupMask.CoreDrivetrain) != 0)
        {
            WriteCoreDrivetrain(dest.Slice(offset, ProtocolConstants.CoreDrivetrainSize), snapshot.Core);
            offset += ProtocolConstants.CoreDrivetrainSize;
        }

        if ((actualMask & TelemetryGroupMask.TempsFluids) != 0)
        {
            WriteTempsFluids(dest.Slice(offset, ProtocolConstants.TempsFluidsSize), snapshot.Temps);
            offset += ProtocolConstants.TempsFluidsSize;
        }

        if ((actualMask & TelemetryGroupMask.Tires4) != 0)
        {
            WriteTires4(dest.Slice(offset, ProtocolConstants.Tires4Size), snapshot.Tires);
            offset += ProtocolConstants.Tires4Size;
        }

        if ((actualMask & TelemetryGroupMask.RaceLap) != 0)
        {
            WriteRaceLap(dest.Slice(offset, ProtocolConstants.RaceLapSize), snapshot.Race);
            offset += ProtocolConstants.RaceLapSize;
        }

        if ((actualMask & TelemetryGroupMask.TruckNav) != 0)
        {
            WriteTruckNav(dest.Slice(offset, ProtocolConstants.TruckNavSize), snapshot.Truck);
            offset += ProtocolConstants.TruckNavSize;
        }

        // offset now equals totalRequired. Snapshot groups that are not in the mask are never
        // read.
        return offset;
    }

    public static bool TryReadTelemetryFrame(ReadOnlySpan<byte> src, out FrameHeader header, out TelemetrySnapshot snapshot)
    {
        // Cleared first so that groups absent from the mask come back as default values on every
        // path, including the false ones.
        snapshot = default;
        // Fails on a short buffer, a bad magic or version, or any message type other than
        // Telemetry.
        if (!TryReadHeader(src, out header) || header.MsgType != MsgType.Telemetry) return false;

        // With unknown group bits the payload layout can't be computed, so the frame is refused
        // rather than read with every later group misaligned.
        if ((header.GroupMask & ~TelemetryGroupMask.All) != 0) return false;

        var totalRequired = ComputeTelemetryFrameSize(header.GroupMask);
        // Bytes beyond totalRequired are allowed and ignored.
        if (src.Length < totalRequired) return false;

        // Records which groups were present, so consumers can tell real values from the defaults
        // set above.
        snapshot.ActiveGroups = header.GroupMask;
        var offset = ProtocolConstants.HeaderSize;

        if ((header.GroupMask & TelemetryGroupMask.CoreDrivetrain) != 0)
        {
            snapshot.Core = ReadCoreDrivetrain(src.Slice(offset, ProtocolConstants.CoreDrivetrainSize));
            offset += ProtocolConstants.CoreDrivetrainSize;
        }

        if ((header.GroupMask & TelemetryGroupMask.TempsFluids) != 0)
        {
            snapshot.Temps = ReadTempsFluids(src.Slice(offset, ProtocolConstants.TempsFluidsSize));
            offset += ProtocolConstants.TempsFluidsSize;
        }

        if ((header.GroupMask & TelemetryGroupMask.Tires4) != 0)
        {
            snapshot.Tires = ReadTires4(src.Slice(offset, ProtocolConstants.Tires4Size));
            offset += ProtocolConstants.Tires4Size;
        }

        if ((header.GroupMask & TelemetryGroupMask.RaceLap) != 0)
        {
            snapshot.Race = ReadRaceLap(src.Slice(offset, ProtocolConstants.RaceLapSize));
            offset += ProtocolConstants.RaceLapSize;
        }

        if ((header.GroupMask & TelemetryGroupMask.TruckNav) != 0)
        {
            // This is the last group, so the offset is not moved forward.
            snapshot.Truck = ReadTruckNav(src.Slice(offset, ProtocolConstants.TruckNavSize));
        }

        return true;
    }

    /// <summary>
    /// Writes bytes 0 to 47 of the group, so dest must already be sliced to at least that length,
    /// as WriteTelemetryFrame does.
    /// </summary>
    public static void WriteCoreDrivetrain(Span<byte> dest, in CoreDrivetrainGroup core)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(0, 4), core.SpeedKmh);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(4, 4), core.Rpm);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(8, 4), core.MaxRpm);
        // The signed gear is stored as its raw byte, so -1 becomes 0xFF, and the sbyte cast in
        // ReadCoreDrivetrain turns it back into -1.
        dest[12] = (byte)core.Gear;
        dest[13] = core.GearCount;
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(14, 2), core.Throttle);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(16, 2), core.Brake);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(18, 2), core.Clutch);
        BinaryPrimitives.WriteInt16LittleEndian(dest.Slice(20, 2), core.Steer);
        // Bytes 22 and 23 are written as zero, and the reader exposes them as Reserved0.
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(22, 2), 0);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(24, 4), core.TurboBar);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(28, 4), core.GLat);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(32, 4), core.GLong);
        // Only flag bits 0 to 16 are written and higher bits are cleared. For example, flags
        // 0x00030001 go on the wire as 0x00010001.
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(36, 4), (uint)core.Flags & 0x0001FFFF);
        // Zeroing these bytes keeps a reused buffer from carrying old bytes into them, and
        // ReadCoreDrivetrain does not read them.
        dest.Slice(40, 8).Clear(); // Reserved
    }

    /// <summary>
    /// Uses the same offsets as WriteCoreDrivetrain. Bytes 40 to 47 are skipped, and Flags is taken
    /// as written, with no mask applied.
    /// </summary>
    public static CoreDrivetrainGroup ReadCoreDrivetrain(ReadOnlySpan<byte> src) => new()
    {
        SpeedKmh = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(0, 4)),
        Rpm = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(4, 4)),
        MaxRpm = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(8, 4)),
        Gear = (sbyte)src[12],
        GearCount = src[13],
        Throttle = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(14, 2)),
        Brake = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(16, 2)),
        Clutch = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(18, 2)),
        Steer = BinaryPrimitives.ReadInt16LittleEndian(src.Slice(20, 2)),
        Reserved0 = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(22, 2)),
        TurboBar = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(24, 4)),
        GLat = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(28, 4)),
        GLong = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(32, 4)),
        Flags = (VehicleFlags)BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(36, 4))
    };

    /// <summary>
    /// Eight consecutive little-endian floats fill bytes 0 to 31.
    /// </summary>
    public static void WriteTempsFluids(Span<byte> dest, in TempsFluidsGroup temps)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(0, 4), temps.FuelLiters);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(4, 4), temps.FuelCapacity);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(8, 4), temps.FuelRangeKm);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(12, 4), temps.WaterTempC);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(16, 4), temps.OilTempC);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(20, 4), temps.OilPressureBar);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(24, 4), temps.AirPressurePsi);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(28, 4), temps.BatteryVoltage);
    }

    /// <summary>
    /// Reads the same eight offsets as WriteTempsFluids, in the same order.
    /// </summary>
    public static TempsFluidsGroup ReadTempsFluids(ReadOnlySpan<byte> src) => new()
    {
        FuelLiters = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(0, 4)),
        FuelCapacity = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(4, 4)),
        FuelRangeKm = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(8, 4)),
        WaterTempC = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(12, 4)),
        OilTempC = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(16, 4)),
        OilPressureBar = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(20, 4)),
        AirPressurePsi = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(24, 4)),
        BatteryVoltage = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(28, 4))
    };

    /// <summary>
    /// Three blocks of four floats, each block in Fl, Fr, Rl, Rr order, are followed by one wear
    /// byte per tire at bytes 48 to 51.
    /// </summary>
    public static void WriteTires4(Span<byte> dest, in Tires4Group tires)
    {
        WriteFloat4(dest.Slice(0, 16), tires.TireTempC);
        WriteFloat4(dest.Slice(16, 16), tires.TirePressurePsi);
        WriteFloat4(dest.Slice(32, 16), tires.BrakeTempC);
        dest[48] = tires.TireWearPct.Fl;
        dest[49] = tires.TireWearPct.Fr;
        dest[50] = tires.TireWearPct.Rl;
        dest[51] = tires.TireWearPct.Rr;
    }

    /// <summary>
    /// Reads back the layout written by WriteTires4, which covers bytes 0 to 51.
    /// </summary>
    public static Tires4Group ReadTires4(ReadOnlySpan<byte> src) => new()
    {
        TireTempC = ReadFloat4(src.Slice(0, 16)),
        TirePressurePsi = ReadFloat4(src.Slice(16, 16)),
        BrakeTempC = ReadFloat4(src.Slice(32, 16)),
        TireWearPct = new Byte4(src[48], src[49], src[50], src[51])
    };

    /// <summary>
    /// Bytes 6 and 7 are written as zero. The four signed 32-bit fields follow at 8, 12, 16 and 20,
    /// and the float at 24.
    /// </summary>
    public static void WriteRaceLap(Span<byte> dest, in RaceLapGroup race)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(0, 2), race.Lap);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(2, 2), race.TotalLaps);
        dest[4] = race.Position;
        dest[5] = race.TotalCars;
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(6, 2), 0);
        // These fields are signed 32-bit values, so negative values come through the round trip
        // unchanged.
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(8, 4), race.CurrentLapMs);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(12, 4), race.BestLapMs);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(16, 4), race.LastLapMs);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(20, 4), race.DeltaMs);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(24, 4), race.SplinePos);
    }

    /// <summary>
    /// Uses the same layout as WriteRaceLap, and the zeroed bytes 6 and 7 are read into Reserved.
    /// </summary>
    public static RaceLapGroup ReadRaceLap(ReadOnlySpan<byte> src) => new()
    {
        Lap = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(0, 2)),
        TotalLaps = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(2, 2)),
        Position = src[4],
        TotalCars = src[5],
        Reserved = BinaryPrimitives.ReadUInt16LittleEndian(src.Slice(6, 2)),
        CurrentLapMs = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(8, 4)),
        BestLapMs = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(12, 4)),
        LastLapMs = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(16, 4)),
        DeltaMs = BinaryPrimitives.ReadInt32LittleEndian(src.Slice(20, 4)),
        SplinePos = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(24, 4))
    };

    /// <summary>
    /// Writes four floats, two unsigned 32-bit values, four single bytes and then four zero bytes,
    /// 32 bytes in all.
    /// </summary>
    public static void WriteTruckNav(Span<byte> dest, in TruckNavGroup truck)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(0, 4), truck.WorldX);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(4, 4), truck.WorldY);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(8, 4), truck.WorldZ);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(12, 4), truck.HeadingRad);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(16, 4), truck.NavDistMeters);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(20, 4), truck.NavTimeSec);
        dest[24] = truck.SpeedLimitKmh;
        dest[25] = truck.CruiseTargetKmh;
        dest[26] = truck.RetarderLevel;
        dest[27] = truck.AvgWearPct;
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(28, 4), 0); // Reserved
    }

    /// <summary>
    /// Uses the same layout as WriteTruckNav, and the last four bytes are read into Reserved.
    /// </summary>
    public static TruckNavGroup ReadTruckNav(ReadOnlySpan<byte> src) => new()
    {
        WorldX = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(0, 4)),
        WorldY = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(4, 4)),
        WorldZ = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(8, 4)),
        HeadingRad = BinaryPrimitives.ReadSingleLittleEndian(src.Slice(12, 4)),
        NavDistMeters = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(16, 4)),
        NavTimeSec = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(20, 4)),
        SpeedLimitKmh = src[24],
        CruiseTargetKmh = src[25],
        RetarderLevel = src[26],
        AvgWearPct = src[27],
        Reserved = BinaryPrimitives.ReadUInt32LittleEndian(src.Slice(28, 4))
    };

    /// <summary>
    /// Writes 16 bytes for one of the three per-tire float blocks in WriteTires4.
    /// </summary>
    private static void WriteFloat4(Span<byte> dest, Float4 values)
    {
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(0, 4), values.Fl);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(4, 4), values.Fr);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(8, 4), values.Rl);
        BinaryPrimitives.WriteSingleLittleEndian(dest.Slice(12, 4), values.Rr);
    }

    /// <summary>
    /// Does the reverse of WriteFloat4, reading the four components in the same order.
    /// </summary>
    private static Float4 ReadFloat4(ReadOnlySpan<byte> src) => new(
        BinaryPrimitives.ReadSingleLittleEndian(src.Slice(0, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(src.Slice(4, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(src.Slice(8, 4)),
        BinaryPrimitives.ReadSingleLittleEndian(src.Slice(12, 4))
    );
}
