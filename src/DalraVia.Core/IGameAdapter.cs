using DalraVia.Protocol;

namespace DalraVia.Core;

/// <summary>
/// Contract for game/sim telemetry adapters. Polls the game's telemetry, updates the
/// snapshot, and emits session meta / track geometry only on change.
/// </summary>
public interface IGameAdapter : IDisposable
{
    string Id { get; }
    string DisplayName { get; }
    /// <summary>
    /// Checked every AutoDetect tick; when it turns false, the engine picks another adapter.
    /// </summary>
    bool IsAvailable { get; }
    /// <summary>
    /// The engine masks this with All, so other bits are never sent.
    /// </summary>
    TelemetryGroupMask SupportedGroups { get; }
    /// <summary>
    /// Read only after a successful poll, and again when a client connects.
    /// </summary>
    SessionMetaMessage? CurrentSessionMeta { get; }
    TrackGeometryMessage? CurrentTrackGeometry { get; }

    /// <summary>
    /// Polls the game's telemetry and updates the snapshot.
    /// Returns true if game is running and telemetry is active; false if game is closed / no session.
    /// </summary>
    bool TryPoll(uint timestampMs, ref TelemetrySnapshot snapshot, out bool sessionMetaChanged, out bool trackGeometryChanged);
}
