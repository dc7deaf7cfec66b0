/*
 * Builds a complete bridge for integration tests and drives it with fake phones over real loopback
 * sockets. TestBridge connects the engine, game adapters and both transports as the application
 * does, but picks free ports and sends beacons to loopback. WsPhone talks to the LAN WebSocket
 * endpoint. BtPhone talks to the Bluetooth server's port over plain TCP, sending and receiving
 * stream-framed binary frames. Tests construct a bridge, call StartAsync, connect phones, and then
 * dispose the phones and the bridge.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using DalraVia.Core;
using DalraVia.Games.F1Udp;
using DalraVia.Games.ForzaUdp;
using DalraVia.Games.MySummerCar;
using DalraVia.Games.ScsTruckSim;
using DalraVia.Protocol;
using DalraVia.Transports;
using Windows.Networking.Sockets;

namespace DalraVia.Tests;

/// <summary>
/// The bridge wired as Program.CreateRuntime wires it, on free loopback ports, beacons to
/// 127.0.0.1 and the Bluetooth stand-in on its own loopback port.
/// </summary>
internal sealed class TestBridge : IAsyncDisposable
{
    public const string PairingToken = "pairing-token-for-tests";

    public TelemetryEngine Engine { get; }
    public LanTransportServer Lan { get; }
    public ForzaUdpAdapter Forza { get; }
    /// <summary>
    /// This property initializer runs before the constructor body, so the port already exists when
    /// it is assigned to the listener below.
    /// </summary>
    public int BluetoothPort { get; } = TestNet.FreeTcpPort();

    public TestBridge(BridgeMode mode)
    {
        // The engine is created last, but both transports need its state first. The local variable
        // is captured by closures that read it only when called, which is after the assignment
        // below. That is why the null-forgiving operators hold.
        TelemetryEngine? engine = null;
        (string, bool, uint) State() => (engine!.ActiveSimId, engine.IsSessionActive, engine.CurrentTimestampMs);
        // This is a static setting, so it is assigned immediately before the Bluetooth server is
        // constructed.
        StreamSocketListener.LoopbackPort = BluetoothPort;
        var bluetooth = new BluetoothRfcommServer(State);
        // The LAN server gets one TCP port, two UDP ports and the pairing token. It also gets a
        // status factory that is evaluated on each request, and a callback that hands incoming
        // control messages to the engine for broadcast.
        Lan = new LanTransportServer(State, TestNet.FreeTcpPort(), TestNet.FreeUdpPort(), TestNet.FreeUdpPort(), PairingToken,
            () => new BridgeHttpStatusInfo(engine!.MeasuredHz, engine.ActiveSimId, engine.IsSessionActive, engine.GetStatusSnapshot().Clients.Count, bluetooth.StatusText),
            (message, ct) => engine!.BroadcastControlMessageAsync(message, ct))
        {
            // This keeps discovery beacons on this machine instead of the LAN broadcast address.
            BeaconAddress = IPAddress.Loopback
        };
        // The Forza adapter is kept as a property so tests can reach it and its UDP port directly.
        Forza = new ForzaUdpAdapter(TestNet.FreeUdpPort());
        // Each UDP-based adapter gets its own free port, so several bridges do not collide.
        IGameAdapter[] games = [new ScsTruckSimAdapter(), Forza, new F1UdpAdapter(TestNet.FreeUdpPort()), new MySummerCarAdapter(TestNet.FreeUdpPort())];
        engine = new TelemetryEngine(games, new MockHighwayTruckAdapter(), new MockGt3RaceAdapter(), [Lan, bluetooth], new InputInjector(), new ProcessWatcher())
        {
            Mode = mode
        };
        Engine = engine;
    }

    /// <summary>
    /// Returns the same instance, so construction and start can be chained in one awaited
    /// expression.
    /// </summary>
    public async Task<TestBridge> StartAsync()
    {
        await Engine.StartAsync();
        return this;
    }

    /// <summary>
    /// Disposal goes only through the engine, which was given both transports.
    /// </summary>
    public ValueTask DisposeAsync() => Engine.DisposeAsync();
}

/// <summary>
/// Pairs a decoded frame header with the telemetry snapshot it carried.
/// </summary>
internal sealed record TelemetryFrame(FrameHeader Header, TelemetrySnapshot Snapshot);

/// <summary>
/// A phone on the LAN WebSocket: JSON control messages as text, framed telemetry as binary.
/// </summary>
internal sealed class WsPhone : IDisposable
{
    private readonly ClientWebSocket _ws = new();

    /// <summary>
    /// The Origin header is set only when one is given, before the handshake, so tests can exercise
    /// the server's origin checks.
    /// </summary>
    public static async Task<WsPhone> ConnectAsync(TestBridge bridge, string? origin = null)
    {
        var phone = new WsPhone();
        if (origin != null) phone._ws.Options.SetRequestHeader("Origin", origin);
        await phone._ws.ConnectAsync(new Uri($"ws://127.0.0.1:{bridge.Lan.TcpPort}{ProtocolConstants.WebSocketPath}"), Timeout());
        return phone;
    }

    /// <summary>
    /// Each call creates a fresh ten-second token, so every network operation gets its own
    /// deadline.
    /// </summary>
    public static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public Task SendAsync(ControlMessage message) => SendTextAsync(ControlMessageSerializer.Serialize(message));

    public Task SendTextAsync(string json) =>
        _ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, Timeout());

    public async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync()
    {
        // One message may arrive in fragments. Each fragment is appended at offset count until
        // EndOfMessage. For example, fragments of 1000 and 500 bytes give count 1500 and return
        // buffer[..1500].
        var buffer = new byte[64 * 1024];
        int count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(buffer.AsMemory(count), Timeout());
            count += result.Count;
        }
        while (!result.EndOfMessage);
        return (result.MessageType, buffer[..count]);
    }

    /// <summary>
    /// The next control message; telemetry in between is skipped.
    /// </summary>
    public async Task<ControlMessage> NextControlAsync()
    {
        while (true)
        {
            var (type, data) = await ReceiveAsync();
            // Throwing on Close makes a waiting test fail instead of looping forever.
            if (type == WebSocketMessageType.Close) throw new WebSocketException("closed");
            if (type == WebSocketMessageType.Text) return ControlMessageSerializer.Deserialize(data)!;
        }
    }

    public async Task<T> NextControlAsync<T>() where T : ControlMessage
    {
        while (true)
        {
            // Control messages of other types are discarded until one of type T arrives.
            if (await NextControlAsync() is T message) return message;
        }
    }

    /// <summary>
    /// The next telemetry frame; control messages in between are skipped.
    /// </summary>
    public async Task<TelemetryFrame> NextTelemetryAsync()
    {
        while (true)
        {
            var (type, data) = await ReceiveAsync();
            if (type != WebSocketMessageType.Binary) continue;
            // A fresh reader per message asserts that each binary WebSocket message holds exactly
            // one complete frame.
            var reader = new StreamFrameReader();
            reader.Append(data);
            Assert.True(reader.TryReadNextFrame(out var raw));
            Assert.True(BinaryFrameCodec.TryReadTelemetryFrame(raw.Span, out var header, out var snapshot));
            return new TelemetryFrame(header, snapshot);
        }
    }

    public void Dispose() => _ws.Dispose();
}

/// <summary>
/// A phone on the Bluetooth stand-in: stream-framed frames over the loopback connection.
/// </summary>
internal sealed class BtPhone : IDisposable
{
    private readonly TcpClient _tcp = new();
    private readonly StreamFrameReader _reader = new();
    /// <summary>
    /// This is a per-phone sequence counter. It is pre-incremented, so the first frame sent carries
    /// 1.
    /// </summary>
    private uint _seq;

    public static async Task<BtPhone> ConnectAsync(TestBridge bridge)
    {
        var phone = new BtPhone();
        await phone._tcp.ConnectAsync(IPAddress.Loopback, bridge.BluetoothPort);
        return phone;
    }

    public Task SendAsync(ControlMessage message)
    {
        var json = ControlMessageSerializer.SerializeUtf8(message);
        // The buffer is sized for the fixed header followed by the UTF-8 JSON payload.
        var raw = new byte[ProtocolConstants.HeaderSize + json.Length];
        BinaryFrameCodec.WriteControlFrame(raw, MsgType.JsonControl, ++_seq, 0, json);
        // StreamFramer wraps the finished frame so the receiver can find its boundaries on the
        // byte stream.
        return _tcp.GetStream().WriteAsync(StreamFramer.FrameToNewArray(raw), WsPhone.Timeout()).AsTask();
    }

    public async Task<ReadOnlyMemory<byte>> NextFrameAsync()
    {
        var chunk = new byte[4096];
        while (true)
        {
            // Buffered data is checked before reading, because one read can deliver several frames
            // or only part of one.
            if (_reader.TryReadNextFrame(out var frame)) return frame;
            int read = await _tcp.GetStream().ReadAsync(chunk, WsPhone.Timeout());
            // A read of zero bytes means the peer closed the connection.
            if (read == 0) throw new IOException("closed");
            _reader.Append(chunk.AsSpan(0, read));
        }
    }

    public async Task<ControlMessage> NextControlAsync()
    {
        while (true)
        {
            var frame = await NextFrameAsync();
            BinaryFrameCodec.TryReadHeader(frame.Span, out var header);
            // The JSON starts right after the fixed-size header. Frames of other types are
            // skipped.
            if (header.MsgType == MsgType.JsonControl) return ControlMessageSerializer.Deserialize(frame.Span[ProtocolConstants.HeaderSize..])!;
        }
    }

    public void Dispose() => _tcp.Dispose();
}
