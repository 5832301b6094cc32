/*
 * Talks to an RMX-128 interface over a serial transport and keeps a local cache of the 112 RMX1
 * channel values. Bytes from the transport go into an RmxStreamParser, and each packet it finishes
 * is routed by OnPacketReceived. SX_READ updates fill the cache, status packets update the track
 * power state, and error or matching replies finish the one pending request. Requests run one at a
 * time through SendTransactionAsync: a semaphore orders them, and the _sync lock guards the
 * pending transaction and the cache arrays that receive callbacks share with callers. ConnectAsync
 * must succeed before any request, since each request checks that the transport is open.
 */
using System.Buffers;
using SxKonfigTool.Core.Interfaces;
using SxKonfigTool.Core.Protocols;

namespace SxKonfigTool.Core;

/// <summary>
/// Convenience operations for RMX-128 configurations on the automatically assigned RMX1 bus.
/// The RMX-128 has two independent 8-bit buses; bus assignment is not user-configurable. RMX2 is
/// defined by the protocol manual but intentionally remains unimplemented here.
/// </summary>
public sealed class RmxClient : IAsyncDisposable
{
    public const int ChannelCount = 112;
    public const byte Rmx1Bus = 1;

    public event EventHandler<RmxChannelChangedEventArgs>? ChannelChanged;
    public event EventHandler<RmxParserErrorEventArgs>? ProtocolError;
    public event EventHandler<Exception>? ConnectionError;
    public event EventHandler<RmxPacketEventArgs>? UnhandledPacket;
    public event EventHandler<RmxTrackPowerChangedEventArgs>? TrackPowerChanged;

    private readonly ISerialTransport _transport;
    private readonly TimeSpan _responseTimeout;
    /// <summary>
    /// Receives every byte the transport delivers. ParseError is forwarded as ProtocolError, so
    /// callers see framing problems and bad SX_READ messages on one event.
    /// </summary>
    private readonly RmxStreamParser _parser = new();
    private readonly byte[] _channelValues = new byte[ChannelCount];
    /// <summary>
    /// Marks which cached values came from the interface. Values are not cleared on disconnect or
    /// write, only flagged invalid, so ReadCachedChannel must check this flag first.
    /// </summary>
    private readonly bool[] _channelValid = new bool[ChannelCount];
    /// <summary>
    /// Counts interface updates per channel. WriteChannelAsync compares these counts to tell
    /// whether a reply arrived while its write was in flight.
    /// </summary>
    private readonly long[] _channelReceiveVersions = new long[ChannelCount];
    private readonly object _sync = new();
    private readonly SemaphoreSlim _transactionLock = new(1, 1);
    /// <summary>
    /// Holds the one request waiting for a reply, or null. It is set and cleared under _sync.
    /// </summary>
    private PendingTransaction? _pending;
    private bool _disposed;

    public RmxClient(ISerialTransport transport, TimeSpan? responseTimeout = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        // Each request waits 1.5 seconds by default before SendTransactionAsync reports a timeout.
        _responseTimeout = responseTimeout ?? TimeSpan.FromSeconds(1.5);
        _transport.DataReceived += OnDataReceived;
        _transport.TransportError += OnTransportError;
        _parser.PacketReceived += OnPacketReceived;
        _parser.ParseError += (_, args) => ProtocolError?.Invoke(this, args);
    }

    public bool IsConnected => _transport.IsOpen;
    public bool IsInitialized { get; private set; }
    public bool IsRmx1MonitoringEnabled { get; private set; }
    public bool? IsTrackPowerEnabled { get; private set; }

