/*
 * Opens a named memory-mapped telemetry block read-only and decodes its fixed little-endian byte
 * layout into an ScsRawData value. TryReadSnapshot calls TryOpen itself, so callers can poll
 * without opening first. Any exception in either method goes through Close, which drops both
 * handles so the next call maps the block again. Each snapshot copies the mapped bytes into one
 * reusable buffer before decoding, so every field comes from the same copy, and each numeric field
 * is read at a fixed byte offset through the small BinaryPrimitives helpers.
 */
using System;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;

namespace DalraVia.Games.ScsTruckSim;

internal sealed class ScsSharedMemoryReader : IDisposable
{
    public const string MmfName = "Local\\SCSTelemetry";
    /// <summary>
    /// Size of the reusable copy buffer; a larger mapping is read only up to this many bytes.
    /// </summary>
    public const int ExpectedBufferSize = 32768;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _view;
    /// <summary>
    /// Reused across calls and overwritten by each snapshot; the decoded values and strings do not
    /// refer back to it.
    /// </summary>
    private readonly byte[] _buffer = new byte[ExpectedBufferSize];

    public bool TryOpen()
    {
        // An already held view returns at once, so frequent polling costs nothing once the block
        // is mapped.
        if (_view != null) return true;
        try
        {
            _mmf = MemoryMappedFile.OpenExisting(MmfName, MemoryMappedFileRights.Read);
            // Offset 0 with size 0 maps the whole block from its start.
            _view = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return true;
        }
        catch
        {
            // Releases a mapping that opened before the view failed, leaving both fields null for
            // the next attempt.
            Close();
            return false;
        }
    }

    public bool TryReadSnapshot(out ScsRawData data)
    {
        data = default;
        if (!TryOpen() || _view == null) return false;
        try
        {
            // Reads the smaller of the buffer and the mapping. The last field decoded sits at byte
            // 4300, so a mapping shorter than 4400 bytes is rejected rather than decoded past its
            // end.
            int toRead = (int)Math.Min(_buffer.Length, _view.Capacity);
            if (toRead < 4400) return false;

            _view.ReadArray(0, _buffer, 0, toRead);
            ReadOnlySpan<byte> s = _buffer.AsSpan(0, toRead);
            bool sdkActive = s[0] != 0;
            bool paused = s[4] != 0;
            // An inactive flag returns false with data left at default, but keeps the mapping
            // open, unlike the exception path below.
            if (!sdkActive) return false;

            data = new ScsRawData
            {
                SdkActive = sdkActive,
                Paused = paused,
                GameId = ReadUInt32(s, 52),
                GearsForward = ReadUInt32(s, 68),
                RetarderSteps = ReadUInt32(s, 76),
                DeliveryTimeAbs = ReadUInt32(s, 88),
                TimeAbs = ReadUInt32(s, 64),
                RetarderBrake = ReadUInt32(s, 108),
                GearDashboard = ReadInt32(s, 508),
                FuelCapacity = ReadSingle(s, 704),
                EngineRpmMax = ReadSingle(s, 740),
                CargoMassKg = ReadSingle(s, 748),
                SpeedMs = ReadSingle(s, 948),
                EngineRpm = ReadSingle(s, 952),
                GameSteer = ReadSingle(s, 972),
                GameThrottle = ReadSingle(s, 976),
                GameBrake = ReadSingle(s, 980),
                GameClutch = ReadSingle(s, 984),
                CruiseControlSpeedMs = ReadSingle(s, 988),
                AirPressurePsi = ReadSingle(s, 992),
                FuelLiters = ReadSingle(s, 1000),
                FuelRangeKm = ReadSingle(s, 1008),
                OilPressurePsi = ReadSingle(s, 1016),
                OilTempC = ReadSingle(s, 1020),
                WaterTempC = ReadSingle(s, 1024),
                BatteryVoltage = ReadSingle(s, 1028),
                WearEngine = ReadSingle(s, 1036),
                WearTransmission = ReadSingle(s, 1040),
                WearCabin = ReadSingle(s, 1044),
                WearChassis = ReadSingle(s, 1048),
                WearWheels = ReadSingle(s, 1052),
                RouteDistanceMeters = ReadSingle(s, 1060),
                RouteTimeSeconds = ReadSingle(s, 1064),
                SpeedLimitMs = ReadSingle(s, 1068),
                ParkBrake = s[1566] != 0,
                MotorBrake = s[1567] != 0,
                AirPressureWarning = s[1568] != 0,
                AirPressureEmergency = s[1569] != 0,
                FuelWarning = s[1570] != 0,
                OilPressureWarning = s[1572] != 0,
                WaterTemperatureWarning = s[1573] != 0,
                EngineEnabled = s[1576] != 0,
                BlinkerLeftOn = s[1580] != 0,
                BlinkerRightOn = s[1581] != 0,
                LightsBeamLow = s[1583] != 0,
                LightsBeamHigh = s[1584] != 0,
                LightsHazard = s[1588] != 0,
                CruiseControl = s[1589] != 0,
                AccelX = ReadSingle(s, 1892),
                AccelZ = ReadSingle(s, 1900),
                WorldX = (float)ReadDouble(s, 2200),
                WorldY = (float)ReadDouble(s, 2208),
                WorldZ = (float)ReadDouble(s, 2216),
                HeadingTurns = (float)ReadDouble(s, 2224),
                TruckBrand = ReadFixedString(s, 2364, 64),
                TruckName = ReadFixedString(s, 2492, 64),
                Cargo = ReadFixedString(s, 2620, 64),
                CityDst = ReadFixedString(s, 2748, 64),
                CitySrc = ReadFixedString(s, 3004, 64),
                JobIncome = ReadUInt64(s, 4000),
                OnJob = s[4300] != 0
            };

            return true;
        }
        catch
        {
            // Any read or decode exception closes the mapping so the next TryOpen maps it afresh.
            Close();
            return false;
        }
    }

    public void Close()
    {
        // Fields are nulled after disposal, so repeated Close or Dispose calls do nothing.
        _view?.Dispose();
        _view = null;
        _mmf?.Dispose();
        _mmf = null;
    }

    public void Dispose() => Close();

    /// <summary>
    /// All multi-byte fields are little-endian. Slice throws if an offset runs past the span, and
    /// the caller's catch turns that into a failed read.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(o, 4));
    private static int ReadInt32(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadInt32LittleEndian(s.Slice(o, 4));
    private static ulong ReadUInt64(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadUInt64LittleEndian(s.Slice(o, 8));
    private static float ReadSingle(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadSingleLittleEndian(s.Slice(o, 4));
    private static double ReadDouble(ReadOnlySpan<byte> s, int o) => BinaryPrimitives.ReadDoubleLittleEndian(s.Slice(o, 8));

    private static string ReadFixedString(ReadOnlySpan<byte> s, int o, int len)
    {
        // A field that does not fit in the span yields an empty string instead of throwing.
        if (o + len > s.Length) return string.Empty;
        var slice = s.Slice(o, len);
        // Text ends at the first zero byte. For example, 64 bytes holding "Volvo" followed by
        // zeros decode to "Volvo", while a field with no zero byte uses all 64 bytes before
        // trimming.
        int end = slice.IndexOf((byte)0);
        if (end >= 0) slice = slice.Slice(0, end);
        return System.Text.Encoding.UTF8.GetString(slice).Trim();
    }
}
