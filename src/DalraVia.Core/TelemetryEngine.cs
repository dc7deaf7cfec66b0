using System.Diagnostics;
using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// Active bridge operating mode.
/// </summary>
public enum BridgeMode
{
    /// <summary>
    /// Keeps the current real adapter while IsAvailable holds, and otherwise looks for a running
    /// sim.
    /// </summary>
    AutoDetect,
    /// <summary>
    /// Both mock modes return their adapter on every tick without checking IsAvailable or the
    /// process watcher.
    /// </summary>
    MockHighwayTruck,
    MockGt3Race
}

/// <summary>
/// Orchestrates the core telemetry loop. Polls the active game adapter at 30 Hz,
/// multiplexes live groups (race lap, truck nav, core drivetrain, temps/fluids, 10 Hz tires), and serializes/broadcasts
/// responsive binary packets to all active LAN clients on adaptive timing boundaries.
/// </summary>
public sealed class TelemetryEngine : IAsyncDisposable
{
    private readonly IReadOnlyList<IGameAdapter> _realAdapters;
    private readonly IGameAdapter _mockTruckAdapter;
    private readonly IGameAdapter _mockRaceAdapter;
    private readonly IReadOnlyList<ITransportServer> _transports;
    private readonly InputInjector _inputInjector;
    private readonly ProcessWatcher _processWatcher;

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Reused every tick. Payloads are copied out with ToArray before queuing, so overwriting this
    /// buffer on the next tick cannot change a frame still waiting in a client channel.
    /// </summary>
    private readonly byte[] _scratchFullRate = new byte[ProtocolConstants.MaxTelemetryFrameSize]; // Binary packet serialization scratch buffer
    private readonly byte[] _scratch30Hz = new byte[ProtocolConstants.MaxTelemetryFrameSize];
    
    private BridgeMode _mode = BridgeMode.AutoDetect;
    private IGameAdapter? _activeAdapter;
    private TelemetrySnapshot _latestSnapshot;
    private bool _sessionActive = false;
    /// <summary>
    /// Separate counters let each frame stream number its own frames. The low-rate counter only
    /// advances on ticks where a low-rate client is served.
    /// </summary>
    private uint _sequenceFullRate = 0;
    private uint _sequence30Hz = 0;
    private long _tickCounter = 0;
    /// <summary>
    /// Groups sent since the last downgraded frame. They are merged into the frame for clients
    /// targeting 30 Hz or less.
    /// </summary>
    private TelemetryGroupMask _pendingLowRateGroups = TelemetryGroupMask.None;

    // Hz measurement
    private double _measuredHz = 0.0;
    private long _hzWindowStartMs = 0;
    private int _hzFrameCount = 0;

    private CancellationTokenSource? _cts = null;
    private Task? _loopTask = null;

    public TelemetryEngine(
        IReadOnlyList<IGameAdapter> realAdapters,
        IGameAdapter mockTruckAdapter,
        IGameAdapter mockRaceAdapter,
        IReadOnlyList<ITransportServer> transports,
        InputInjector inputInjector,
        ProcessWatcher processWatcher)
    {
        _realAdapters = realAdapters;
        _mockTruckAdapter = mockTruckAdapter;
        _mockRaceAdapter = mockRaceAdapter;
        _transports = transports;
        _inputInjector = inputInjector;
        _processWatcher = processWatcher;

        foreach (var transport in _transports)
        {
            transport.ClientConnected += OnClientConnected;
            transport.ButtonCommandReceived += OnButtonCommandReceived;
            transport.ShutdownRequested += OnShutdownRequested;
        }
    }

    public BridgeMode Mode
    {
        get => _mode;
        set => _mode = value;
    }

    public InputInjector InputInjector => _inputInjector;

    /// <summary>
    /// The elapsed count is truncated to uint, so this wraps to zero after 2^32 ms, about 49.7 days
    /// of uptime.
    /// </summary>
    public uint CurrentTimestampMs => (uint)_clock.ElapsedMilliseconds;

    public bool IsSessionActive => _sessionActive;
    public string ActiveSimId => _activeAdapter?.Id ?? "none";
    public string ActiveSimName => _activeAdapter?.DisplayName ?? "Waiting for Sim";
    public double MeasuredHz => _measuredHz;