    public async Task ConnectAsync(string portName, CancellationToken cancellationToken = default)
    {
        LegacyGuard.NotDisposed(_disposed, this);
        if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("Ein COM-Port muss ausgewählt sein.", nameof(portName));
        if (IsConnected) throw new InvalidOperationException("Die RMX-Verbindung ist bereits geöffnet.");

        // The serial settings come from a catalog entry. GetRequired's name implies that an
        // unknown key throws instead of returning null.
        await _transport.OpenAsync(
            portName,
            InterfaceCatalog.GetRequired("rautenhaus-rmx952").DefaultSerialConfiguration,
            cancellationToken).ConfigureAwait(false);
        // Initialization and monitoring must both succeed. If either fails, the port is closed
        // again so a half-set-up connection is never left open.
        try
        {
            await InitializeAsync(cancellationToken).ConfigureAwait(false);
            await EnableRmx1MonitoringAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None keeps the cleanup from being cancelled by the same token that
            // may have caused the failure. The original exception is then rethrown.
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// OpenAsync, CloseAsync and Poll are alternative names that forward to ConnectAsync,
    /// DisconnectAsync and ProcessIncomingData.
    /// </summary>
    public Task OpenAsync(string portName, CancellationToken cancellationToken = default) => ConnectAsync(portName, cancellationToken);

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        IsInitialized = false;
        IsRmx1MonitoringEnabled = false;
        IsTrackPowerEnabled = null;
        // Drops any partly received packet, so bytes from the old session cannot join a packet
        // from the next one.
        _parser.Reset();
        lock (_sync)
        {
            // Fails any caller awaiting a reply with an IOException instead of letting it run into
            // the timeout.
            _pending?.Completion.TrySetException(new IOException("RMX-Verbindung wurde getrennt."));
            _pending = null;
            // Marks the cache stale but keeps the values. Reads return null until new SX_READ
            // updates arrive.
            Array.Clear(_channelValid);
        }
        if (_transport.IsOpen) await _transport.CloseAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task CloseAsync(CancellationToken cancellationToken = default) => DisconnectAsync(cancellationToken);

    /// <summary>OPC_INIT (0x03) initializes the interface and immediately returns OPC_OK (0x00).</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await SendTransactionAsync(RmxProtocol.Initialize(), RmxOpcode.Ok, cancellationToken).ConfigureAwait(false);
        IsInitialized = true;
    }

    /// <summary>OPC_MON (0x00) is answered with the two RMX-128 bus bytes and enables RMX1 SX_READ updates.</summary>
    public async Task EnableRmx1MonitoringAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The reply is a Status packet, which OnPacketReceived also decodes into
        // IsTrackPowerEnabled.
        await SendTransactionAsync(RmxProtocol.EnableMonitoring(Rmx1Bus), RmxOpcode.Status, cancellationToken).ConfigureAwait(false);
        IsRmx1MonitoringEnabled = true;
    }

    /// <summary>Queries the current track power state by repeating the RMX1 monitoring request.</summary>
    public async Task RefreshTrackPowerStatusAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Sends the same request as EnableRmx1MonitoringAsync. Its Status reply updates
        // IsTrackPowerEnabled and raises TrackPowerChanged.
        await SendTransactionAsync(RmxProtocol.EnableMonitoring(Rmx1Bus), RmxOpcode.Status, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Switches track power with the mode opcode (0x03): payload 0x00, then 0x80 = on or 0x40 = off; answered by Status.</summary>
    public async Task SetTrackPowerAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Completes only when the Status reply arrives. That same reply sets IsTrackPowerEnabled,
        // so the property reflects the state the interface reports, not the requested one.
        await SendTransactionAsync(RmxProtocol.SetTrackPower(enabled), RmxOpcode.Status, cancellationToken).ConfigureAwait(false);
    }

    public async Task WriteChannelAsync(int channel, byte value, CancellationToken cancellationToken = default)
    {
        ValidateChannel(channel);
        EnsureConnected();
        long receiveVersion;
        // The count is captured before sending. Any SX_READ for this channel that arrives before
        // the OK reply raises it.
        lock (_sync) receiveVersion = _channelReceiveVersions[channel];
        await SendTransactionAsync(RmxProtocol.WriteSx(Rmx1Bus, (byte)channel, value), RmxOpcode.Ok, cancellationToken).ConfigureAwait(false);
        // The cache is never set to the written value. It stays as it was, or becomes invalid
        // until the interface reports the channel.
        InvalidateAfterWriteUnlessValueWasReceived(channel, value, receiveVersion);
    }

    public byte? ReadCachedChannel(int channel)
    {
        ValidateChannel(channel);
        lock (_sync)
        {
            // Returns null while the channel has no value confirmed by the interface since
            // connecting, or since the last write of that channel that no update followed.
            return _channelValid[channel] ? _channelValues[channel] : null;
        }
    }

    public bool IsChannelValid(int channel)
    {
        ValidateChannel(channel);
        lock (_sync) return _channelValid[channel];
    }

