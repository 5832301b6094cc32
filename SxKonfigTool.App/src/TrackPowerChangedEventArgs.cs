/*
 * Event data carrying the track power state, which may be null.
 */
using System;

namespace SxKonfigTool.App;

public sealed class TrackPowerChangedEventArgs : EventArgs
{
    public TrackPowerChangedEventArgs(bool? isEnabled)
    {
        IsEnabled = isEnabled;
    }

    public bool? IsEnabled { get; }
}
