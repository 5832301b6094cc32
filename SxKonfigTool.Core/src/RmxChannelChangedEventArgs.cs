/*
 * Immutable data for a channel change event: channel number, byte value, a validity flag and a
 * local-write flag, set only through the constructor.
 */
namespace SxKonfigTool.Core;

public sealed class RmxChannelChangedEventArgs : EventArgs
{
    public RmxChannelChangedEventArgs(int channel, byte value, bool isValid, bool isLocalWrite)
    {
        Channel = channel;
        Value = value;
        IsValid = isValid;
        IsLocalWrite = isLocalWrite;
    }

    public int Channel { get; }
    public byte Value { get; }
    public bool IsValid { get; }
    public bool IsLocalWrite { get; }
}
