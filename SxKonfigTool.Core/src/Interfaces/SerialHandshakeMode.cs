/*
 * Serial flow control choice: none, or hardware handshake over RTS and CTS.
 */
namespace SxKonfigTool.Core.Interfaces;

public enum SerialHandshakeMode
{
    None,
    RtsCts
}
