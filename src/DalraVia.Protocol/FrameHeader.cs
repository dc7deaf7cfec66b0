/*
 * Models the fields of the 16-byte frame header and offers factories that fill in the magic bytes
 * and protocol version from ProtocolConstants. Telemetry headers carry a group mask and control
 * headers get none. IsValidMagicAndVersion lets readers reject headers whose magic bytes or
 * version differ.
 */
using System.Buffers.Binary;

namespace DalraVia.Protocol;

/// <summary>
/// Canonical 16-byte frame header.
/// </summary>
public readonly record struct FrameHeader(
    byte Magic0,
    byte Magic1,
    byte Version,
    MsgType MsgType,
    uint Sequence,
    uint TimestampMs,
    TelemetryGroupMask GroupMask)
{
    public bool IsValidMagicAndVersion =>
        Magic0 == ProtocolConstants.Magic0
        && Magic1 == ProtocolConstants.Magic1
        && Version == ProtocolConstants.ProtocolVersion;

    /// <summary>
    /// Bits outside TelemetryGroupMask.All are cleared here, so a header made by this factory names
    /// only known groups.
    /// </summary>
    public static FrameHeader CreateTelemetry(
        uint sequence,
        uint timestampMs,
        TelemetryGroupMask groupMask) =>
        new(
            ProtocolConstants.Magic0,
            ProtocolConstants.Magic1,
            ProtocolConstants.ProtocolVersion,
            MsgType.Telemetry,
            sequence,
            timestampMs,
            groupMask & TelemetryGroupMask.All);

    /// <summary>
    /// The group mask is set to None for every control message type passed in.
    /// </summary>
    public static FrameHeader CreateControl(MsgType msgType, uint sequence, uint timestampMs) =>
        new(
            ProtocolConstants.Magic0,
            ProtocolConstants.Magic1,
            ProtocolConstants.ProtocolVersion,
            msgType,
            sequence,
            timestampMs,
            TelemetryGroupMask.None);
}
