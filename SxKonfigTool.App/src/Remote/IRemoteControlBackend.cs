/*
 * Defines what the remote server needs from the application: a state snapshot to read and a
 * command to run.
 */
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.App.Remote;

public interface IRemoteControlBackend
{
    Task<RemoteStateSnapshot> GetStateAsync(CancellationToken cancellationToken = default);
    Task<RemoteCommandResult> ExecuteAsync(RemoteCommandRequest command, CancellationToken cancellationToken = default);
}
