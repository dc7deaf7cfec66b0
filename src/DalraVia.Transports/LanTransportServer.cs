/*
 * Serves a LAN bridge endpoint on three sockets. A TCP listener answers a few HTTP routes and
 * upgrades a WebSocket path into per-client sessions, one UDP socket carries outbound telemetry,
 * and a second UDP socket broadcasts discovery beacons and answers probes. StartAsync binds all
 * three sockets, then starts the accept loop, the beacon loop and the probe listener under one
 * linked cancellation source. StopAsync cancels that source, closes the sockets and sessions, then
 * awaits the loops. Each accepted connection must come from a private or loopback address before
 * its request head is parsed and routed. A successful upgrade creates a LanClientSession, stored
 * in a concurrent dictionary by its id, whose callbacks raise this server's events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Transports;

/// <summary>
/// Implements the transport by owning every socket and the session table; all public state changes
/// go through StartAsync and StopAsync.
/// </summary>
public sealed class LanTransportServer : ITransportServer
{
    public string Name => "LAN / USB Tethering";
    public string StatusText { get; private set; } = "Stopped";
    public bool IsRunning { get; private set; }
    public int TcpPort => _tcpPort;
    public int UdpPort => _udpPort;
    public int DiscoveryPort => _discoveryPort;

    /// <summary>
    /// Copies the dictionary values on each read, so callers enumerate a list that does not change
    /// while sessions join or leave.
    /// </summary>
    public IReadOnlyList<IClientSession> ConnectedClients => _sessions.Values.ToList();
    public event Action<IClientSession>? ClientConnected;
    public event Action<IClientSession>? ClientDisconnected;
    public event Action<IClientSession, ButtonCommandMessage>? ButtonCommandReceived;
    public event Action<IClientSession>? ShutdownRequested;

    /// <summary>
    /// Fixed GUID that the WebSocket handshake appends to the client's Sec-WebSocket-Key before
    /// hashing to build Sec-WebSocket-Accept.
    /// </summary>
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    /// <summary>
    /// A preset push declaring a Content-Length above this gets 413 before any body bytes are read,
    /// so a body is never buffered beyond 64 KiB.
    /// </summary>
    public const int MaxPresetBodyBytes = 65536;


    private readonly int _tcpPort;
    private readonly int _udpPort;
    private readonly int _discoveryPort;
    /// <summary>
    /// Read on every health and status request, beacon and preset push; sessions get the same
    /// delegate to stamp their control messages.
    /// </summary>
    private readonly Func<(string ActiveSimId, bool SessionActive, uint ServerTimeMs)> _bridgeStateProvider;
    /// <summary>
    /// Optional; when null, /api/status builds a fallback snapshot with 0 Hz, the local session
    /// count and an "Unavailable" Bluetooth status.
    /// </summary>
    private readonly Func<BridgeHttpStatusInfo>? _httpStatusProvider;
    /// <summary>
    /// Optional; when set, preset pushes go through it and its return value becomes
    /// deliveredClients; when null, pushes reach only this server's own sessions.
    /// </summary>
    private readonly Func<ControlMessage, CancellationToken, Task<int>>? _broadcastControlAsync;
    /// <summary>
    /// Read on each preset push; a null or blank token makes every push fail with 401.
    /// </summary>
    public string? PairingToken { get; set; }
    /// <summary>
    /// Where discovery beacons go: the broadcast address (and every subnet broadcast) by default,
    /// or this address alone when pointed elsewhere.
    /// </summary>
    public IPAddress BeaconAddress { get; set; } = IPAddress.Broadcast;
    /// <summary>
    /// Null until StartAsync binds it, and set back to null if any bind in StartAsync fails.
    /// </summary>
    private TcpListener? _tcpListener;
    private UdpClient? _telemetryUdp;
    private UdpClient? _discoveryUdp;
    /// <summary>
    /// Linked to the caller's token; StopAsync uses its non-null state to tell whether the server
    /// was started.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptTask;
    private Task? _beaconBroadcastTask;
    private Task? _beaconListenTask;
    /// <summary>
    /// Keyed by each session's 8-character id. StopAsync and the handler's finally block both call
    /// TryRemove, and only the caller that succeeds raises ClientDisconnected, so the event fires
    /// once per session.
    /// </summary>
    private readonly ConcurrentDictionary<string, LanClientSession> _sessions = new();

    public LanTransportServer(
        Func<(string ActiveSimId, bool SessionActive, uint ServerTimeMs)> bridgeStateProvider,
        int tcpPort = ProtocolConstants.DefaultTcpPort, int udpPort = ProtocolConstants.DefaultUdpPort, int discoveryPort = ProtocolConstants.DiscoveryUdpPort,
        string? pairingToken = null, Func<BridgeHttpStatusInfo>? httpStatusProvider = null,
        Func<ControlMessage, CancellationToken, Task<int>>? broadcastControlAsync = null)
    {
        // Only stores settings; no socket opens until StartAsync.
        _bridgeStateProvider = bridgeStateProvider;
        _tcpPort = tcpPort;
        _udpPort = udpPort;
        _discoveryPort = discoveryPort;
        PairingToken = pairingToken;
        _httpStatusProvider = httpStatusProvider;
        _broadcastControlAsync = broadcastControlAsync;
    }

    /// <summary>
    /// Does all its work synchronously, so bind failures are thrown by the call itself rather than
    /// through the returned task; a call while running does nothing.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        if (IsRunning) return Task.CompletedTask;
        // Linking means that either the caller's token or StopAsync can stop all three loops and
        // every session.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        try
        {
            // Open TCP Listener (HTTP port)
            _tcpListener = new TcpListener(IPAddress.Any, _tcpPort);
            // ReuseAddress lets a quick restart bind the port again while the earlier socket is
            // still being torn down.
            _tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _tcpListener.Start();

            // Open Telemetry UDP Socket (Port 19841)
            _telemetryUdp = new UdpClient(AddressFamily.InterNetwork);
            // The telemetry socket is bound to the server's UDP port, so clients see telemetry
            // datagrams coming from the port announced in the welcome message.
            _telemetryUdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _telemetryUdp.Client.Bind(new IPEndPoint(IPAddress.Any, _udpPort));

            // Open Discovery UDP Socket (Port 19842)
            _discoveryUdp = new UdpClient(AddressFamily.InterNetwork);
            _discoveryUdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Without EnableBroadcast, sends to broadcast addresses from the beacon loop would
            // fail.
            _discoveryUdp.EnableBroadcast = true;
            _discoveryUdp.Client.Bind(new IPEndPoint(IPAddress.Any, _discoveryPort));

            // IsRunning turns true only after all three sockets are bound and listening.
            IsRunning = true;
            StatusText = $"Listening TCP:{_tcpPort} UDP:{_udpPort}/{_discoveryPort}";

            // All three loops share the same token, so one cancellation ends them together.
            _acceptTask = Task.Run(() => AcceptTcpLoopAsync(_cts.Token), _cts.Token);
            _beaconBroadcastTask = Task.Run(() => BroadcastBeaconLoopAsync(_cts.Token), _cts.Token);
            _beaconListenTask = Task.Run(() => ListenDiscoveryProbesAsync(_cts.Token), _cts.Token);
        }
        catch (Exception ex)
        {
            // On any failure, closes whatever was already opened and clears the fields so a retry
            // starts clean, keeps the message in StatusText and rethrows for the caller.
            IsRunning = false;
            try { _tcpListener?.Stop(); } catch { /* ignored */ }
            try { _telemetryUdp?.Close(); } catch { /* ignored */ }
            try { _discoveryUdp?.Close(); } catch { /* ignored */ }
            _tcpListener = null;
            _telemetryUdp = null;
            _discoveryUdp = null;
            StatusText = "Port conflict / error: " + ex.Message;
            throw;
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // A null source means the server was never started or is already stopped, so repeated
        // calls return at once.
        if (_cts is null) return;
        IsRunning = false;
        StatusText = "Stopped";

        // Cancels first so loops and sessions see cancellation, then closes the sockets to unblock
        // any accept or receive still pending.
        await _cts.CancelAsync().ConfigureAwait(false);

        try { _tcpListener?.Stop(); } catch { /* ignored */ }
        try { _telemetryUdp?.Close(); } catch { /* intentionally swallowed */ }
        try { _discoveryUdp?.Close(); } catch { /* intentionally swallowed */ }

        // Closing a session ends its RunAsync; the handler's finally block may race this removal,
        // and only the winner of TryRemove raises ClientDisconnected.
        foreach (var session in _sessions)
        {
            await session.Value.CloseAsync().ConfigureAwait(false);
            if (_sessions.TryRemove(session.Key, out _)) ClientDisconnected?.Invoke(session.Value);
        }

        // IgnoreCancel swallows every fault from the loop tasks, so stopping never throws because
        // a loop failed.
        await Task.WhenAll(
            IgnoreCancel(_acceptTask),
            IgnoreCancel(_beaconBroadcastTask),
            IgnoreCancel(_beaconListenTask)).ConfigureAwait(false);

        // Clearing the source lets a later StartAsync create a fresh one.
        _cts.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Accepts until cancellation or a disposed listener ends the loop; any other accept error is
    /// skipped and the loop tries again.
    /// </summary>
    private async Task AcceptTcpLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _tcpListener is not null)
        {
            TcpClient tcp;
            try
            {
                tcp = await _tcpListener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { continue; }

            // Turns off Nagle batching so small HTTP replies and WebSocket frames go out at once.
            tcp.NoDelay = true;
            // Not awaited, so clients are served concurrently; the handler catches its own
            // exceptions.
            _ = HandleTcpClientAsync(tcp, ct);
        }
    }

    /// <summary>
    /// Handles one connection from start to finish. Checks run in this order: LAN check, request
    /// head, OPTIONS, /health, /api/status, preset push, WebSocket path, client cap, key, origin,
    /// then the upgrade. Every non-upgrade reply closes the connection.
    /// </summary>
    private async Task HandleTcpClientAsync(TcpClient tcp, CancellationToken ct)
    {
        LanClientSession? session = null;
        try
        {
            using (tcp)
            {
                // A missing remote endpoint falls back to loopback.
                var remoteIp = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address ?? IPAddress.Loopback;
                var normalizedRemoteIp = remoteIp.IsIPv4MappedToIPv6 ? remoteIp.MapToIPv4() : remoteIp;
                var stream = tcp.GetStream();

                // Rejects non-LAN peers before reading any request bytes, and sends no CORS
                // header.
                if (!IsPrivateOrLoopbackAddress(normalizedRemoteIp))
                {
                    await WriteHttpResponseAsync(stream, "403 Forbidden", Encoding.UTF8.GetBytes("{\"error\":\"lan_only\"}"), "application/json", null, false, ct).ConfigureAwait(false);
                    return;
                }

                // Returns null when the peer closes early, the head exceeds 16 KiB or the request
                // line is malformed; a 5-second timeout surfaces as OperationCanceledException,
                // which the outer catch absorbs.
                var request = await ReadHttpRequestHeadAsync(stream, ct).ConfigureAwait(false);
                if (request is null) return;

                var method = request.Method;
                var path = request.Path;

                // Drops the query string for route matching, so "/health?x=1" still matches
                // /health.
                var qIdx = path.IndexOf('?');
                var cleanPath = qIdx >= 0 ? path[..qIdx] : path;

                request.Headers.TryGetValue("Origin", out var origin);
                // Echoes the Origin only when it is on the allow list; otherwise no Allow-Origin
                // header is written.
                var allowedOrigin = IsAllowedCorsOrigin(origin) ? origin : null;

                // Any OPTIONS request, on any path, is answered as a CORS preflight before routes
                // are matched.
                if (method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttpResponseAsync(stream, "204 No Content", [], null, allowedOrigin, true, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                    cleanPath.Equals("/health", StringComparison.OrdinalIgnoreCase))
                {
                    var (activeSim, sessionActive, _) = _bridgeStateProvider();
                    // Builds the JSON by string interpolation: the protocol version as a number,
                    // activeSim inside quotes, and the session flag as a bare true or false.
                    var healthPayload = $"{{\"status\":\"ok\",\"protocol\":{ProtocolConstants.ProtocolVersion},\"activeSim\":\"{activeSim}\",\"sessionActive\":{(sessionActive ? "true" : "false")}}}";
                    await WriteHttpResponseAsync(stream, "200 OK", Encoding.UTF8.GetBytes(healthPayload), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
                    cleanPath.Equals("/api/status", StringComparison.OrdinalIgnoreCase))
                {
                    var (activeSim, sessionActive, _) = _bridgeStateProvider();
                    // Uses the injected snapshot when one is present; otherwise fills in what this
                    // server knows and marks Bluetooth as unavailable.
                    var snapshot = _httpStatusProvider is not null ? _httpStatusProvider() : new BridgeHttpStatusInfo(0.0, activeSim, sessionActive, _sessions.Count, "Unavailable");
                    var statusPayload = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        app = "DalraVia.Bridge",
                        version = typeof(LanTransportServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
                        protocol = ProtocolConstants.ProtocolVersion,
                        engineHz = Math.Round(snapshot.EngineHz, 1),
                        activeSimId = snapshot.ActiveSimId,
                        sessionActive = snapshot.SessionActive,
                        clientsConnected = snapshot.ConnectedClients,
                        bluetoothStatus = snapshot.BluetoothStatus
                    });
                    await WriteHttpResponseAsync(stream, "200 OK", statusPayload, "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
                    return;
                }

                if (method.Equals("POST", StringComparison.OrdinalIgnoreCase) &&
                    cleanPath.Equals("/api/preset/push", StringComparison.OrdinalIgnoreCase))
                {
                    // Preset push is stricter than the LAN gate: only loopback callers pass, so
                    // other LAN hosts get 403.
                    if (!IPAddress.IsLoopback(normalizedRemoteIp))
                    {
                        await WriteHttpResponseAsync(stream, "403 Forbidden", Encoding.UTF8.GetBytes("{\"error\":\"loopback_only\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
                        return;
                    }

                    await HandlePresetPushAsync(stream, request, allowedOrigin, ct).ConfigureAwait(false);
                    return;
                }

                // Matches the WebSocket path by prefix; every other path gets 404, whatever the
                // method.
                if (!cleanPath.StartsWith(ProtocolConstants.WebSocketPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteHttpResponseAsync(stream, "404 Not Found", [], null, allowedOrigin, false, ct).ConfigureAwait(false);
                    return;
                }

                // Caps live sessions at eight, so a ninth upgrade gets 503 until someone
                // disconnects.
                if (_sessions.Count >= 8)
                {
                    await WriteHttpResponseAsync(stream, "503 Service Unavailable", Encoding.UTF8.GetBytes("{\"error\":\"max_clients_reached\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
                    return;
                }

                // An upgrade without a Sec-WebSocket-Key cannot be answered, so it gets 400.
                if (!request.Headers.TryGetValue("Sec-WebSocket-Key", out var clientKey) || string.IsNullOrEmpty(clientKey))
                {
                    await WriteHttpResponseAsync(stream, "400 Bad Request", [], null, allowedOrigin, false, ct).ConfigureAwait(false);
                    return;
                }

                // Browsers always send Origin on a WebSocket upgrade; phone apps send none.
                if (!string.IsNullOrEmpty(origin) && allowedOrigin is null)
                {
                    await WriteHttpResponseAsync(stream, "403 Forbidden", Encoding.UTF8.GetBytes("{\"error\":\"origin_not_allowed\"}"), "application/json", null, false, ct).ConfigureAwait(false);
                    return;
                }

                // Accept key is base64 of the SHA-1 of the client key joined with the fixed GUID.
                var acceptKey = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(clientKey + WebSocketGuid)));
                var responseLines = $"HTTP/1.1 101 Switching Protocols\r\n" +
                                    $"Upgrade: websocket\r\n" +
                                    $"Connection: Upgrade\r\n" +
                                    $"Sec-WebSocket-Accept: {acceptKey}\r\n\r\n";

                // After the 101 response the stream carries only WebSocket frames, so no more HTTP
                // may be written on it.
                await stream.WriteAsync(Encoding.ASCII.GetBytes(responseLines), ct).ConfigureAwait(false);

                // Wraps the same network stream as a server-side WebSocket with 15-second
                // keep-alives; the using disposes it when the session ends.
                using var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(15));
                // The session shares the server's telemetry UdpClient, which StartAsync has bound,
                // and gets the server UDP port to announce in its welcome.
                session = new LanClientSession(ws, normalizedRemoteIp, _telemetryUdp!, _udpPort, _bridgeStateProvider);
                // Registered before the hello arrives, so the session appears in ConnectedClients
                // and receives preset pushes at once, while its telemetry loop drops frames until
                // the handshake.
                _sessions[session.SessionId] = session;

                // Returns when the socket closes, a close frame arrives or cancellation fires; the
                // lambdas close over this session so each event names its sender.
                await session.RunAsync(
                    () => ClientConnected?.Invoke(session),
                    cmd => ButtonCommandReceived?.Invoke(session, cmd),
                    () => ShutdownRequested?.Invoke(session),
                    ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Session errors are written to standard error; cancellations end silently.
            Console.Error.WriteLine($"[DalraVia.LanTransportServer] Client session error: {ex}");
        }
        finally
        {
            // Raises ClientDisconnected only if this handler, not StopAsync, removed the session.
            if (session is not null && _sessions.TryRemove(session.SessionId, out _))
            {
                ClientDisconnected?.Invoke(session);
            }
        }
    }


    /// <summary>
    /// Checks run in this order: token, Content-Length, size cap, body read, JSON parse, envelope
    /// schema, fan-out, then 200 with the delivered count. Each failure sends its own JSON error
    /// and ends the request.
    /// </summary>
    private async Task HandlePresetPushAsync(NetworkStream stream, ParsedHttpRequest request, string? allowedOrigin, CancellationToken ct)
    {
        var expectedToken = PairingToken;
        request.Headers.TryGetValue("X-DalraVia-Token", out var providedToken);

        // Both tokens must be non-blank and equal, so an unset PairingToken rejects every push.
        if (string.IsNullOrWhiteSpace(expectedToken) ||
            string.IsNullOrWhiteSpace(providedToken) ||
            !FixedTimeEquals(expectedToken, providedToken))
        {
            await WriteHttpResponseAsync(stream, "401 Unauthorized", Encoding.UTF8.GetBytes("{\"error\":\"unauthorized\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        // Requires a numeric, non-negative Content-Length; a body sent without one is rejected
        // with 400.
        if (!request.Headers.TryGetValue("Content-Length", out var contentLengthRaw) ||
            !int.TryParse(contentLengthRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var contentLength) ||
            contentLength < 0)
        {
            await WriteHttpResponseAsync(stream, "400 Bad Request", Encoding.UTF8.GetBytes("{\"error\":\"invalid_content_length\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        if (contentLength > MaxPresetBodyBytes)
        {
            await WriteHttpResponseAsync(stream, "413 Payload Too Large", Encoding.UTF8.GetBytes($"{{\"error\":\"payload_too_large\",\"maxBytes\":{MaxPresetBodyBytes}}}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        // Reuses any body bytes that arrived with the head, then reads the rest.
        var body = await ReadHttpBodyAsync(stream, request.InitialBody, contentLength, ct).ConfigureAwait(false);
        if (body is null)
        {
            await WriteHttpResponseAsync(stream, "400 Bad Request", Encoding.UTF8.GetBytes("{\"error\":\"incomplete_body\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        JsonElement presetElement;
        try
        {
            using var document = JsonDocument.Parse(body);
            // Clone gives an element that outlives the disposed document, which it must to stay
            // inside the push message.
            presetElement = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            await WriteHttpResponseAsync(stream, "400 Bad Request", Encoding.UTF8.GetBytes("{\"error\":\"invalid_json\"}"), "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        if (!IsValidPresetEnvelope(presetElement, out var schemaError))
        {
            var invalidPayload = JsonSerializer.SerializeToUtf8Bytes(new { error = "invalid_preset_schema", message = schemaError });
            await WriteHttpResponseAsync(stream, "400 Bad Request", invalidPayload, "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
            return;
        }

        var bridgeState = _bridgeStateProvider();
        var pushMessage = new PresetPushMessage
        {
            TsMs = bridgeState.ServerTimeMs,
            Preset = presetElement
        };

        var delivered = 0;
        // Prefers the injected broadcaster, whose count may include clients on other transports;
        // otherwise pushes to local sessions.
        if (_broadcastControlAsync is not null)
        {
            delivered = await _broadcastControlAsync(pushMessage, ct).ConfigureAwait(false);
        }
        else
        {
            // Sends to every local session at once, including sessions that have not sent hello
            // yet, because SendControlAsync only checks that the socket is open.
            var sendTasks = new List<Task<bool>>();
            foreach (var client in _sessions.Values)
            {
                sendTasks.Add(SendPresetSafeAsync(client, pushMessage, ct));
            }

            if (sendTasks.Count > 0)
            {
                var results = await Task.WhenAll(sendTasks).ConfigureAwait(false);
                // Counts successful sends; for example, with three sessions where one send throws,
                // deliveredClients is 2.
                delivered = results.Count(ok => ok);
            }
        }

        var okPayload = Encoding.UTF8.GetBytes($"{{\"ok\":true,\"deliveredClients\":{delivered}}}");
        await WriteHttpResponseAsync(stream, "200 OK", okPayload, "application/json", allowedOrigin, false, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks only the envelope: an object root, schemaVersion as an integer equal to 1, non-blank
    /// string id and name, and a non-empty pages array. Page contents and other properties are not
    /// inspected, and the first failing check sets the message; schemaVersion 1.5 fails at
    /// TryGetInt32.
    /// </summary>
    private static bool IsValidPresetEnvelope(JsonElement root, out string error)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            error = "Preset root must be a JSON object.";
            return false;
        }

        if (!root.TryGetProperty("schemaVersion", out var schemaVersionElement) ||
            schemaVersionElement.ValueKind != JsonValueKind.Number ||
            !schemaVersionElement.TryGetInt32(out var schemaVersion) ||
            schemaVersion != 1)
        {
            error = "schemaVersion must be 1.";
            return false;
        }

        if (!root.TryGetProperty("id", out var idElement) ||
            idElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(idElement.GetString()))
        {
            error = "Missing preset id.";
            return false;
        }

        if (!root.TryGetProperty("name", out var nameElement) ||
            nameElement.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(nameElement.GetString()))
        {
            error = "Missing preset name.";
            return false;
        }

        if (!root.TryGetProperty("pages", out var pagesElement) ||
            pagesElement.ValueKind != JsonValueKind.Array ||
            pagesElement.GetArrayLength() == 0)
        {
            error = "Preset must contain at least one page.";
            return false;
        }

        error = null!;
        return true;
    }

    /// <summary>
    /// Turns any send exception into false, so one failing client cannot fail the whole push. A
    /// session whose socket has already left Open returns without sending and still counts as true.
    /// </summary>
    private static async Task<bool> SendPresetSafeAsync(LanClientSession client, ControlMessage msg, CancellationToken ct)
    {
        try
        {
            await client.SendControlAsync(msg, ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsPrivateOrLoopbackAddress(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            if (b[0] == 10) return true; // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            if (b[0] == 192 && b[1] == 168) return true; // 192.168.0.0/16
            if (b[0] == 169 && b[1] == 254) return true; // 169.254.0.0/16 link-local
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.IsIPv6LinkLocal) return true;
            var b = ip.GetAddressBytes();
            // Masking off the last bit of the first byte matches fc00::/7: fd12:: gives 0xFD &
            // 0xFE = 0xFC and passes, while 2001:: does not.
            return (b[0] & 0xFE) == 0xFC;
        }

        return false;
    }

    public static bool IsAllowedCorsOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return false;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return false;
        if (uri.AbsolutePath != "/") return false;

        if (uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            if ((uri.Host.Equals("obnorix.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("www.obnorix.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("dalravia.obnorix.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("www.dalravia.obnorix.com", StringComparison.OrdinalIgnoreCase)) &&
                uri.IsDefaultPort)
            {
                return true;
            }
        }

        if (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
            uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
        {
            if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("127.0.0.1", StringComparison.Ordinal) ||
                uri.Host.Equals("::1", StringComparison.Ordinal) ||
                uri.Host.Equals("[::1]", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares the UTF-8 bytes; tokens of different lengths return early, so only equal-length
    /// comparisons run in constant time.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);

        if (aBytes.Length != bBytes.Length)
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    /// <summary>
    /// Writes a complete response whose only optional header is Allow-Origin. Every response sends
    /// Vary: Origin, since the CORS header depends on the request, plus the private-network
    /// allowance, an explicit Content-Length (even 0) and Connection: close, which matches the
    /// one-request-per-connection handling.
    /// </summary>
    private static async Task WriteHttpResponseAsync(
        NetworkStream stream,
        string statusLine,
        byte[] body,
        string? contentType,
        string? allowedOrigin,
        bool includePreflightHeaders,
        CancellationToken ct)
    {
        var builder = new StringBuilder(256);
        builder.Append("HTTP/1.1 ").Append(statusLine).Append("\r\n");

        if (!string.IsNullOrEmpty(allowedOrigin))
        {
            builder.Append("Access-Control-Allow-Origin: ").Append(allowedOrigin).Append("\r\n");
        }

        builder.Append("Vary: Origin\r\n");

        builder.Append("Access-Control-Allow-Private-Network: true\r\n");
        if (includePreflightHeaders)
        {
            builder.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            // The preflight must list X-DalraVia-Token, or browsers would not send the pairing
            // header on a preset push.
            builder.Append("Access-Control-Allow-Headers: Content-Type, X-DalraVia-Token\r\n");
            builder.Append("Access-Control-Max-Age: 600\r\n");
        }

        if (!string.IsNullOrEmpty(contentType))
        {
            builder.Append("Content-Type: ").Append(contentType).Append("\r\n");
        }

        builder.Append("Content-Length: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        builder.Append("Connection: close\r\n\r\n");

        // Headers are encoded as ASCII, so any non-ASCII character in an echoed origin is replaced
        // with '?'.
        var headerBytes = Encoding.ASCII.GetBytes(builder.ToString());
        await stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);

        if (body.Length > 0)
        {
            await stream.WriteAsync(body, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the raw HTTP request head (until CRLFCRLF) and returns method, path,
    /// and headers. Returns any bytes after the head separately so callers can
    /// continue reading the body without losing them.
    /// </summary>
    private static async Task<ParsedHttpRequest?> ReadHttpRequestHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        // Caps the head at 16 KiB; a request with no blank line within that size returns null.
        var buffer = new byte[16 * 1024];
        var total = 0;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 5-second deadline covers the whole head, so a peer that trickles bytes is cut off
        // too.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

        while (total < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), timeoutCts.Token).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }
            total += read;

            // Rescans the filled part of the buffer after each read, so a terminator split across
            // two reads is still found.
            var headerEndIdx = FindHeaderTerminator(buffer.AsSpan(0, total));
            if (headerEndIdx >= 0)
            {
                var headerText = Encoding.ASCII.GetString(buffer, 0, headerEndIdx);
                // The offset skips the four terminator bytes; anything after them is the start of
                // the body.
                var bodyStart = headerEndIdx + 4;
                var bodyCount = total - bodyStart;

                var initialBody = bodyCount > 0
                    ? buffer.AsSpan(bodyStart, bodyCount).ToArray()
                    : Array.Empty<byte>();

                // Splitting on CRLF with RemoveEmptyEntries gives the request line first, then the
                // header lines.
                var lines = headerText.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0)
                {
                    return null;
                }

                // "GET /ws?id=1 HTTP/1.1" yields method "GET" and path "/ws?id=1"; the HTTP
                // version is not used.
                var statusLine = lines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (statusLine.Length < 2)
                {
                    return null;
                }

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 1; i < lines.Length; i++)
                {
                    var colonIdx = lines[i].IndexOf(':');
                    if (colonIdx > 0)
                    {
                        headers[lines[i][..colonIdx].Trim()] = lines[i][(colonIdx + 1)..].Trim();
                    }
                }

                return new ParsedHttpRequest(statusLine[0], statusLine[1], headers, initialBody);
            }
        }

        return null;
    }

    /// <summary>
    /// Returns exactly contentLength bytes, or null if the peer closes first; a 5-second timeout
    /// throws instead.
    /// </summary>
    private static async Task<byte[]?> ReadHttpBodyAsync(
        NetworkStream stream,
        byte[] initialBody,
        int contentLength,
        CancellationToken ct)
    {
        if (contentLength == 0) return [];

        var body = new byte[contentLength];
        // Bytes read past the body are discarded. For example, with contentLength 100 and 40
        // preloaded bytes, the loop reads the remaining 60.
        var preload = Math.Min(initialBody.Length, contentLength);

        if (preload > 0)
        {
            Buffer.BlockCopy(initialBody, 0, body, 0, preload);
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
        var total = preload;

        while (total < contentLength)
        {
            int read = await stream.ReadAsync(body.AsMemory(total, contentLength - total), timeoutCts.Token).ConfigureAwait(false);
            if (read == 0)
            {
                return null;
            }

            total += read;
        }

        return body;
    }

    /// <summary>
    /// Returns the index of the first CR LF CR LF, or -1 when there are fewer than four bytes or no
    /// match.
    /// </summary>
    private static int FindHeaderTerminator(ReadOnlySpan<byte> data)
    {
        for (var i = 0; i <= data.Length - 4; i++)
        {
            if (data[i] == 13 && data[i + 1] == 10 && data[i + 2] == 13 && data[i + 3] == 10)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Sends a fresh beacon every second, so state changes show up within a tick; cancellation
    /// throws out of WaitForNextTickAsync, and IgnoreCancel absorbs it.
    /// </summary>
    private async Task BroadcastBeaconLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            if (_discoveryUdp is not null)
            {
                var payload = BuildBeaconPayload();
                try
                {
                    // Send errors are swallowed per target, so one failing address does not stop
                    // the others or the loop.
                    await _discoveryUdp.SendAsync(payload, new IPEndPoint(BeaconAddress, _discoveryPort), ct).ConfigureAwait(false);
                }
                catch { /* intentionally swallowed */ }

                // A custom BeaconAddress gets only the single send; the default broadcast also
                // fans out to each subnet broadcast address.
                if (!BeaconAddress.Equals(IPAddress.Broadcast)) continue;
                foreach (var bcast in NetworkInterfaceHelper.GetSubnetBroadcastAddresses())
                {
                    try
                    {
                        await _discoveryUdp.SendAsync(payload, new IPEndPoint(bcast, _discoveryPort), ct).ConfigureAwait(false);
                    }
                    catch { /* intentionally swallowed */ }
                }
            }
        }
    }

    /// <summary>
    /// Replies by unicast to any sender whose datagram, after trimming, exactly matches the probe
    /// text; other datagrams are ignored, and non-cancel errors do not stop the loop.
    /// </summary>
    private async Task ListenDiscoveryProbesAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _discoveryUdp is not null)
        {
            try
            {
                var result = await _discoveryUdp.ReceiveAsync(ct).ConfigureAwait(false);
                var text = Encoding.UTF8.GetString(result.Buffer).Trim();
                if (string.Equals(text, ProtocolConstants.DiscoveryProbePayload, StringComparison.Ordinal))
                {
                    var payload = BuildBeaconPayload();
                    await _discoveryUdp.SendAsync(payload, result.RemoteEndPoint, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Built on each call from the machine name, both ports, the Bluetooth service id and the
    /// current sim and session state.
    /// </summary>
    private byte[] BuildBeaconPayload()
    {
        var (activeSim, sessionActive, _) = _bridgeStateProvider();
        var msg = new DiscoveryBeaconMessage
        {
            Protocol = "dalravia",
            Version = ProtocolConstants.ProtocolVersion,
            HostName = Environment.MachineName,
            TcpPort = _tcpPort,
            UdpPort = _udpPort,
            BtUuid = ProtocolConstants.BluetoothServiceUuid,
            ActiveSim = activeSim,
            SessionActive = sessionActive
        };
        return ControlMessageSerializer.SerializeBeaconUtf8(msg);
    }

    /// <summary>
    /// Swallows every exception, not only cancellations, and treats a task that was never started
    /// as already done.
    /// </summary>
    private static async Task IgnoreCancel(Task? t)
    {
        if (t is null) return;
        try { await t.ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// InitialBody holds the bytes read past the head, which ReadHttpBodyAsync uses first.
    /// </summary>
    private sealed record ParsedHttpRequest(string Method, string Path, Dictionary<string, string> Headers, byte[] InitialBody);

    /// <summary>
    /// One WebSocket client. RunAsync's receive loop handles control messages, while a separate
    /// task drains a one-slot telemetry channel over UDP or binary WebSocket frames.
    /// </summary>
    private sealed class LanClientSession : IClientSession
    {
        public string SessionId { get; }
        /// <summary>
        /// Stays a placeholder until a hello supplies a name.
        /// </summary>
        public string ClientName { get; private set; } = "Pending Client";
        public string TransportType { get; private set; } = "wifi";
        public string RemoteEndpoint { get; }
        public TelemetryGroupMask RequestedGroups { get; private set; } = TelemetryGroupMask.All;
        /// <summary>
        /// Fixed at 60 to match MaxRateHz in the welcome message.
        /// </summary>
        public int TargetRateHz => 60;
        public double CurrentHz { get; private set; }
        public double RttMs { get; private set; }

        private readonly WebSocket _ws;
        private readonly IPAddress _remoteIp;
        private readonly UdpClient _udp;
        private readonly int _bridgeUdpPort;
        private readonly Func<(string ActiveSimId, bool SessionActive, uint ServerTimeMs)> _stateProvider;
        /// <summary>
        /// A WebSocket allows only one send at a time, so control replies, preset pushes and binary
        /// telemetry all take this lock.
        /// </summary>
        private readonly SemaphoreSlim _wsWriteLock = new(1, 1);
        /// <summary>
        /// Set only by a hello with a port from 1 to 65535, paired with the peer's own IP address.
        /// </summary>
        private IPEndPoint? _clientUdpEndpoint;
        /// <summary>
        /// Set by the first valid hello; until then telemetry is dropped and button and shutdown
        /// messages are ignored.
        /// </summary>
        private bool _handshakeDone;
        /// <summary>
        /// Pre-incremented on each server message, so the first one carries Seq 1.
        /// </summary>
        private uint _serverSeq;
        /// <summary>
        /// Frame count and window start used by RecordSentFrame to compute CurrentHz.
        /// </summary>
        private int _sentFrameWindowCount;
        private long _hzWindowStartMs = Environment.TickCount64;

        public string ActiveTransport { get; private set; } = "udp";
        public ChannelWriter<byte[]> TelemetryChannel => _channel.Writer;
        /// <summary>
        /// One slot with DropOldest means writers never block and a slow sender sees only the
        /// newest frame: if A and B arrive before a read, A is dropped and B is sent.
        /// </summary>
        private readonly Channel<byte[]> _channel = System.Threading.Channels.Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        public LanClientSession(
            WebSocket ws,
            IPAddress remoteIp,
            UdpClient udp,
            int bridgeUdpPort,
            Func<(string ActiveSimId, bool SessionActive, uint ServerTimeMs)> stateProvider)
        {
            _ws = ws;
            _remoteIp = remoteIp;
            _udp = udp;
            _bridgeUdpPort = bridgeUdpPort;
            _stateProvider = stateProvider;
            // The first 8 hex characters of a new GUID serve as the dictionary key.
            SessionId = Guid.NewGuid().ToString("N")[..8];
            RemoteEndpoint = remoteIp.ToString();
        }

        public async Task RunAsync(
            Action onHandshakeComplete,
            Action<ButtonCommandMessage> onButtonCommand,
            Action onShutdownRequested,
            CancellationToken ct)
        {
            // A linked source lets the finally block stop this session's sender without cancelling
            // the server.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Spin off the sender task separately
            var sendTask = Task.Run(() => SendTelemetryLoopAsync(linked.Token), linked.Token);

            try
            {
                // Messages larger than 16 KiB are built up across reads in the MemoryStream.
                var rxBuffer = new byte[16 * 1024];
                while (_ws.State == WebSocketState.Open && !linked.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult wsResult;
                    do
                    {
                        wsResult = await _ws.ReceiveAsync(new ArraySegment<byte>(rxBuffer), linked.Token).ConfigureAwait(false);
                        // A close frame ends the session at once; the finally block then stops the
                        // sender.
                        if (wsResult.MessageType == WebSocketMessageType.Close)
                        {
                            return;
                        }
                        ms.Write(rxBuffer, 0, wsResult.Count);
                    }
                    while (!wsResult.EndOfMessage);

                    // Binary messages from the client are read in full and then dropped; only text
                    // is parsed as control JSON.
                    if (wsResult.MessageType == WebSocketMessageType.Text)
                    {
                        // GetBuffer avoids a copy, and the length bound trims the unused capacity;
                        // unknown JSON comes back as null, which the handler answers with
                        // INVALID_MESSAGE.
                        var msg = ControlMessageSerializer.Deserialize(ms.GetBuffer().AsSpan(0, (int)ms.Length));
                        await HandleControlMessageAsync(msg, onHandshakeComplete, onButtonCommand, onShutdownRequested, linked.Token).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Completing the channel ends ReadAllAsync, and cancelling unblocks any pending
                // send; the sender's fault is swallowed so it cannot hide the receive loop's
                // outcome.
                _channel.Writer.TryComplete();
                await linked.CancelAsync().ConfigureAwait(false);
                try { await sendTask.ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// The bridge state is read once per message to stamp replies; message types that match no
        /// case, such as a button before hello, are dropped silently.
        /// </summary>
        private async Task HandleControlMessageAsync(
            ControlMessage msg,
            Action onHandshakeComplete,
            Action<ButtonCommandMessage> onButtonCommand,
            Action onShutdownRequested,
            CancellationToken ct)
        {
            var bridgeState = _stateProvider();

            switch (msg)
            {
                case HelloMessage hello:
                    // A version mismatch sends a non-recoverable error, then closes the socket.
                    if (hello.ProtocolVersion != ProtocolConstants.ProtocolVersion)
                    {
                        await SendControlAsync(new ErrorMessage
                        {
                            Seq = ++_serverSeq,
                            TsMs = bridgeState.ServerTimeMs,
                            Code = "UNSUPPORTED_VERSION",
                            Message = $"Client requested protocolVersion={hello.ProtocolVersion}, bridge supports v1.",
                            Recoverable = false
                        }, ct).ConfigureAwait(false);
                        await CloseAsync().ConfigureAwait(false);
                        return;
                    }

                    ClientName = string.IsNullOrWhiteSpace(hello.ClientName) ? "DalraVia Client" : hello.ClientName;
                    TransportType = string.IsNullOrWhiteSpace(hello.Transport) ? "wifi" : hello.Transport;
                    // Masking with All drops any group bits that this bridge does not define.
                    RequestedGroups = (TelemetryGroupMask)hello.RequestedGroups & TelemetryGroupMask.All;

                    // A later hello with an out-of-range port leaves any earlier endpoint in
                    // place.
                    if (hello.UdpPort > 0 && hello.UdpPort <= IPEndPoint.MaxPort)
                    {
                        _clientUdpEndpoint = new IPEndPoint(_remoteIp, hello.UdpPort);
                    }

                    // UDP is used only if the client prefers it and a valid endpoint is known;
                    // otherwise telemetry goes as binary WebSocket frames.
                    ActiveTransport = hello.PreferUdp && _clientUdpEndpoint is not null ? "udp" : "ws_binary";
                    // Read again so the welcome reports the session flag as of now, while TsMs
                    // keeps the first read.
                    var latestState = _stateProvider();

                    await SendControlAsync(new WelcomeMessage
                    {
                        Seq = ++_serverSeq,
                        TsMs = bridgeState.ServerTimeMs,
                        ProtocolVersion = ProtocolConstants.ProtocolVersion,
                        BridgeVersion = "1.0.0",
                        HostName = Environment.MachineName,
                        ActiveTransport = ActiveTransport,
                        UdpPort = _bridgeUdpPort,
                        SupportedGroups = (uint)TelemetryGroupMask.All,
                        MaxRateHz = 60,
                        SessionActive = latestState.SessionActive
                    }, ct).ConfigureAwait(false);

                    // A repeated hello refreshes the settings and resends the welcome, but
                    // ClientConnected is raised only once.
                    if (!_handshakeDone)
                    {
                        _handshakeDone = true;
                        onHandshakeComplete();
                    }
                    break;

                case PingMessage ping:
                    // A ping can switch transport: ws_binary always, udp only when an endpoint is
                    // known; any other value keeps the current one.
                    if (string.Equals(ping.RequestedTransport, "ws_binary", StringComparison.OrdinalIgnoreCase))
                    {
                        ActiveTransport = "ws_binary";
                    }
                    else if (string.Equals(ping.RequestedTransport, "udp", StringComparison.OrdinalIgnoreCase) && _clientUdpEndpoint is not null)
                    {
                        ActiveTransport = "udp";
                    }

                    // The pong echoes the nonce so the client can match it with its ping to time
                    // the round trip.
                    await SendControlAsync(new PongMessage
                    {
                        Seq = ++_serverSeq,
                        TsMs = bridgeState.ServerTimeMs,
                        Nonce = ping.Nonce,
                        ServerTsMs = bridgeState.ServerTimeMs,
                        ActiveTransport = ActiveTransport
                    }, ct).ConfigureAwait(false);
                    break;

                // Button and shutdown messages count only after the handshake.
                case ButtonCommandMessage buttonCmd when _handshakeDone:
                    onButtonCommand(buttonCmd);
                    break;

                case ShutdownBridgeMessage when _handshakeDone:
                    onShutdownRequested();
                    break;

                // Unparseable JSON gets a recoverable error, and the connection stays open.
                case null:
                    await SendControlAsync(new ErrorMessage
                    {
                        Seq = ++_serverSeq,
                        TsMs = bridgeState.ServerTimeMs,
                        Code = "INVALID_MESSAGE",
                        Message = "Unrecognized JSON control message.",
                        Recoverable = true
                    }, ct).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// The scratch buffer is sized for the largest frame plus framing overhead and reused for
        /// every binary frame. Failed UDP sends are swallowed and not counted toward CurrentHz.
        /// </summary>
        private async Task SendTelemetryLoopAsync(CancellationToken ct)
        {
            var framedScratch = new byte[ProtocolConstants.MaxTelemetryFrameSize + ProtocolConstants.StreamFramingOverhead];
            await foreach (var packet in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                if (!_handshakeDone) continue;

                if (ActiveTransport == "udp" && _clientUdpEndpoint is not null)
                {
                    try
                    {
                        await _udp.SendAsync(packet, _clientUdpEndpoint, ct).ConfigureAwait(false);
                        RecordSentFrame();
                    }
                    catch { }
                }
                else
                {
                    // Wraps the packet with stream framing into the scratch buffer, then sends
                    // only the framed length.
                    int framedLen = StreamFramer.WriteFramed(packet, framedScratch);
                    await _wsWriteLock.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        if (_ws.State == WebSocketState.Open)
                        {
                            await _ws.SendAsync(framedScratch.AsMemory(0, framedLen), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
                            RecordSentFrame();
                        }
                    }
                    finally
                    {
                        _wsWriteLock.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Computes the rate over windows of at least one second: 61 frames in 1016 ms gives 61000
        /// / 1016 = 60.04, rounded to 60.0. It updates only when a frame is sent, so CurrentHz
        /// keeps its last value while nothing is sent.
        /// </summary>
        private void RecordSentFrame()
        {
            _sentFrameWindowCount++;
            var now = Environment.TickCount64;
            var elapsedMs = now - _hzWindowStartMs;
            if (elapsedMs >= 1000L)
            {
                CurrentHz = Math.Round((_sentFrameWindowCount * 1000.0 / elapsedMs), 1);
                _sentFrameWindowCount = 0;
                _hzWindowStartMs = now;
            }
        }

        public async ValueTask SendControlAsync(ControlMessage message, CancellationToken ct = default)
        {
            // The first state check skips serializing for a closed socket; a closed socket makes
            // the method return without error.
            if (_ws.State != WebSocketState.Open) return;
            var json = ControlMessageSerializer.SerializeUtf8(message);

            await _wsWriteLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked again under the lock, because the socket may have closed while waiting.
                if (_ws.State == WebSocketState.Open)
                {
                    await _ws.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                }
            }
            finally
            {
                _wsWriteLock.Release();
            }
        }

        public async Task CloseAsync()
        {
            // Completing the channel first lets the sender finish even if the close below fails.
            _channel.Writer.TryComplete();
            try
            {
                if (_ws.State == WebSocketState.Open)
                {
                    // Passes CancellationToken.None so a cancelled server token cannot cut the
                    // normal close short; any close error is swallowed.
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server closing", CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch { }
        }
    }
}
