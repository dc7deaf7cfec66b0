/*
 * Advertises a Bluetooth RFCOMM service, accepts peer connections, and runs one session per socket
 * that performs a Hello/Welcome handshake before exchanging length-framed binary and JSON control
 * frames. StartAsync creates a linked cancellation source and builds the service provider and
 * listener. Each accepted socket becomes a BtClientSession that is registered in a shared
 * dictionary until its read loop ends. Inside a session, a read loop decodes incoming frames and
 * answers them, while a separate send loop drains the telemetry channel. Both loops share one
 * write lock on the socket writer. A power-resume handler rebuilds the provider and listener
 * without touching existing sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Networking;
using Windows.Networking.Sockets;
using Microsoft.Win32;
using DalraVia.Core;
using DalraVia.Protocol;

namespace DalraVia.Transports;

/// <summary>
/// Transport server whose lifecycle state (_provider, _listener, _cts) is reset by StopAsync and
/// rebuilt by StartAsync or by a system resume.
/// </summary>
public sealed class BluetoothRfcommServer : ITransportServer
{
    /// <summary>
    /// SDP attribute id for the service name, the primary-language base offset plus zero under the
    /// Bluetooth SDP attribute numbering.
    /// </summary>
    private const uint SdpServiceNameAttributeId = 0x0100;
    /// <summary>
    /// SDP data element header byte: type descriptor 4 (text string) in the upper five bits and
    /// size index 5, meaning one length byte follows, which InitializeProviderAsync writes next.
    /// </summary>
    private const byte SdpServiceNameAttributeType = (4 << 3) | 5;

    /// <summary>
    /// Supplies the active sim id, whether a session is active, and the current timestamp in ms;
    /// sessions call it for frame timestamps and for the Welcome reply.
    /// </summary>
    private readonly Func<(string ActiveSimId, bool SessionActive, uint TsMs)> _stateProvider;
    private RfcommServiceProvider? _provider;
    private StreamSocketListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _powerSubscribed;
    /// <summary>
    /// Keyed by SessionId; a session is added when its socket is accepted and removed by whichever
    /// of StopAsync or the session's own cleanup calls TryRemove first.
    /// </summary>
    private readonly ConcurrentDictionary<string, BtClientSession> _sessions = new();
    /// <summary>
    /// Guards swapping _provider and _listener together so teardown never sees one without the
    /// other.
    /// </summary>
    private readonly object _lifecycleLock = new();

    public string StatusText { get; private set; } = "Stopped";

    public BluetoothRfcommServer(Func<(string ActiveSimId, bool SessionActive, uint TsMs)> stateProvider)
    {
        _stateProvider = stateProvider;
    }

    public string Name => "Bluetooth RFCOMM";
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Returns a snapshot list, so callers can enumerate it while sessions connect or drop.
    /// </summary>
    public IReadOnlyList<IClientSession> ConnectedClients => _sessions.Values.ToList();

    public event Action<IClientSession>? ClientConnected;
    public event Action<IClientSession>? ClientDisconnected;
    public event Action<IClientSession, ButtonCommandMessage>? ButtonCommandReceived;
    public event Action<IClientSession>? ShutdownRequested;

    /// <summary>
    /// Failures inside InitializeProviderAsync do not propagate; callers must read IsRunning and
    /// StatusText to learn the outcome.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        // Linked to the caller's token, so cancelling either that token or calling StopAsync ends
        // every session's loops.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // The flag keeps repeated starts from attaching the resume handler more than once.
        if (!_powerSubscribed)
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _powerSubscribed = true;
        }

        await InitializeProviderAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: unsubscribing first stops a resume from rebuilding the listener mid-stop, and
    /// cancelling next aborts any pending resume delay and running sessions.
    /// </summary>
    public async Task StopAsync()
    {
        if (_powerSubscribed)
        {
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _powerSubscribed = false;
        }

        // Once _cts is null, connections accepted afterwards get CancellationToken.None, and the
        // resume handler no longer restarts anything.
        if (_cts is not null)
        {
            await _cts.CancelAsync().ConfigureAwait(false);
            _cts.Dispose();
            _cts = null;
        }

        TeardownProvider();

        // A session's own finally block may remove it concurrently; TryRemove ensures
        // ClientDisconnected fires once per session.
        foreach (var kvp in _sessions)
        {
            kvp.Value.Dispose();
            if (_sessions.TryRemove(kvp.Key, out _)) ClientDisconnected?.Invoke(kvp.Value);
        }

        IsRunning = false;
        StatusText = "Stopped";
    }

    /// <summary>
    /// Runs on a system-event thread, so the restart work is pushed to the thread pool.
    /// </summary>
    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Only reacts while started: after StopAsync, _cts is null or cancelled.
        if (e.Mode == PowerModes.Resume && _cts is not null && !_cts.IsCancellationRequested)
        {
            var ct = _cts.Token;
            // Fire-and-forget task; if StopAsync cancels the token during the delay, the task ends
            // with a cancellation that nobody observes, and no restart happens.
            _ = Task.Run(async () =>
            {
                // Allow hardware time to resume; a stop within the delay cancels the restart.
                await Task.Delay(1200, ct).ConfigureAwait(false);
                TeardownProvider();
                await InitializeProviderAsync().ConfigureAwait(false);
            });
        }
    }

    /// <summary>
    /// Creates the RFCOMM provider for the protocol's service UUID, attaches the name attribute,
    /// binds a listener and starts advertising; any exception leaves IsRunning false with the
    /// message in StatusText.
    /// </summary>
    private async Task InitializeProviderAsync()
    {
        var serviceId = RfcommServiceId.FromUuid(ProtocolConstants.BluetoothServiceGuid);

        try
        {
            RfcommServiceProvider provider = await RfcommServiceProvider.CreateAsync(serviceId);

            // For the name used here the length byte written below is 8; a single length byte caps
            // the name at 255 UTF-8 bytes.
            var serviceName = System.Text.Encoding.UTF8.GetBytes("DalraVia");
            var sdpWriter = new DataWriter();
            sdpWriter.WriteByte(SdpServiceNameAttributeType); // type: string
            sdpWriter.WriteByte((byte)serviceName.Length);
            sdpWriter.WriteBytes(serviceName);
            var sdpBuffer = sdpWriter.DetachBuffer();

            // Must be added before StartAdvertising so the name is published with the service
            // record.
            provider.SdpRawAttributes.Add(SdpServiceNameAttributeId, sdpBuffer);

            // Fields are published under the lock, but binding happens outside it so a slow bind
            // does not block TeardownProvider.
            lock (_lifecycleLock)
            {
                _provider = provider;
                _listener = new StreamSocketListener();
                _listener.ConnectionReceived += OnConnectionReceived;
            }

            // Binding by the service id string ties the listener to this RFCOMM service; the
            // protection level allows encrypted links without requiring authentication.
            await _listener.BindServiceNameAsync(
                provider.ServiceId.AsString(),
                SocketProtectionLevel.BluetoothEncryptionAllowNullAuthentication);

            provider.StartAdvertising(_listener);
            IsRunning = true;
            StatusText = "Listening";
        }
        catch (Exception ex)
        {
            // The resume path reuses this, so a failed rebuild after resume is reported here too.
            IsRunning = false;
            StatusText = $"Failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Safe to call repeatedly: each step checks for null and swallows disposal errors, so a
    /// half-built state from a failed initialization is also cleared.
    /// </summary>
    private void TeardownProvider()
    {
        lock (_lifecycleLock)
        {
            // StopAdvertising can throw if advertising never started; that case is ignored so the
            // listener still gets released.
            try { _provider?.StopAdvertising(); } catch { }
            _provider = null;

            if (_listener is not null)
            {
                _listener.ConnectionReceived -= OnConnectionReceived;
                try { _listener.Dispose(); } catch { }
                _listener = null;
            }
        }
    }

    /// <summary>
    /// Returns immediately so the listener can accept further connections; each socket is served by
    /// its own task.
    /// </summary>
    private void OnConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
    {
        var socket = args.Socket;
        // Captured at accept time; a restart later creates a new _cts that this session will not
        // observe.
        var ct = _cts?.Token ?? CancellationToken.None;
        _ = HandleClientSocketAsync(socket, ct);
    }

    /// <summary>
    /// Owns the session end to end: registers it, runs it until the peer closes or the token
    /// cancels, then removes and disposes it.
    /// </summary>
    private async Task HandleClientSocketAsync(StreamSocket socket, CancellationToken ct)
    {
        var session = new BtClientSession(socket, _stateProvider);
        // Registered before the handshake, so ConnectedClients lists peers that have not yet sent
        // a Hello.
        _sessions[session.SessionId] = session;

        try
        {
            await session.RunAsync(
                onHandshakeComplete: () => ClientConnected?.Invoke(session),
                onButtonCommand: cmd => ButtonCommandReceived?.Invoke(session, cmd),
                onShutdownRequested: () => ShutdownRequested?.Invoke(session),
                ct: ct).ConfigureAwait(false);
        }
        catch
        {
            // Session disconnected or ended.
        }
        finally
        {
            // ClientDisconnected is raised even for sessions whose handshake never completed and
            // which therefore never raised ClientConnected.
            if (_sessions.TryRemove(session.SessionId, out _))
            {
                ClientDisconnected?.Invoke(session);
            }
            session.Dispose();
        }
    }

    /// <summary>
    /// Per-socket session: a read loop parses frames and replies under _writeLock, while a send
    /// loop forwards the newest telemetry payload once the handshake is done.
    /// </summary>
    private sealed class BtClientSession : IClientSession, IDisposable
    {
        private readonly StreamSocket _socket;
        private readonly DataReader _reader;
        private readonly DataWriter _writer;
        private readonly Func<(string ActiveSimId, bool SessionActive, uint TsMs)> _stateProvider;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly StreamFrameReader _frameReader = new(1024 * 4);
        /// <summary>
        /// Capacity 1 with DropOldest keeps only the newest payload and never blocks producers; a
        /// slow link skips frames instead of queueing them.
        /// </summary>
        private readonly Channel<byte[]> _channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });
        /// <summary>
        /// Set by the first accepted Hello; gates telemetry output and button and shutdown
        /// commands.
        /// </summary>
        private bool _handshakeDone;
        /// <summary>
        /// Shared sequence counter, incremented with Interlocked because the read loop and external
        /// SendControlAsync callers can both draw from it.
        /// </summary>
        private uint _seq;
        private int _sentCount;
        /// <summary>
        /// Start of the current rate-measurement window, in TickCount64 milliseconds.
        /// </summary>
        private long _hzWindowStartMs = Environment.TickCount64;

        public string ClientName { get; private set; } = "Bluetooth Device";
        public TelemetryGroupMask RequestedGroups { get; private set; } = TelemetryGroupMask.All;

        public BtClientSession(StreamSocket socket, Func<(string ActiveSimId, bool SessionActive, uint TsMs)> stateProvider)
        {
            _socket = socket;
            _stateProvider = stateProvider;
            _reader = new DataReader(socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
            _writer = new DataWriter(socket.OutputStream);
            // Takes the first 6 hex characters of a new GUID, giving ids such as "bt_" followed by
            // six characters, nine in all.
            SessionId = "bt_" + Guid.NewGuid().ToString("N")[..6];
            RemoteEndpoint = socket.Information.RemoteHostName?.DisplayName ?? "Bluetooth Peer";
        }

        public string SessionId { get; }
        public string RemoteEndpoint { get; }
        public string TransportType => "bt_rfcomm";
        public string ActiveTransport => "bt_rfcomm";
        public int TargetRateHz => 30;
        public double CurrentHz { get; private set; }
        public double RttMs { get; private set; }
        public ChannelWriter<byte[]> TelemetryChannel => _channel.Writer;

        /// <summary>
        /// Runs until the peer closes (a zero-byte load), the token cancels, or a read or frame
        /// handler throws; exceptions reach the caller after cleanup.
        /// </summary>
        public async Task RunAsync(
            Action onHandshakeComplete,
            Action<ButtonCommandMessage> onButtonCommand,
            Action onShutdownRequested,
            CancellationToken ct)
        {
            // The linked source lets the finally block stop the send loop without cancelling the
            // server-wide token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Background task to consume telemetry from channel and send to socket
            var sendTask = Task.Run(() => SendLoopAsync(linked.Token), linked.Token);

            try
            {
                while (!linked.IsCancellationRequested)
                {
                    // With Partial input options the load completes as soon as any bytes arrive,
                    // up to 4096.
                    uint bytesRead = await _reader.LoadAsync(4096).AsTask(linked.Token).ConfigureAwait(false);
                    // Zero bytes from a partial load means the remote side closed the stream.
                    if (bytesRead == 0)
                    {
                        break;
                    }

                    var bytes = new byte[bytesRead];
                    _reader.ReadBytes(bytes);
                    _frameReader.Append(bytes);

                    // One read can hold several frames or only part of one; the frame reader keeps
                    // the partial remainder for the next pass.
                    while (_frameReader.TryReadNextFrame(out var rawFrame))
                    {
                        await ProcessFrameAsync(rawFrame, onHandshakeComplete, onButtonCommand, onShutdownRequested, linked.Token).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Completing the channel ends ReadAllAsync in the send loop and makes later
                // producer writes fail instead of piling up.
                _channel.Writer.TryComplete();
                await linked.CancelAsync().ConfigureAwait(false);
                try { await sendTask.ConfigureAwait(false); } catch { }
            }
        }

        /// <summary>
        /// Payloads that arrive before the handshake are read and discarded, not held for later.
        /// </summary>
        private async Task SendLoopAsync(CancellationToken ct)
        {
            // One reusable buffer sized for the largest telemetry frame plus stream framing;
            // WriteFramed returns how much of it is used.
            var framed = new byte[ProtocolConstants.MaxTelemetryFrameSize + ProtocolConstants.StreamFramingOverhead];
            await foreach (var binaryPayload in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                if (!_handshakeDone) continue;

                int framedLen = StreamFramer.WriteFramed(binaryPayload, framed);
                await _writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // The range expression copies the used part into a new array before it is
                    // handed to the writer.
                    _writer.WriteBytes(framed[..framedLen]);
                    await _writer.StoreAsync().AsTask(ct).ConfigureAwait(false);
                    RecordSentFrame();
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }

        /// <summary>
        /// Public entry used both by the session's handshake replies and by outside callers; every
        /// frame goes through the same write lock.
        /// </summary>
        public async ValueTask SendControlAsync(ControlMessage message, CancellationToken ct = default)
        {
            var payload = ControlMessageSerializer.SerializeUtf8(message);
            await WriteRawFrameAsync(MsgType.JsonControl, Interlocked.Increment(ref _seq), _stateProvider().TsMs, payload, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Frames whose header cannot be read, and message types other than Ping and JsonControl,
        /// are dropped without a reply.
        /// </summary>
        private async Task ProcessFrameAsync(
            ReadOnlyMemory<byte> rawFrame,
            Action onHandshakeComplete,
            Action<ButtonCommandMessage> onButtonCommand,
            Action onShutdownRequested,
            CancellationToken ct)
        {
            if (BinaryFrameCodec.TryReadHeader(rawFrame.Span, out var header))
            {
                uint tsMs = _stateProvider().TsMs;
                switch (header.MsgType)
                {
                    case MsgType.Ping:
                        // Binary-level ping: answered with a Pong frame with an empty payload,
                        // separate from the JSON PingMessage handled below.
                        await WriteRawFrameAsync(MsgType.Pong, Interlocked.Increment(ref _seq), tsMs, ReadOnlyMemory<byte>.Empty, ct).ConfigureAwait(false);
                        break;
                    case MsgType.JsonControl:
                        // The JSON body starts right after the fixed header.
                        var msg = ControlMessageSerializer.Deserialize(rawFrame.Span[ProtocolConstants.HeaderSize..]);
                        await HandleControlAsync(msg, onHandshakeComplete, onButtonCommand, onShutdownRequested, ct).ConfigureAwait(false);
                        break;
                }
            }
        }

        /// <summary>
        /// Button and shutdown messages fall through the switch and are ignored until the handshake
        /// is done.
        /// </summary>
        private async Task HandleControlAsync(
            ControlMessage msg,
            Action onHandshakeComplete,
            Action<ButtonCommandMessage> onButtonCommand,
            Action onShutdownRequested,
            CancellationToken ct)
        {
            uint tsMs = _stateProvider().TsMs;
            switch (msg)
            {
                case HelloMessage hello:
                    // On a version mismatch the error is sent but the connection stays open and
                    // the handshake stays incomplete, so the client may send another Hello.
                    if (hello.ProtocolVersion != ProtocolConstants.ProtocolVersion)
                    {
                        await SendControlAsync(new ErrorMessage
                        {
                            Seq = Interlocked.Increment(ref _seq),
                            TsMs = tsMs,
                            Code = "PROTOCOL_VERSION_MISMATCH",
                            Message = $"Unsupported protocol version {hello.ProtocolVersion}. Expected 1.",
                            Recoverable = false
                        }, ct).ConfigureAwait(false);
                        break;
                    }

                    ClientName = string.IsNullOrWhiteSpace(hello.ClientName) ? "Bluetooth Device" : hello.ClientName!;
                    // Masking with All clears any bits the server does not define.
                    RequestedGroups = (TelemetryGroupMask)hello.RequestedGroups & TelemetryGroupMask.All;
                    var (_, sessionActive, _) = _stateProvider();

                    await SendControlAsync(new WelcomeMessage
                    {
                        Seq = Interlocked.Increment(ref _seq),
                        TsMs = tsMs,
                        ProtocolVersion = ProtocolConstants.ProtocolVersion,
                        BridgeVersion = typeof(BluetoothRfcommServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
                        HostName = Environment.MachineName,
                        ActiveTransport = "bt_rfcomm",
                        UdpPort = 0,
                        SupportedGroups = (uint)TelemetryGroupMask.All,
                        MaxRateHz = 30,
                        SessionActive = sessionActive
                    }, ct).ConfigureAwait(false);

                    // A repeated Hello gets another Welcome but raises onHandshakeComplete only
                    // the first time.
                    if (!_handshakeDone)
                    {
                        _handshakeDone = true;
                        onHandshakeComplete();
                    }
                    break;

                case PingMessage ping:
                    await SendControlAsync(new PongMessage
                    {
                        Seq = Interlocked.Increment(ref _seq),
                        TsMs = tsMs,
                        Nonce = ping.Nonce,
                        ServerTsMs = tsMs,
                        ActiveTransport = "bt_rfcomm"
                    }, ct).ConfigureAwait(false);
                    break;

                case ButtonCommandMessage btnCmd when _handshakeDone:
                    onButtonCommand(btnCmd);
                    break;

                case ShutdownBridgeMessage when _handshakeDone:
                    onShutdownRequested();
                    break;
            }
        }

        /// <summary>
        /// Builds header plus payload, wraps it in stream framing, and writes it under the lock so
        /// it never interleaves with telemetry frames.
        /// </summary>
        private async Task WriteRawFrameAsync(MsgType msgType, uint seq, uint tsMs, ReadOnlyMemory<byte> payload, CancellationToken ct)
        {
            var rawFrame = new byte[ProtocolConstants.HeaderSize + payload.Length];
            BinaryFrameCodec.WriteControlFrame(rawFrame, msgType, seq, tsMs, payload.Span);
            var framed = StreamFramer.FrameToNewArray(rawFrame);

            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _writer.WriteBytes(framed);
                await _writer.StoreAsync().AsTask(ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Called only from the send loop under the write lock, so the counters are updated by one
        /// writer at a time.
        /// </summary>
        private void RecordSentFrame()
        {
            _sentCount++;
            long now = Environment.TickCount64;
            long elapsed = now - _hzWindowStartMs;
            if (elapsed >= 1000)
            {
                // Example: 45 frames sent when 1500 ms have elapsed gives 45 × 1000 / 1500 = 30.0
                // Hz, after which the window restarts from now.
                CurrentHz = Math.Round((_sentCount * 1000.0) / elapsed, 1);
                _sentCount = 0;
                _hzWindowStartMs = now;
            }
        }

        /// <summary>
        /// Can be reached from both StopAsync and the session's own cleanup; each step tolerates an
        /// earlier disposal.
        /// </summary>
        public void Dispose()
        {
            _channel.Writer.TryComplete();
            try { _reader.Dispose(); } catch { }
            try { _writer.Dispose(); } catch { }
            try { _socket.Dispose(); } catch { }
            _writeLock.Dispose();
        }
    }
}
