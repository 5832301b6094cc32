/*
 * Event data carrying a block of received serial bytes as read-only memory.
 */
namespace SxKonfigTool.Core;

public sealed class SerialBytesReceivedEventArgs : EventArgs
{
    public SerialBytesReceivedEventArgs(ReadOnlyMemory<byte> data)
    {
        Data = data;
    }

    public ReadOnlyMemory<byte> Data { get; }
}
