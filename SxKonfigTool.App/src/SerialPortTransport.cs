/*
 * Adapts a System.IO.Ports SerialPort to ISerialTransport. OpenAsync and CloseAsync work
 * synchronously and return completed tasks. The _sync lock guards only the _port reference, while
 * reads and writes run outside it on a captured port. Incoming bytes arrive on SerialPort's event
 * thread and are passed on as chunks through DataReceived. Port errors and listed I/O exceptions
 * go to TransportError. An optional trace callback sees each sent and received chunk.
 */
using System.IO.Ports;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public sealed class SerialPortTransport : ISerialTransport, IAsyncDisposable
{
    /// <summary>
    /// Called with each chunk after it is flushed or read; its exceptions are swallowed in Trace.
    /// </summary>
    private readonly Action<SerialDataDirection, ReadOnlyMemory<byte>>? _trace;
    private SerialPort? _port;
    private readonly object _sync = new();

    public SerialPortTransport(Action<SerialDataDirection, ReadOnlyMemory<byte>>? trace = null)
    {
        _trace = trace;
    }

    public bool IsOpen { get { lock (_sync) return _port?.IsOpen == true; } }
    public event EventHandler<SerialBytesReceivedEventArgs>? DataReceived;
    public event EventHandler<Exception>? TransportError;

    /// <summary>
    /// Cancellation is checked only once, before opening; a second open while the port is open
    /// throws.
    /// </summary>
    public Task OpenAsync(string portName, Core.Interfaces.SerialLineConfiguration settings, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            if (_port?.IsOpen == true) throw new InvalidOperationException("Der serielle Port ist bereits geöffnet.");
            // Mapping: stop bits 2 gives Two and any other value gives One; RtsCts gives
            // RequestToSend and every other handshake mode gives None; an unknown parity throws
            // before handlers are attached. Reads time out after 250 ms, writes after 1000 ms.
            var port = new SerialPort(portName)
            {
                BaudRate = settings.BaudRate,
                DataBits = settings.DataBits,
                Parity = settings.Parity switch
                {
                    Core.Interfaces.SerialParityMode.None => Parity.None,
                    Core.Interfaces.SerialParityMode.Odd => Parity.Odd,
                    Core.Interfaces.SerialParityMode.Even => Parity.Even,
                    _ => throw new ArgumentOutOfRangeException(nameof(settings), settings.Parity, "Nicht unterstützte Parität.")
                },
                StopBits = settings.StopBits == 2 ? StopBits.Two : StopBits.One,
                Handshake = settings.Handshake == Core.Interfaces.SerialHandshakeMode.RtsCts ? Handshake.RequestToSend : Handshake.None,
                ReadTimeout = 250,
                WriteTimeout = 1000,
                DtrEnable = false
            };
            // Handlers are attached before Open so no event raised right after opening is lost.
            port.DataReceived += OnSerialDataReceived;
            port.ErrorReceived += OnSerialErrorReceived;
            try
            {
                port.Open();
                // _port is set only once Open succeeds; on failure the handlers are detached, the
                // port is disposed and the original exception is rethrown.
                _port = port;
            }
            catch
            {
                port.DataReceived -= OnSerialDataReceived;
                port.ErrorReceived -= OnSerialErrorReceived;
                port.Dispose();
                throw;
            }
        }

        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SerialPort? port;
        // Taking and nulling _port under the lock means concurrent or repeated closes handle the
        // port once; later calls find null and do nothing.
        lock (_sync)
        {
            port = _port;
            _port = null;
        }
        if (port != null)
        {
            // Detaching first stops data and error events from reaching subscribers during and
            // after closing.
            port.DataReceived -= OnSerialDataReceived;
            port.ErrorReceived -= OnSerialErrorReceived;
            if (port.IsOpen) port.Close();
            port.Dispose();
        }
        return Task.CompletedTask;
    }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        SerialPort? port;
        lock (_sync)
        {
            if (_port == null || !_port.IsOpen) throw new InvalidOperationException("Der serielle Port ist nicht geöffnet.");
            port = _port;
        }
        await port.BaseStream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Traced only after the flush completes, so data from a failed write is not traced.
        Trace(SerialDataDirection.Sent, data);
    }

    public async ValueTask DisposeAsync() => await CloseAsync().ConfigureAwait(false);

    /// <summary>
    /// Drains every available byte, one fresh array per chunk so subscribers may keep the memory.
    /// Only the three listed exception types become TransportError; others propagate from the event
    /// thread.
    /// </summary>
    private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs args)
    {
        try
        {
            var port = (SerialPort)sender;
            while (port.IsOpen && port.BytesToRead > 0)
            {
                var buffer = new byte[port.BytesToRead];
                int count = port.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    var data = buffer.AsMemory(0, count);
                    Trace(SerialDataDirection.Received, data);
                    DataReceived?.Invoke(this, new SerialBytesReceivedEventArgs(data));
                }
            }
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            TransportError?.Invoke(this, error);
        }
    }

    private void OnSerialErrorReceived(object sender, SerialErrorReceivedEventArgs args)
        => TransportError?.Invoke(this, new IOException($"Serieller Schnittstellenfehler: {args.EventType}."));

    /// <summary>
    /// Swallowing failures keeps the trace callback from interrupting sending or receiving.
    /// </summary>
    private void Trace(SerialDataDirection direction, ReadOnlyMemory<byte> data)
    {
        try { _trace?.Invoke(direction, data); }
        catch { }
    }
}