    public event Action<BridgeStatusSnapshot>? StatusUpdated;
    public event Action<string>? LogMessage;
    public event Action? BridgeShutdownRequested;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second call while the loop exists does nothing. StopAsync clears the task so the
        // engine can be started again.
        if (_loopTask != null) return;

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _hzWindowStartMs = _clock.ElapsedMilliseconds;

        foreach (var transport in _transports)
        {
            try
            {
                await transport.StartAsync(_cts.Token).ConfigureAwait(false);
                Log($"Transport started: {transport.Name} ({transport.StatusText})");
            }
            catch (Exception ex)
            {
                // A transport that fails to start is logged and skipped, and the loop still runs
                // for the rest.
                Log($"Transport {transport.Name} failed to start: {ex.Message}");
            }
        }

        _loopTask = Task.Run(() => RunLoopAsync(_cts.Token), _cts.Token);
    }

    public async Task StopAsync()
    {
        if (_cts == null) return;

        // Cancel first so the loop ends before the transports stop. Otherwise a tick could
        // enumerate clients of a stopped transport.
        await _cts.CancelAsync().ConfigureAwait(false);

        if (_loopTask != null)
        {
            try
            {
                // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which
                // is the normal way the loop ends.
                await _loopTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            _loopTask = null;
        }

        foreach (var transport in _transports)
        {
            try
            {
                // Stop failures are swallowed so one transport cannot leave the others running.
                await transport.StopAsync().ConfigureAwait(false);
            }
            catch { }
        }

        _cts.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Called from the loop every 6th tick, which is 5 Hz at 30 Hz, and also by external callers.
    /// </summary>
    public BridgeStatusSnapshot GetStatusSnapshot()
    {
        var clientList = new List<ClientDiagnosticInfo>();
        foreach (var t in _transports)
        {
            foreach (var c in t.ConnectedClients)
            {
                clientList.Add(new ClientDiagnosticInfo(
                    c.SessionId,
                    c.ClientName,
                    c.RemoteEndpoint,
                    c.ActiveTransport,
                    c.TargetRateHz,
                    c.CurrentHz,
                    c.RttMs
                ));
            }
        }

        return new BridgeStatusSnapshot(
            _sessionActive,
            ActiveSimId,
            ActiveSimName,
            _measuredHz,
            _latestSnapshot,
            clientList
        );
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // 30 Hz fixed target with PeriodicTimer (cannot overlap executions)
        using var timer = new PeriodicTimer(TimeSpan.FromTicks(333333));

        // 333333 ticks is 33.3333 ms, about 30 periods per second. PeriodicTimer coalesces missed
        // periods into one tick, so _tickCounter counts passes rather than elapsed periods, and
        // slow passes thin out every slice.
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            long currentTick = _tickCounter++;
            uint nowMs = CurrentTimestampMs;

            // Auto-detect / select adapter
            var newAdapter = SelectAdapter();
            // Going to or from null also counts as a switch. A sim that disappears and returns
            // gets its meta and geometry resent, and its next packet carries every group.
            bool adapterSwitched = newAdapter != _activeAdapter;
            _activeAdapter = newAdapter;

            // Poll adapter
            bool pollSuccess = false;
            bool metaChanged = adapterSwitched;
            bool geomChanged = adapterSwitched;

            if (newAdapter != null)
            {
                // The adapter's change flags are ORed into the switch flags and only acted on when
                // this returns true.
                pollSuccess = newAdapter.TryPoll(nowMs, ref _latestSnapshot, out bool adapterMetaChanged, out bool adapterGeomChanged);
                metaChanged |= adapterMetaChanged;
                geomChanged |= adapterGeomChanged;
            }

            // With no adapter this stays false, which IsSessionActive and the status report as
            // idle.
            _sessionActive = pollSuccess;

            // Broadcast control messages (Meta & Geometry) if specific sim session or seed arrived
            if (pollSuccess && newAdapter != null)
            {
                if (metaChanged && newAdapter.CurrentSessionMeta != null)
                {
                    BroadcastControl(EnrichSessionMeta(newAdapter.CurrentSessionMeta, nowMs));
                }

                if (geomChanged && newAdapter.CurrentTrackGeometry != null)
                {
                    BroadcastControl(newAdapter.CurrentTrackGeometry with { TsMs = nowMs });
                }

                // Select the live groups for this tick and accumulate them for low-rate clients
                var supported = newAdapter.SupportedGroups & TelemetryGroupMask.All;
                // After the first tick: tick 1 sends RaceLap only, tick 2 adds CoreDrivetrain, tick
                // 3 adds TruckNav, TempsFluids and Tires4, and tick 6 carries all of them. The supported
                // mask then trims each set.
                TelemetryGroupMask tickGroups = TelemetryGroupMask.RaceLap;

                // Full refresh on the first tick or after a sim switch; staggered slices otherwise
                if (currentTick == 0 || adapterSwitched)
                {
                    tickGroups = TelemetryGroupMask.All;
                }
                else
                {
                    if ((currentTick % 2) == 0) // 15 Hz core drivetrain slice
                        tickGroups |= TelemetryGroupMask.CoreDrivetrain;
                    
                    if ((currentTick % 3) == 0) // 10 Hz truck nav / temps / tires slices
                        tickGroups |= (TelemetryGroupMask.TruckNav | TelemetryGroupMask.TempsFluids | TelemetryGroupMask.Tires4);
                }

                var activeGroups = supported & tickGroups;
                // If the sim supports none of this tick's groups, fall back to RaceLap. The
                // result can still be None when RaceLap is unsupported.
                if (activeGroups == TelemetryGroupMask.None)
                {
                    activeGroups = supported & TelemetryGroupMask.RaceLap; // Fallback minimal
                }

                _pendingLowRateGroups |= activeGroups;

                // Serialize a single optimized binary telemetry packet per tick & push to clients respecting per-client rate targets
                if (HasConnectedClients())
                {
                    // Full-rate packet
                    uint seqFullRate = ++_sequenceFullRate;
                    // Written on every tick with clients, even if only low-rate clients take a
                    // frame, so seqFullRate advances once per such tick.
                    int lenFullRate = BinaryFrameCodec.WriteTelemetryFrame(_scratchFullRate, seqFullRate, nowMs, activeGroups, in _latestSnapshot);

                    byte[]? payloadFullRate = null;
                    byte[]? payload30 = null;

                    foreach (var transport in _transports)
                    {
                        foreach (var client in transport.ConnectedClients)
                        {
                            // Targets of 30 Hz or less get the downgraded frame, serialized lazily
                            // at most once per tick.
                            if (client.TargetRateHz <= 30)
                            {
                                if (payload30 == null)
                                {
                                    // RaceLap is always included if supported, on top of
                                    // everything accumulated in _pendingLowRateGroups.
                                    var downgradedGroups = (supported & _pendingLowRateGroups) | (supported & TelemetryGroupMask.RaceLap);
                                    uint seq30 = ++_sequence30Hz;
                                    int len30 = BinaryFrameCodec.WriteTelemetryFrame(_scratch30Hz, seq30, nowMs, downgradedGroups, in _latestSnapshot);
                                    payload30 = _scratch30Hz[0..len30].ToArray();
                                }
                                // TryWrite's result is ignored, so a frame the channel refuses is
                                // dropped for that client only. The same array goes to every
                                // low-rate client, so no reader may modify it.
                                client.TelemetryChannel.TryWrite(payload30);
                            }
                            else
                            {
                                if (payloadFullRate == null)
                                {
                                    // Copied once and shared by every full-rate client.
                                    payloadFullRate = _scratchFullRate[0..lenFullRate].ToArray();
                                }
                                client.TelemetryChannel.TryWrite(payloadFullRate);
                            }
                        }
                    }

                    // Reset accumulated groups after writing the frames
                    _pendingLowRateGroups = TelemetryGroupMask.None;
                }
                else
                {
                    // No connected clients: clear accumulated groups every 2nd tick.
                    if ((currentTick % 2) == 0)
                    {
                        // Cleared on even ticks only, so the first downgraded frame after a client
                        // appears carries groups from at most the last two ticks.
                        _pendingLowRateGroups = TelemetryGroupMask.None;
                    }
                }
            }

            // Measure actual Hz
            _hzFrameCount++;
            long windowElapsed = _clock.ElapsedMilliseconds - _hzWindowStartMs;
            if (windowElapsed >= 500) // 500ms window for smoothed UI readouts
            {
                // Example: 15 passes in a 500 ms window give 15 * 1000 / 500 = 30.0 Hz. Every pass
                // counts, whether or not a poll succeeded.
                _measuredHz = (_hzFrameCount * 1000.0) / windowElapsed;
                _hzFrameCount = 0;
                _hzWindowStartMs = _clock.ElapsedMilliseconds;
            }

            // Push UI status updates every 6th tick to minimize cross-thread pressure
            if ((currentTick % 6) == 0)
            {
                // Handlers run on the loop task and delay the next tick until they return.
                StatusUpdated?.Invoke(GetStatusSnapshot());
            }
        }
    }

    private IGameAdapter? SelectAdapter()
    {
        // In AutoDetect a running real adapter is kept while it stays available, so a second sim
        // never takes over. A mock left active from a mock mode is never kept.
        switch (_mode)
        {
            case BridgeMode.MockHighwayTruck:
                return _mockTruckAdapter;
            case BridgeMode.MockGt3Race:
                return _mockRaceAdapter;
            case BridgeMode.AutoDetect:
            default:
                // Maintain current active session if still running/available and NOT mock
                if (_activeAdapter != null && _activeAdapter != _mockTruckAdapter && _activeAdapter != _mockRaceAdapter && _activeAdapter.IsAvailable)
                {
                    return _activeAdapter;
                }

                // Detect new active sim process
                var detected = _processWatcher.DetectActiveSimId(4000);
                // Id matching ignores case. An id with no available adapter falls through to the
                // first available adapter in list order.
                if (!string.IsNullOrEmpty(detected))
                {
                    foreach (var adapter in _realAdapters)
                    {
                        if (string.Equals(adapter.Id, detected, StringComparison.OrdinalIgnoreCase) && adapter.IsAvailable)
                        {
                            return adapter;
                        }
                    }
                }

                // Fallback to first available real adapter if any
                foreach (var adapter in _realAdapters)
                {
                    if (adapter.IsAvailable)
                    {
                        return adapter;
                    }
                }

                // No sim currently detected: return null to force 0 Hz / Idle state (no ghost simulation)
                return null;
        }
    }

    private bool HasConnectedClients()
    {
        foreach (var t in _transports)
        {
            if (t.ConnectedClients.Count > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Sends to all clients concurrently and returns how many sends completed without throwing.
    /// Returns 0 when no client is connected. Failures never propagate.
    /// </summary>
    public async Task<int> BroadcastControlMessageAsync(ControlMessage message, CancellationToken ct = default)
    {
        var tasks = new List<Task<bool>>();
        foreach (var transport in _transports)
        {
            foreach (var client in transport.ConnectedClients)
            {
                tasks.Add(SendControlSafeAsync(client, message, ct));
            }
        }

        if (tasks.Count == 0) return 0;

        var results = await Task.WhenAll(tasks).ConfigureAwait(false);
        int count = 0;
        foreach (var r in results) if (r) count++;
        return count;
    }

    /// <summary>
    /// Fire-and-forget so the loop never waits on a client. SendControlSafeAsync catches
    /// everything, so the discarded tasks never fault.
    /// </summary>
    private void BroadcastControl(ControlMessage message)
    {
        foreach (var transport in _transports)
        {
            foreach (var client in transport.ConnectedClients)
            {
                _ = SendControlSafeAsync(client, message);
            }
        }
    }

    private void OnClientConnected(IClientSession client)
    {
        Log($"Client connected: {client.ClientName} ({client.ActiveTransport} @ {client.RemoteEndpoint})");
        
        // Immediately synchronize current session context to newly connected client
        var adapter = _activeAdapter;
        // The adapter is read once into a local because the loop task may replace _activeAdapter
        // while this handler runs.
        if (adapter != null)
        {
            uint nowMs = CurrentTimestampMs;
            // Sent whenever the adapter holds meta or geometry, even if no session is active.
            if (adapter.CurrentSessionMeta != null)
            {
                _ = SendControlSafeAsync(client, EnrichSessionMeta(adapter.CurrentSessionMeta, nowMs));
            }

            if (adapter.CurrentTrackGeometry != null)
            {
                _ = SendControlSafeAsync(client, adapter.CurrentTrackGeometry with { TsMs = nowMs });
            }
        }
    }

    private void OnButtonCommandReceived(IClientSession client, ButtonCommandMessage cmd)
    {
        // The event is synchronous, so the command runs detached and the raising transport does
        // not wait for key injection.
        _ = HandleButtonCommandAsync(client, cmd);
    }

    private void OnShutdownRequested(IClientSession client)
    {
        Log($"Remote PC Bridge shutdown requested by {client.ClientName} ({client.RemoteEndpoint})");
        BridgeShutdownRequested?.Invoke();
    }

    private async Task HandleButtonCommandAsync(IClientSession client, ButtonCommandMessage cmd)
    {
        var (allowed, blockReason, failMessage) = await _inputInjector.ExecuteCommandAsync(cmd).ConfigureAwait(false);
        // A rejection without a block reason is neither logged nor answered.
        if (allowed)
        {
            string mappedKey = _inputInjector.TryResolveBinding(cmd.ActionId, out var binding) ? binding.DisplayKey : "?";
            Log($"Button [{cmd.ActionId}] -> Key '{mappedKey}'");
        }
        else if (blockReason != null)
        {
            Log($"Button [{cmd.ActionId}] blocked ({blockReason}): {failMessage}");
            // The error echoes the command's Seq so the client can match it to its press.
            await SendControlSafeAsync(client, new ErrorMessage
            {
                Seq = cmd.Seq,
                TsMs = CurrentTimestampMs,
                Code = blockReason,
                Message = failMessage ?? "Command rejected.",
                Recoverable = true
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any exception, cancellation included, becomes false.
    /// </summary>
    private static async Task<bool> SendControlSafeAsync(IClientSession client, ControlMessage message, CancellationToken ct = default)
    {
        try
        {
            await client.SendControlAsync(message, ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static SessionMetaMessage EnrichSessionMeta(SessionMetaMessage meta, uint nowMs)
    {
        // with copies the record, so the adapter's stored meta keeps its own TsMs and Language.
        // Only a blank Language is filled in.
        return meta with
        {
            TsMs = nowMs,
            Language = string.IsNullOrWhiteSpace(meta.Language) ? DetectGameLanguage(meta.Sim) : meta.Language
        };
    }

    private static string DetectGameLanguage(string? simId)
    {
        try
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var sim = (simId ?? string.Empty).Trim().ToLowerInvariant();
            // Only ets2 and ats have a config path; other sims go straight to the UI culture.
            string? cfgPath = sim switch
            {
                "ets2" => Path.Combine(docs, "Euro Truck Simulator 2", "config.cfg"),
                "ats" => Path.Combine(docs, "American Truck Simulator", "config.cfg"),
                _ => null
            };

            if (cfgPath != null && File.Exists(cfgPath))
            {
                foreach (var line in File.ReadLines(cfgPath))
                {
                    if (!line.Contains("g_lang_set", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The first g_lang_set line mentioning a quoted tr or en prefix wins, with tr
                    // checked first. A g_lang_set line with neither is skipped.
                    if (line.Contains("\"tr", StringComparison.OrdinalIgnoreCase))
                    {
                        return "tr";
                    }

                    if (line.Contains("\"en", StringComparison.OrdinalIgnoreCase))
                    {
                        return "en";
                    }
                }
            }
        }
        catch
        {
            // Best effort only; fall back to the current UI culture below.
        }

        // The result is always tr or en; any other culture maps to en.
        return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant() == "tr"
            ? "tr"
            : "en";
    }

    private void Log(string msg)
    {
        LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first ensures no tick polls an adapter after it is disposed below. Transports
        // are stopped and unsubscribed but not disposed here.
        await StopAsync().ConfigureAwait(false);

        foreach (var transport in _transports)
        {
            transport.ClientConnected -= OnClientConnected;
            transport.ButtonCommandReceived -= OnButtonCommandReceived;
            transport.ShutdownRequested -= OnShutdownRequested;
        }

        foreach (var adapter in _realAdapters)
        {
            adapter.Dispose();
        }
        _mockTruckAdapter.Dispose();
        _mockRaceAdapter.Dispose();
    }
}
