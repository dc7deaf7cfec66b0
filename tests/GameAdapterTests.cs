/*
 * Feeds handmade datagrams to the Forza, F1 and My Summer Car adapters, either over a free
 * loopback UDP port or straight into the static TryDecodePacket methods, and checks the snapshot
 * and session meta they yield. The packet builders write only the fields a test reads and leave
 * the rest zero. PollUntilLiveAsync retries TryPoll until it first succeeds, so each UDP test
 * waits for its own datagram to arrive.
 */
using System.Buffers.Binary;
using System.Text;
using DalraVia.Core;
using DalraVia.Games.F1Udp;
using DalraVia.Games.ForzaUdp;
using DalraVia.Games.MySummerCar;
using DalraVia.Protocol;

namespace DalraVia.Tests;

public class GameAdapterTests
{
    /// <summary>
    /// Lengths 323 and 324 put the dash block at 244 and every other length at 232, and the dash
    /// fields are written relative to it. The defaults give 30 m/s, read back as 108 km/h, and 212
    /// at dash + 24, read back as a 100 °C front-left tire temperature.
    /// </summary>
    internal static byte[] ForzaPacket(int length, float speedMps = 30f, int carOrdinal = 1234)
    {
        var p = new byte[length];
        int dash = length is 323 or 324 ? 244 : 232;
        BinaryPrimitives.WriteInt32LittleEndian(p, 1);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(8), 8000f);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(16), 5200f);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(212), carOrdinal);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(dash + 12), speedMps);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(dash + 24), 212f);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(dash + 44), 0.05f);
        p[dash + 74] = 255;
        p[dash + 75] = 3;
        return p;
    }

    private static async Task<(TelemetrySnapshot Snapshot, bool MetaChanged)> PollUntilLiveAsync(IGameAdapter adapter)
    {
        var snapshot = default(TelemetrySnapshot);
        bool metaChanged = false;
        // The snapshot is passed by ref, and metaChanged is kept from the poll that succeeded,
        // because WaitUntilAsync reruns the lambda until it returns true.
        Assert.True(await TestNet.WaitUntilAsync(() => adapter.TryPoll(0, ref snapshot, out metaChanged, out _)));
        return (snapshot, metaChanged);
    }

    [Fact]
    public async Task ForzaDatagramBecomesSnapshotAndMeta()
    {
        int port = TestNet.FreeUdpPort();
        using var adapter = new ForzaUdpAdapter(port);
        TestNet.SendUdp(port, ForzaPacket(ForzaUdpAdapter.Fh4DashPacketSize));

        var (snapshot, metaChanged) = await PollUntilLiveAsync(adapter);

        Assert.True(metaChanged);
        Assert.Equal("Forza Car #1234", adapter.CurrentSessionMeta!.VehicleName);
        Assert.Equal(108f, snapshot.Core.SpeedKmh, 3);
        Assert.Equal(3, snapshot.Core.Gear);
        Assert.Equal(100f, snapshot.Tires.TireTempC.Fl, 3);
        Assert.Equal(VehicleFlags.EngineRunning | VehicleFlags.ParkingBrake | VehicleFlags.LowFuelWarn, snapshot.Core.Flags);
        Assert.True(adapter.IsAvailable);

        // With listening off, the adapter is no longer available and polls fail, even though a
        // snapshot was already decoded.
        adapter.SetListeningEnabled(false);
        Assert.False(adapter.IsAvailable);
        Assert.False(adapter.TryPoll(0, ref snapshot, out _, out _));
    }

    [Theory]
    [InlineData(ForzaUdpAdapter.Fm7DashPacketSize)]
    [InlineData(ForzaUdpAdapter.Fh4DashPacketSize)]
    public void ForzaReadsDashAtTheOffsetOfItsLayout(int length)
    {
        var snapshot = default(TelemetrySnapshot);

        Assert.True(ForzaUdpAdapter.TryDecodePacket(ForzaPacket(length), ref snapshot, out _, out _));

        Assert.Equal(108f, snapshot.Core.SpeedKmh, 3);
        // A 310-byte buffer fits neither layout and is rejected.
        Assert.False(ForzaUdpAdapter.TryDecodePacket(new byte[310], ref snapshot, out _, out _));
    }

    /// <summary>
    /// Lays out a packet with room for every car: format at bytes 0 and 1, packet id at 6, player
    /// index at 27, and only the player's entry filled, at HeaderSize + playerIdx × entrySize, so
    /// the adapter must index by player.
    /// </summary>
    private static byte[] F1Packet(ushort format, byte packetId, byte playerIdx, int entrySize, Action<Span<byte>> fillEntry)
    {
        var p = new byte[F1UdpAdapter.HeaderSize + F1UdpAdapter.MaxCars * entrySize];
        BinaryPrimitives.WriteUInt16LittleEndian(p, format);
        p[6] = packetId;
        p[27] = playerIdx;
        fillEntry(p.AsSpan(F1UdpAdapter.HeaderSize + playerIdx * entrySize, entrySize));
        return p;
    }

    [Fact]
    public async Task F1CarTelemetryDatagramBecomesSnapshotAndMeta()
    {
        int port = TestNet.FreeUdpPort();
        using var adapter = new F1UdpAdapter(port);
        TestNet.SendUdp(port, F1Packet(2024, F1UdpAdapter.PacketIdCarTelemetry, 1, F1UdpAdapter.CarTelemetryEntrySize, e =>
        {
            BinaryPrimitives.WriteUInt16LittleEndian(e, 287);
            e[15] = 7;
            BinaryPrimitives.WriteUInt16LittleEndian(e[16..], 11800);
            e[18] = 1;
            e[32] = 95; // front-left surface temperature
        }));

        var (snapshot, metaChanged) = await PollUntilLiveAsync(adapter);

        Assert.True(metaChanged);
        // Packet format 2024 shows up as the vehicle name F1 24 Car.
        Assert.Equal("F1 24 Car", adapter.CurrentSessionMeta!.VehicleName);
        Assert.Equal((287f, (sbyte)7, 11800f), (snapshot.Core.SpeedKmh, snapshot.Core.Gear, snapshot.Core.Rpm));
        Assert.Equal(VehicleFlags.EngineRunning | VehicleFlags.DrsActive, snapshot.Core.Flags);
        Assert.Equal(95f, snapshot.Tires.TireTempC.Fl);
    }

    [Theory]
    [InlineData(2023, F1UdpAdapter.LapDataEntrySize2023, 30, 0)]
    [InlineData(2024, F1UdpAdapter.LapDataEntrySize2024, 32, 60000)]
    public void F1LapDataUsesTheEntryLayoutOfItsYear(ushort format, int entrySize, int positionOffset, int minuteMs)
    {
        // The same values go into each year's entry layout, with position and lap at
        // positionOffset (30 in 2023, 32 in 2024). The delta is 1500 ms, and the byte 1 at 16
        // counts as one minute only in the 2024 layout, giving 61 500 ms there.
        var packet = F1Packet(format, F1UdpAdapter.PacketIdLapData, 2, entrySize, e =>
        {
            BinaryPrimitives.WriteUInt32LittleEndian(e, 91_000);
            BinaryPrimitives.WriteUInt16LittleEndian(e[14..], 1500);
            e[16] = 1;
            e[positionOffset] = 4;
            e[positionOffset + 1] = 9;
        });
        var snapshot = default(TelemetrySnapshot);

        Assert.True(F1UdpAdapter.TryDecodePacket(packet, ref snapshot, out _, out _));

        Assert.Equal(((byte)4, (ushort)9), (snapshot.Race.Position, snapshot.Race.Lap));
        Assert.Equal(91_000, snapshot.Race.BestLapMs);
        Assert.Equal(1500 + minuteMs, snapshot.Race.DeltaMs);
    }

    [Fact]
    public async Task MySummerCarOutGaugeDatagramBecomesSnapshotAndMeta()
    {
        // A minimum-size OutGauge packet: speed 10 m/s at 12 reads as 36 km/h, gear byte 3 as gear
        // 2, and fuel 0.5 at 28 as 18 litres.
        var p = new byte[MySummerCarAdapter.OutGaugePacketSizeMin];
        Encoding.ASCII.GetBytes("SATS").CopyTo(p, 4);
        p[10] = 3;
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(12), 10f);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(16), 3000f);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(24), 110f);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(28), 0.5f);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(44), 0x0002 | 0x0020);
        int port = TestNet.FreeUdpPort();
        using var adapter = new MySummerCarAdapter(port);
        TestNet.SendUdp(port, p);

        var (snapshot, metaChanged) = await PollUntilLiveAsync(adapter);

        Assert.True(metaChanged);
        Assert.Equal(("msc", "Satsuma AMP"), (adapter.CurrentSessionMeta!.Sim, adapter.CurrentSessionMeta.VehicleName));
        Assert.Equal((36f, (sbyte)2, 18f), (snapshot.Core.SpeedKmh, snapshot.Core.Gear, snapshot.Temps.FuelLiters));
        Assert.Equal(VehicleFlags.EngineRunning | VehicleFlags.HeadlightsLow | VehicleFlags.HeadlightsHigh | VehicleFlags.LeftBlinker | VehicleFlags.OverheatWarn, snapshot.Core.Flags);
    }

    [Fact]
    public async Task MySummerCarJsonDatagramTakesTheJsonPath()
    {
        int port = TestNet.FreeUdpPort();
        using var adapter = new MySummerCarAdapter(port);
        // A leading space before the brace still selects the JSON path. Fuel 0.1 reads as 3.6
        // litres, the same 36-to-1 scale as 0.5 giving 18 in the OutGauge test, and gear "R" reads
        // as -1.
        TestNet.SendUdp(port, Encoding.UTF8.GetBytes(" {\"speed\":72,\"gear\":\"R\",\"fuel\":0.1,\"handbrake\":true,\"car\":\"Hayosiko\"}"));

        var (snapshot, _) = await PollUntilLiveAsync(adapter);

        Assert.Equal("Hayosiko", adapter.CurrentSessionMeta!.VehicleName);
        Assert.Equal((72f, (sbyte)-1), (snapshot.Core.SpeedKmh, snapshot.Core.Gear));
        Assert.Equal(3.6f, snapshot.Temps.FuelLiters, 3);
        Assert.Equal(VehicleFlags.ParkingBrake | VehicleFlags.LowFuelWarn, snapshot.Core.Flags);
    }
}