    /// <summary>
    /// Read-modify-write on the cached byte. Returns false without sending when the bit already has
    /// the wanted value.
    /// </summary>
    public async Task<bool> WriteBitAsync(int channel, int bit, bool value, CancellationToken cancellationToken = default)
    {
        ValidateChannel(channel);
        ValidateBit(bit);
        byte current;
        lock (_sync)
        {
            // A valid cache value is required. Because a write usually leaves the channel invalid,
            // a second bit write right after the first throws here until the interface reports the
            // channel again.
            if (!_channelValid[channel]) throw new InvalidOperationException($"Kanal {channel} besitzt noch keinen gültigen Cache-Wert.");
            current = _channelValues[channel];
        }
        byte mask = (byte)(1 << bit);
        // Example: cached 0x05, bit 1, value true gives mask 0x02 and updated 0x07, so 0x07 is
        // written. Bit 0 set to true leaves 0x05, and the method returns false.
        byte updated = value ? (byte)(current | mask) : (byte)(current & ~mask);
        if (updated == current) return false;
        await WriteChannelAsync(channel, updated, cancellationToken).ConfigureAwait(false);
        return true;
    }

    public bool? ReadCachedBit(int channel, int bit)
    {
        ValidateBit(bit);
        var value = ReadCachedChannel(channel);
        // Example: cached 0x05 and bit 2 give 0x05 & 0x04 = 0x04, so the result is true. An
        // invalid channel gives null.
        return value.HasValue ? (value.Value & (1 << bit)) != 0 : null;
    }

