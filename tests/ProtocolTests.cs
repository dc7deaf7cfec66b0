/*
 * Checks the wire protocol without sockets: a telemetry frame round-trips through
 * BinaryFrameCodec, StreamFrameReader recovers from junk and corrupt frames in a byte stream, and
 * ControlMessageSerializer picks the message class from the JSON type field.
 */
using DalraVia.Protocol;

namespace DalraVia.Tests;

public class ProtocolTests
{
    [Fact]
    public void TelemetryFrameWithEveryGroupRoundTrips()
    {
        var snapshot = new TelemetrySnapshot
        {
            Core = new CoreDrivetrainGroup { SpeedKmh = 88.5f, Rpm = 1450f, Gear = -1, GearCount = 12, Steer = -200, Flags = VehicleFlags.EngineRunning | VehicleFlags.OverheatWarn },
            Temps = new TempsFluidsGroup { FuelLiters = 410f, BatteryVoltage = 24.1f },
            Tires = new Tires4Group { TireTempC = new Float4(80, 81, 82, 83), TireWearPct = new Byte4(1, 2, 3, 4) },
            Race = new RaceLapGroup { Lap = 3, Position = 2, DeltaMs = -1250, SplinePos = 0.5f },
            Truck = new TruckNavGroup { WorldX = -12.5f, NavDistMeters = 120_000, SpeedLimitKmh = 90 },
        };
        var buffer = new byte[ProtocolConstants.MaxTelemetryFrameSize];

        // With every group set, the frame is 208 bytes; dropping the last byte must make reading
        // fail, so the reader checks the length the group mask calls for.
        int length = BinaryFrameCodec.WriteTelemetryFrame(buffer, 7, 1234, TelemetryGroupMask.All, snapshot);

        Assert.Equal(208, length);
        Assert.True(BinaryFrameCodec.TryReadTelemetryFrame(buffer.AsSpan(0, length), out var header, out var read));
        Assert.Equal((7u, 1234u, TelemetryGroupMask.All), (header.Sequence, header.TimestampMs, header.GroupMask));
        snapshot.ActiveGroups = TelemetryGroupMask.All;
        Assert.Equal(snapshot.Core, read.Core);
        Assert.Equal(snapshot.Temps, read.Temps);
        Assert.Equal(snapshot.Tires, read.Tires);
        Assert.Equal(snapshot.Race, read.Race);
        Assert.Equal(snapshot.Truck, read.Truck);
        Assert.False(BinaryFrameCodec.TryReadTelemetryFrame(buffer.AsSpan(0, length - 1), out _, out _));
    }

    [Fact]
    public void StreamReaderSkipsJunkAndBadCrcThenReturnsNextGoodFrame()
    {
        // One header-sized control frame is framed twice, with sequence 1 and then 2; flipping the
        // last byte of the first framed copy makes it a frame the reader must reject.
        var raw = new byte[ProtocolConstants.HeaderSize];
        BinaryFrameCodec.WriteControlFrame(raw, MsgType.Ping, 1, 10);
        var corrupt = StreamFramer.FrameToNewArray(raw);
        corrupt[^1] ^= 0xFF;
        BinaryFrameCodec.WriteControlFrame(raw, MsgType.Ping, 2, 20);
        var good = StreamFramer.FrameToNewArray(raw);

        var reader = new StreamFrameReader();
        reader.Append([0x00, 0x44, 0x13, 0x37]);
        reader.Append(corrupt);
        // Only the first five bytes of the good frame have arrived, so no frame can be returned
        // yet; the rest completes it and leaves nothing buffered.
        reader.Append(good.AsSpan(0, 5));
        Assert.False(reader.TryReadNextFrame(out _));
        reader.Append(good.AsSpan(5));

        Assert.True(reader.TryReadNextFrame(out var frame));
        Assert.True(BinaryFrameCodec.TryReadHeader(frame.Span, out var header));
        Assert.Equal((MsgType.Ping, 2u), (header.MsgType, header.Sequence));
        Assert.False(reader.TryReadNextFrame(out _));
        Assert.Equal(0, reader.BufferedBytes);
    }

    [Fact]
    public void ControlJsonDispatchesOnTypeAndUnknownTypeIsNull()
    {
        var json = ControlMessageSerializer.Serialize(new ButtonCommandMessage { Seq = 5, ActionId = "horn", State = "down" });

        var cmd = Assert.IsType<ButtonCommandMessage>(ControlMessageSerializer.Deserialize(json));
        // PulseMs was never set, so the 80 seen after the round trip is its default.
        Assert.Equal((5L, "horn", "down", 80), (cmd.Seq, cmd.ActionId, cmd.State, cmd.PulseMs));
        Assert.IsType<HelloMessage>(ControlMessageSerializer.Deserialize("{\"type\":\"hello\"}"));
        // An unknown type and a missing type key both give null rather than an exception.
        Assert.Null(ControlMessageSerializer.Deserialize("{\"type\":\"teleport\"}"));
        Assert.Null(ControlMessageSerializer.Deserialize("{\"kind\":\"hello\"}"));
    }
}
