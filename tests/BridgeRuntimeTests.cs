/*
 * Drives a running bridge end to end through loopback clients: TestBridge starts the engine in a
 * mock or auto-detect mode, and WsPhone, BtPhone, raw UDP sockets and HttpClient talk to its
 * WebSocket, Bluetooth, discovery and HTTP endpoints. Most tests first wait for an active session,
 * then send a hello and read the control messages and binary telemetry frames that follow. Each
 * test disposes its own bridge and clients, so no state carries over between facts. The checks
 * cover transport choice and switching, what is refused before and after the hello, preset pushes,
 * discovery beacons, the groups each transport sends, and simulator auto-detection.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Tests;

/// <summary>
/// The jobs end to end: a phone on the LAN or Bluetooth getting telemetry from the running engine.
/// </summary>
public class BridgeRuntimeTests
{
    /// <summary>
    /// Groups the GT3 race mock fills; Bluetooth frames must carry RaceLap and nothing outside this
    /// set, and a tick divisible by both 2 and 3 carries all four.
    /// </summary>
    private const TelemetryGroupMask RaceGroups =
        TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.Tires4 | TelemetryGroupMask.RaceLap;

    /// <summary>
    /// Starts a bridge and waits until the engine reports an active session, so later reads do not
    /// depend on when the first mock tick lands.
    /// </summary>
    private static async Task<TestBridge> StartInModeAsync(BridgeMode mode)
    {
        var bridge = await new TestBridge(mode).StartAsync();
        Assert.True(await TestNet.WaitUntilAsync(() => bridge.Engine.IsSessionActive));
        return bridge;
    }

    [Fact]
    public async Task MockRaceReachesWebSocketPhoneThenUdpAfterTransportSwitch()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockGt3Race);
        using var phoneUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var phone = await WsPhone.ConnectAsync(bridge);

        // PreferUdp false keeps telemetry on the WebSocket even though a UDP port is offered; that
        // port is used later, when a ping switches the transport.
        await phone.SendAsync(new HelloMessage { ClientName = "Pixel", PreferUdp = false, UdpPort = ((IPEndPoint)phoneUdp.Client.LocalEndPoint!).Port });

        var welcome = Assert.IsType<WelcomeMessage>(await phone.NextControlAsync());
        Assert.Equal(("ws_binary", bridge.Lan.UdpPort, true), (welcome.ActiveTransport, welcome.UdpPort, welcome.SessionActive));
        // After the welcome, control messages come in a fixed order: session meta, then track
        // geometry.
        var meta = Assert.IsType<SessionMetaMessage>(await phone.NextControlAsync());
        Assert.Equal("ac", meta.Sim);
        Assert.Contains(meta.Language, new[] { "en", "tr" });
        var geometry = Assert.IsType<TrackGeometryMessage>(await phone.NextControlAsync());
        Assert.True(geometry.ClosedLoop);
        Assert.True(geometry.Points.Count > 8);
        // Index 0 of each point is checked against the X bounds only.
        Assert.All(geometry.Points, p => Assert.InRange(p[0], geometry.Bounds.MinX, geometry.Bounds.MaxX));

        var first = await phone.NextTelemetryAsync();
        var later = await phone.NextTelemetryAsync();
        Assert.True(later.Header.Sequence > first.Header.Sequence);
        // The header timestamp moves in step with the mock's lap clock: the gap in TimestampMs
        // between two frames equals their gap in CurrentLapMs.
        Assert.Equal(later.Header.TimestampMs - first.Header.TimestampMs, (uint)(later.Snapshot.Race.CurrentLapMs - first.Snapshot.Race.CurrentLapMs));
        Assert.Equal((ushort)20, first.Snapshot.Race.TotalLaps);

        // Ping doubles as the transport switch: RequestedTransport udp makes the pong report udp,
        // and telemetry then arrives as datagrams on the port given in the hello.
        await phone.SendAsync(new PingMessage { Nonce = 99, RequestedTransport = "udp" });
        var pong = await phone.NextControlAsync<PongMessage>();
        Assert.Equal((99L, "udp"), (pong.Nonce, pong.ActiveTransport));
        var datagram = await phoneUdp.ReceiveAsync(WsPhone.Timeout());
        Assert.True(BinaryFrameCodec.TryReadTelemetryFrame(datagram.Buffer, out var header, out _));
        // Only the RaceLap bit is checked, because the other groups depend on which tick the
        // datagram came from.
        Assert.Equal(TelemetryGroupMask.RaceLap, header.GroupMask & TelemetryGroupMask.RaceLap);
    }

    [Fact]
    public async Task PhonePreferringUdpGetsTelemetryDatagrams()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockHighwayTruck);
        using var phoneUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var phone = await WsPhone.ConnectAsync(bridge);

        // Only the UDP port is set, and the welcome reports udp, so a hello without PreferUdp =
        // false gets datagrams.
        await phone.SendAsync(new HelloMessage { UdpPort = ((IPEndPoint)phoneUdp.Client.LocalEndPoint!).Port });

        Assert.Equal("udp", Assert.IsType<WelcomeMessage>(await phone.NextControlAsync()).ActiveTransport);
        Assert.NotNull((await phone.NextControlAsync<SessionMetaMessage>()).Job);
        var datagram = await phoneUdp.ReceiveAsync(WsPhone.Timeout());
        Assert.True(BinaryFrameCodec.TryReadTelemetryFrame(datagram.Buffer, out var header, out _));
        // Masking out CoreDrivetrain, TempsFluids and TruckNav must leave nothing, so the truck
        // frame carries no other group.
        Assert.Equal(TelemetryGroupMask.None, header.GroupMask & ~(TelemetryGroupMask.CoreDrivetrain | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.TruckNav));
    }

    [Fact]
    public async Task ControlMessagesGetErrorsAndShutdownRequestReachesTheEngine()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockHighwayTruck);
        var shutdownRequested = new TaskCompletionSource();
        bridge.Engine.BridgeShutdownRequested += () => shutdownRequested.TrySetResult();
        using var phone = await WsPhone.ConnectAsync(bridge);

        // The WebSocket handshake is refused for a foreign HTTPS origin, while the local page
        // origin is let through.
        await Assert.ThrowsAsync<WebSocketException>(() => WsPhone.ConnectAsync(bridge, "https://evil.example"));
        using var page = await WsPhone.ConnectAsync(bridge, "http://localhost:5173");

        // A JSON object with an unknown type yields INVALID_MESSAGE, and the connection stays open
        // for what follows.
        await phone.SendTextAsync("{\"type\":\"teleport\"}");
        Assert.Equal("INVALID_MESSAGE", (await phone.NextControlAsync<ErrorMessage>()).Code);

        // Commands before the hello are not taken.
        await phone.SendAsync(new ButtonCommandMessage { Seq = 40, ActionId = "eject_seat" });
        await phone.SendAsync(new ShutdownBridgeMessage());
        await phone.SendAsync(new HelloMessage());
        // The welcome is the next control message, so neither command sent before the hello
        // produced a reply, and the shutdown event never fired.
        Assert.IsType<WelcomeMessage>(await phone.NextControlAsync());
        Assert.False(shutdownRequested.Task.IsCompleted);

        await phone.SendAsync(new ButtonCommandMessage { Seq = 41, ActionId = "eject_seat" });
        var refused = await phone.NextControlAsync<ErrorMessage>();
        // After the hello, an unknown action is refused with its Seq echoed and marked
        // recoverable.
        Assert.Equal(("UNKNOWN_ACTION", 41L, true), (refused.Code, refused.Seq, refused.Recoverable));

        await phone.SendAsync(new ShutdownBridgeMessage());
        // The same shutdown message now raises the engine event; the 5 s limit makes the test fail
        // instead of hanging if it never fires.
        await shutdownRequested.Task.WaitAsync(TimeSpan.FromSeconds(5));

        // A hello with protocol version 2 is refused as not recoverable, and the bridge closes the
        // socket right after the error.
        await phone.SendAsync(new HelloMessage { ProtocolVersion = 2 });
        var unsupported = await phone.NextControlAsync<ErrorMessage>();
        Assert.Equal(("UNSUPPORTED_VERSION", false), (unsupported.Code, unsupported.Recoverable));
        Assert.Equal(WebSocketMessageType.Close, (await phone.ReceiveAsync()).Type);
    }

    [Fact]
    public async Task HttpEndpointsAndPresetPushToEveryPhone()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockHighwayTruck);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{bridge.Lan.TcpPort}") };

        var health = JsonDocument.Parse(await http.GetStringAsync("/health")).RootElement;
        Assert.Equal(("ok", "ets2", true), (health.GetProperty("status").GetString(), health.GetProperty("activeSim").GetString(), health.GetProperty("sessionActive").GetBoolean()));

        // Status is read only after the engine has measured a tick rate, so engineHz is nonzero
        // and can meet the 1 to 40 range checked below.
        Assert.True(await TestNet.WaitUntilAsync(() => bridge.Engine.MeasuredHz > 0));
        var status = JsonDocument.Parse(await http.GetStringAsync("/api/status")).RootElement;
        Assert.Equal(("ets2", "Listening"), (status.GetProperty("activeSimId").GetString(), status.GetProperty("bluetoothStatus").GetString()));
        Assert.InRange(status.GetProperty("engineHz").GetDouble(), 1, 40);

        // A CORS preflight from the local page origin gets 204 with that origin echoed in
        // Access-Control-Allow-Origin.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/preset/push");
        preflight.Headers.Add("Origin", "http://localhost:5173");
        using var preflightResponse = await http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, preflightResponse.StatusCode);
        Assert.Equal("http://localhost:5173", preflightResponse.Headers.GetValues("Access-Control-Allow-Origin").Single());

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing-here")).StatusCode);

        using var wsPhone = await WsPhone.ConnectAsync(bridge);
        using var btPhone = await BtPhone.ConnectAsync(bridge);
        // Waits until both phones are registered as clients, though neither sent a hello, so the
        // push below reaches both.
        Assert.True(await TestNet.WaitUntilAsync(() => bridge.Engine.GetStatusSnapshot().Clients.Count == 2));
        const string preset = "{\"schemaVersion\":1,\"id\":\"p1\",\"name\":\"Cab\",\"pages\":[{\"widgets\":[]}]}";

        // Without the token header the push is refused with 401; with it, a preset whose
        // schemaVersion is 2 is refused with 400.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PushAsync(http, preset, token: null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await PushAsync(http, "{\"schemaVersion\":2,\"id\":\"p1\",\"name\":\"Cab\",\"pages\":[{}]}", TestBridge.PairingToken)).StatusCode);
        var pushed = await PushAsync(http, preset, TestBridge.PairingToken);

        Assert.Equal(HttpStatusCode.OK, pushed.StatusCode);
        // The reply counts the clients the preset reached: 2, one on WebSocket and one on
        // Bluetooth.
        Assert.Equal("{\"ok\":true,\"deliveredClients\":2}", await pushed.Content.ReadAsStringAsync());
        Assert.Equal("Cab", (await wsPhone.NextControlAsync<PresetPushMessage>()).Preset.GetProperty("name").GetString());
        // The Bluetooth phone's very next control message must be the preset itself.
        Assert.Equal("p1", Assert.IsType<PresetPushMessage>(await btPhone.NextControlAsync()).Preset.GetProperty("id").GetString());
    }

    /// <summary>
    /// Builds a new POST on each call because an HttpRequestMessage cannot be sent twice; a null
    /// token leaves the X-DalraVia-Token header off, which tests the unauthorized path.
    /// </summary>
    private static Task<HttpResponseMessage> PushAsync(HttpClient http, string body, string? token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/preset/push") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        if (token != null) request.Headers.Add("X-DalraVia-Token", token);
        return http.SendAsync(request);
    }

    [Fact]
    public async Task DiscoveryProbeGetsBeaconBack()
    {
        // No wait for an active session here: the probe is sent as soon as the bridge has started.
        await using var bridge = await new TestBridge(BridgeMode.MockHighwayTruck).StartAsync();
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        await phone.SendAsync(Encoding.UTF8.GetBytes(ProtocolConstants.DiscoveryProbePayload), new IPEndPoint(IPAddress.Loopback, bridge.Lan.DiscoveryPort));

        var beacon = JsonDocument.Parse((await phone.ReceiveAsync(WsPhone.Timeout())).Buffer).RootElement;
        Assert.Equal(bridge.Lan.TcpPort, beacon.GetProperty("tcpPort").GetInt32());
        Assert.Equal(ProtocolConstants.BluetoothServiceUuid, beacon.GetProperty("btUuid").GetString());
    }

    [Fact]
    public async Task BluetoothPhoneGetsWelcomeThenTelemetryAtThirtyHertz()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockGt3Race);
        using var phone = await BtPhone.ConnectAsync(bridge);

        var shutdownRequested = false;
        bridge.Engine.BridgeShutdownRequested += () => shutdownRequested = true;
        // The shutdown request comes before the hello and must be ignored, as it is on WebSocket.
        await phone.SendAsync(new ShutdownBridgeMessage());
        await phone.SendAsync(new HelloMessage { Transport = "bt_rfcomm" });

        var welcome = Assert.IsType<WelcomeMessage>(await phone.NextControlAsync());
        Assert.False(shutdownRequested);
        // The welcome advertises a 30 Hz ceiling for Bluetooth; the loop below checks ordering and
        // groups, not the rate.
        Assert.Equal(("bt_rfcomm", 30), (welcome.ActiveTransport, welcome.MaxRateHz));
        var headers = new List<FrameHeader>();
        while (headers.Count < 10)
        {
            // The RFCOMM stream also carries control frames, so frames that do not decode as
            // telemetry are skipped until ten telemetry headers are collected.
            var frame = await phone.NextFrameAsync();
            if (!BinaryFrameCodec.TryReadTelemetryFrame(frame.Span, out var header, out _)) continue;
            Assert.Equal(TelemetryGroupMask.RaceLap, header.GroupMask & TelemetryGroupMask.RaceLap);
            Assert.Equal(TelemetryGroupMask.None, header.GroupMask & ~RaceGroups);
            headers.Add(header);
        }
        // Pairs each header with the next: sequences must strictly rise, while timestamps may
        // repeat but never go back.
        Assert.All(headers.Zip(headers.Skip(1)), pair =>
            Assert.True(pair.First.Sequence < pair.Second.Sequence && pair.First.TimestampMs <= pair.Second.TimestampMs));
    }

    [Fact]
    public async Task AutoDetectPicksForzaFeedAndGoesIdleWhenItStops()
    {
        // AutoDetect has no simulator yet, so the session is not awaited, and the engine reports
        // none until a feed appears.
        await using var bridge = await new TestBridge(BridgeMode.AutoDetect).StartAsync();
        using var phone = await WsPhone.ConnectAsync(bridge);
        await phone.SendAsync(new HelloMessage { PreferUdp = false });
        Assert.IsType<WelcomeMessage>(await phone.NextControlAsync());
        Assert.Equal("none", bridge.Engine.ActiveSimId);

        using var feed = new CancellationTokenSource();
        // Sends an FM7-sized Forza packet to the Forza adapter's port every 50 ms until cancelled,
        // keeping the feed alive while the engine detects it.
        var feeding = Task.Run(async () =>
        {
            while (!feed.IsCancellationRequested)
            {
                TestNet.SendUdp(bridge.Forza.ListenPort, GameAdapterTests.ForzaPacket(DalraVia.Games.ForzaUdp.ForzaUdpAdapter.Fm7DashPacketSize));
                await Task.Delay(50);
            }
        });

        var meta = await phone.NextControlAsync<SessionMetaMessage>();
        Assert.Equal(("forza", "Forza Car #1234"), (meta.Sim, meta.VehicleName));
        Assert.Equal("forza", bridge.Engine.ActiveSimId);
        var frame = await phone.NextTelemetryAsync();
        // Not every frame carries CoreDrivetrain, so up to 30 more frames are read until one does;
        // the packet's 30 m/s then reads as 108 km/h (30 × 3.6).
        for (int i = 0; i < 30 && (frame.Header.GroupMask & TelemetryGroupMask.CoreDrivetrain) == 0; i++) frame = await phone.NextTelemetryAsync();
        Assert.Equal(108f, frame.Snapshot.Core.SpeedKmh, 3);

        feed.Cancel();
        await feeding;
        // Once packets stop, the engine must fall back to none within 8 s and end the session.
        Assert.True(await TestNet.WaitUntilAsync(() => bridge.Engine.ActiveSimId == "none", 8000));
        Assert.False(bridge.Engine.IsSessionActive);
    }

    [Fact]
    public async Task FramesCarryTheGroupSlicesOfTheirTickAndTheDowngradedFrameMatches()
    {
        await using var bridge = await StartInModeAsync(BridgeMode.MockGt3Race);
        using var wsPhone = await WsPhone.ConnectAsync(bridge);
        using var btPhone = await BtPhone.ConnectAsync(bridge);
        await wsPhone.SendAsync(new HelloMessage { PreferUdp = false });
        await btPhone.SendAsync(new HelloMessage());

        // Keyed by timestamp, so a Bluetooth frame can be matched to the WebSocket frame of the
        // same tick.
        var full = new Dictionary<uint, TelemetryGroupMask>();
        var sequences = new List<uint>();
        for (int i = 0; i < 24; i++)
        {
            var frame = await wsPhone.NextTelemetryAsync();
            full[frame.Header.TimestampMs] = frame.Header.GroupMask;
            sequences.Add(frame.Header.Sequence);
        }

        // The full-rate sequence counts ticks with clients, so one offset maps every frame to its
        // tick: CoreDrivetrain on even ticks, the 10 Hz groups on every third, RaceLap always.
        static TelemetryGroupMask Slice(long tick) =>
            TelemetryGroupMask.RaceLap
            | (tick % 2 == 0 ? TelemetryGroupMask.CoreDrivetrain : 0)
            | (tick % 3 == 0 ? TelemetryGroupMask.TempsFluids | TelemetryGroupMask.Tires4 : 0);
        var masks = full.Values.ToList();
        // The 2 and 3 pattern repeats every 6 ticks, so offsets 0 to 5 cover every phase, and one
        // of them must explain all 24 masks.
        Assert.Contains(Enumerable.Range(0, 6), offset => sequences.Select((seq, i) => Slice(seq + offset) == masks[i]).All(ok => ok));
        // Some tick divisible by 6 must carry all four race groups at once.
        Assert.Contains(RaceGroups, masks);

        int matched = 0;
        for (int i = 0; i < 24; i++)
        {
            var frame = await btPhone.NextFrameAsync();
            if (!BinaryFrameCodec.TryReadTelemetryFrame(frame.Span, out var header, out _)) continue;
            // Bluetooth frames with a timestamp the WebSocket phone never saw are skipped; a frame
            // with a matching timestamp must carry exactly the same groups.
            if (!full.TryGetValue(header.TimestampMs, out var mask)) continue;
            Assert.Equal(mask, header.GroupMask);
            matched++;
        }
        // At least one tick must show up on both phones, or the comparison checked nothing.
        Assert.True(matched > 0);
    }
}