    public void ProcessIncomingData(ReadOnlySpan<byte> data) => _parser.Feed(data);
    public void Poll(ReadOnlySpan<byte> data) => ProcessIncomingData(data);

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once. The first call disconnects, detaches from the transport
        // events, and disposes the transport and the semaphore.
        if (_disposed) return;
        _disposed = true;
        await DisconnectAsync().ConfigureAwait(false);
        _transport.DataReceived -= OnDataReceived;
        _transport.TransportError -= OnTransportError;
        await _transport.DisposeAsync().ConfigureAwait(false);
        _transactionLock.Dispose();
    }

    private async Task<RmxPacket> SendTransactionAsync(RmxPacket request, RmxOpcode expectedOpcode, CancellationToken cancellationToken)
    {
        // Allows only one outstanding request, because replies carry no request id and are matched
        // only by opcode.
        await _transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        var transaction = new PendingTransaction(expectedOpcode);
        try
        {
            // The pending entry is published before writing, so a reply that arrives while
            // WriteAsync is still running can already find it.
            lock (_sync) _pending = transaction;
            await _transport.WriteAsync(request.Bytes, cancellationToken).ConfigureAwait(false);
            // The wait ends on a matching reply, an RMX error, a transport error or disconnect,
            // the timeout, or cancellation. A timeout is rethrown with the expected opcode and the
            // limit, for example 1500 ms.
            try { return await transaction.Completion.Task.WaitAsync(_responseTimeout, cancellationToken).ConfigureAwait(false); }
            catch (TimeoutException) { throw new TimeoutException($"Keine RMX-Antwort mit Opcode 0x{(byte)expectedOpcode:X2} innerhalb von {_responseTimeout.TotalMilliseconds:0} ms."); }
        }
        finally
        {
            // Clears the slot only if it still holds this transaction, so a slot already emptied
            // by DisconnectAsync stays as it is.
            lock (_sync) if (ReferenceEquals(_pending, transaction)) _pending = null;
            _transactionLock.Release();
        }
    }

    private void OnDataReceived(object? sender, SerialBytesReceivedEventArgs args) => ProcessIncomingData(args.Data.Span);
    private void OnTransportError(object? sender, Exception error)
    {
        // Fails the waiting request with the transport's own exception, and also raises
        // ConnectionError for listeners.
        lock (_sync) _pending?.Completion.TrySetException(error);
        ConnectionError?.Invoke(this, error);
    }

    private void OnPacketReceived(object? sender, RmxPacketEventArgs args)
    {
        var packet = args.Packet;
        // SX_READ updates never complete a transaction. They only feed the channel cache.
        if (packet.Opcode == RmxOpcode.ReadSx)
        {
            ProcessReadSx(packet);
            return;
        }
        // Status packets update track power whether or not they were requested. The packet then
        // falls through, so it can still complete a pending request that expects Status.
        if (RmxProtocol.TryDecodeStatus(packet, out bool enabled))
        {
            IsTrackPowerEnabled = enabled;
            TrackPowerChanged?.Invoke(this, new RmxTrackPowerChangedEventArgs(enabled));
        }

        PendingTransaction? pending;
        lock (_sync) pending = _pending;
        if (packet.Opcode == RmxOpcode.Error)
        {
            // An error packet without payload gets code 0, which CreateRmxError reports as an
            // unknown error.
            byte code = packet.Payload.Length > 0 ? packet.Payload.Span[0] : (byte)0;
            var error = CreateRmxError(code);
            // An error is assigned to the waiting request regardless of which opcode that request
            // expects. Without a waiting request it goes to ConnectionError.
            if (pending is not null) pending.Completion.TrySetException(error);
            else ConnectionError?.Invoke(this, error);
            return;
        }
        // A packet whose opcode matches neither the pending request nor any case above is passed
        // on through UnhandledPacket.
        if (pending is not null && packet.Opcode == pending.ExpectedOpcode)
        {
            pending.Completion.TrySetResult(packet);
            return;
        }
        UnhandledPacket?.Invoke(this, args);
    }

    private void ProcessReadSx(RmxPacket packet)
    {
        // Updates that fail to decode, or that belong to any bus other than RMX1, are reported as
        // protocol errors and leave the cache unchanged.
        if (!RmxProtocol.TryDecodeSxUpdate(packet, out byte bus, out byte address, out byte value) || bus != Rmx1Bus)
        {
            ProtocolError?.Invoke(this, new RmxParserErrorEventArgs("Ungültige oder nicht zu RMX1 gehörende OPC_READSX-Meldung ignoriert."));
            return;
        }
        UpdateChannelFromInterface(address, value);
    }

    private void UpdateChannelFromInterface(int channel, byte value)
    {
        lock (_sync)
        {
            _channelValues[channel] = value;
            _channelValid[channel] = true;
            // Raising the count tells a write in progress on this channel that the interface has
            // reported a value, so its invalidation is skipped.
            _channelReceiveVersions[channel]++;
        }
        ChannelChanged?.Invoke(this, new RmxChannelChangedEventArgs(channel, value, isValid: true, isLocalWrite: false));
    }

    private void InvalidateAfterWriteUnlessValueWasReceived(int channel, byte writtenValue, long receiveVersionBeforeWrite)
    {
        lock (_sync)
        {
            // If an update arrived during the write, the cache already holds a confirmed value and
            // is left valid, and no event is raised.
            if (_channelReceiveVersions[channel] != receiveVersionBeforeWrite) return;
            _channelValid[channel] = false;
        }
        // The event carries the written value but marks it invalid, telling listeners that a local
        // write is not yet confirmed.
        ChannelChanged?.Invoke(this, new RmxChannelChangedEventArgs(channel, writtenValue, isValid: false, isLocalWrite: true));
    }

    private void EnsureConnected() { if (!IsConnected) throw new InvalidOperationException("Keine RMX-Verbindung geöffnet."); }
    private static void ValidateChannel(int channel) { if (channel is < 0 or >= ChannelCount) throw new ArgumentOutOfRangeException(nameof(channel), channel, "RMX1-Kanal muss zwischen 0 und 111 liegen."); }
    private static void ValidateBit(int bit) { if (bit is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(bit), bit, "Bit muss zwischen 0 und 7 liegen."); }

    private static RmxProtocolException CreateRmxError(byte code)
    {
        string message = code switch
        {
            0x01 => "unbekannter Opcode",
            0x02 => "kein RMX-Kanal",
            0x03 => "Lok nicht in Datenbank",
            0x04 => "Eingabefehler",
            0x05 => "falscher Modus",
            0x06 => "RMX-Anfrage bei ausgeschalteter Zentrale",
            0x07 => "Lokdatenbank voll",
            0x08 => "alle Kanäle belegt",
            0x0F => "XOR-Prüfsummenfehler",
            _ => "unbekannter Fehler",
        };
        return new RmxProtocolException($"RMX-Fehler 0x{code:X2}: {message}.", code);
    }

    /// <summary>
    /// Pairs the opcode that counts as the answer with the completion the requester awaits.
    /// </summary>
    private sealed record PendingTransaction(RmxOpcode ExpectedOpcode)
    {
        /// <summary>
        /// Asynchronous continuations keep the awaiting caller from running inline inside the
        /// receive path, for example inside the _sync lock in OnTransportError.
        /// </summary>
        public TaskCompletionSource<RmxPacket> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
