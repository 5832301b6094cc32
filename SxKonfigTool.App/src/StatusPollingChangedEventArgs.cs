/*
 * Event data telling whether status polling is healthy, optionally with an exception.
 */
using System;

namespace SxKonfigTool.App;

public sealed class StatusPollingChangedEventArgs : EventArgs
{
    public StatusPollingChangedEventArgs(bool isHealthy, Exception? error = null)
    {
        IsHealthy = isHealthy;
        Error = error;
    }

    public bool IsHealthy { get; }
    public Exception? Error { get; }
}
