/*
 * Byte codes for message kinds, starting at 1, so zero matches no kind.
 */
namespace DalraVia.Protocol;

public enum MsgType : byte
{
    Telemetry = 1,
    JsonControl = 2,
    Ping = 3,
    Pong = 4
}
