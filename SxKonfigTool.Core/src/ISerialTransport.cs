/*
 * Hides a serial connection behind a small async API. It is opened with a port name and line
 * settings, then written to. Incoming bytes and failures are reported through events.
 */
using SxKonfigTool.Core.Interfaces;

namespace SxKonfigTool.Core;

public interface ISerialTransport : IAsyncDisposable
{
    bool IsOpen { get; }

    event EventHandler<SerialBytesReceivedEventArgs>? DataReceived;

    event EventHandler<Exception>? TransportError;

    Task OpenAsync(
        string portName,
        SerialLineConfiguration settings,
        CancellationToken cancellationToken = default);

    Task CloseAsync(CancellationToken cancellationToken = default);

    Task WriteAsync(
        ReadOnlyMemory<byte> data,
        CancellationToken cancellationToken = default);
}
