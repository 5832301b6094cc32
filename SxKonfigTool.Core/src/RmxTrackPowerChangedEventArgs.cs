/*
 * Event data with one read-only flag, IsEnabled, fixed by the constructor.
 */
namespace SxKonfigTool.Core;

public sealed class RmxTrackPowerChangedEventArgs : EventArgs
{
    public RmxTrackPowerChangedEventArgs(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    public bool IsEnabled { get; }
}
