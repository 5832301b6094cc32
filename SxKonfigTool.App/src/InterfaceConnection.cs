/*
 * Connects to a Selectrix bus interface over a serial line and gives the app one protocol-neutral
 * API for track power, SX byte and bit access, bus snapshots, SX2 slot lists and decoder parameter
 * programming. Each public operation holds `_operationLock` for its whole command sequence. Inside
 * it, `ExecuteAsync` or the ZS2 helpers hold `_transactionLock` for each single request and its
 * reply. Incoming bytes reach `OnDataReceived` and either fill the one pending reply or feed the
 * ZS2 parser, whose address events fill `_zs2Cache` and complete waiting power and write requests.
 * RMX is handled through its own client and its cached channels. Other interfaces that support
 * track power are polled once per second in the background.
 */
using System.Collections.Concurrent;
using SxKonfigTool.Core;
using SxKonfigTool.Core.Decoders;
using SxKonfigTool.Core.Interfaces;
using SxKonfigTool.Core.Protocols;

namespace SxKonfigTool.App;

public sealed class InterfaceConnection : IAsyncDisposable
{
    private readonly InterfaceProfile _profile;
    /// <summary>
    /// Fixed in the constructor: the profile's serial settings, or 8N1 without handshake, always
    /// with the baud rate passed to the constructor.
    /// </summary>
    private readonly SerialLineConfiguration _settings;
    /// <summary>
    /// Handed to each transport created in ConnectAsync, so the RMX path and the raw path trace
    /// their bytes the same way.
    /// </summary>
    private readonly Action<SerialDataDirection, ReadOnlyMemory<byte>>? _serialTrace;
    /// <summary>
    /// Inner lock for one serial exchange: it is held from the write until the reply or power
    /// report arrives, so a reply can only belong to the request that was sent last. It is taken
    /// after `_operationLock` and never the other way round.
    /// </summary>
    private readonly SemaphoreSlim _transactionLock = new(1, 1);
    /// <summary>
    /// Outer lock for a whole public operation, such as a bit read-modify-write or a decoder
    /// programming run. SemaphoreSlim is not reentrant, so code that already holds it calls only
    /// the Core methods, never the public wrappers.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);
    /// <summary>
    /// Guards `_pendingResponse`, `_pendingZs2Power`, parser feeding and the reset in
    /// DisconnectAsync, because the transport raises DataReceived on its own thread.
    /// </summary>
    private readonly object _sync = new();
    private readonly Zs2StreamParser _zs2Parser = new();
    /// <summary>
    /// Latest monitored value per (bus, address), filled from ZS2 parser events and from ZS2 writes.
    /// Buses 0 and 1 hold SX values, and bus 2 holds the SX2 slot bytes read in ReadSx2SlotsAsync.
    /// A write that changes a value waits for its report, so no report of an earlier write
    /// arrives after a later one.
    /// </summary>
    private readonly ConcurrentDictionary<(byte Bus, byte Address), byte> _zs2Cache = new();
    /// <summary>The ZS2 writes that wait for the report of their (bus, address, value).</summary>
    private readonly ConcurrentDictionary<(byte Bus, byte Address, byte Value), TaskCompletionSource> _pendingZs2Writes = new();
    /// <summary>
    /// Only one of `_transport` and `_rmxClient` is set after ConnectAsync, chosen by the profile's
    /// protocol ID. IsConnected checks both.
    /// </summary>
    private SerialPortTransport? _transport;
    private RmxClient? _rmxClient;
    /// <summary>
    /// The one reply that ExecuteAsync is collecting bytes for, or null. Bytes that arrive while it
    /// is null are dropped.
    /// </summary>
    private PendingResponse? _pendingResponse;
    /// <summary>
    /// Set while a ZS2 snapshot or power command waits for the next report of the power address.
    /// OnZs2AddressChanged completes it with the reported power bit.
    /// </summary>
    private TaskCompletionSource<bool>? _pendingZs2Power;
    private CancellationTokenSource? _pollingCancellation;
    private Task? _pollingTask;
    private bool _disposed;
    /// <summary>
    /// The last polling state reported to listeners. StatusPollingChanged fires only when this
    /// flips, not on every tick.
    /// </summary>
    private bool _pollingHealthy = true;

    public InterfaceConnection(
        InterfaceProfile profile,
        int baudRate,
        Action<SerialDataDirection, ReadOnlyMemory<byte>>? serialTrace = null)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _serialTrace = serialTrace;
        // The requested rate must be one of the profile's rates. It replaces the default
        // configuration's rate below, for example a 9600 default opened at 19200 keeps its data
        // bits and parity.
        if (!profile.SupportedBaudRates.Contains(baudRate))
        {
            throw new ArgumentOutOfRangeException(
                nameof(baudRate),
                baudRate,
                "Baudrate wird vom gewählten Interface nicht unterstützt.");
        }

        _settings = profile.DefaultSerialConfiguration ??
            new SerialLineConfiguration(
                baudRate,
                DataBits: 8,
                StopBits: 1,
                Parity: SerialParityMode.None,
                Handshake: SerialHandshakeMode.None);
        _settings = _settings with { BaudRate = baudRate };
        // The parser lives as long as this object and is only reset on disconnect. Its parse
        // errors reach listeners as CommunicationError wrapping an InvalidDataException.
        _zs2Parser.AddressChanged += OnZs2AddressChanged;
        _zs2Parser.ParseError += (_, args) =>
            CommunicationError?.Invoke(
                this,
                new InvalidDataException(args.Message));
    }

    /// <summary>
    /// True as soon as either the RMX client reports a connection or the raw transport is open.
    /// </summary>
    public bool IsConnected => _rmxClient?.IsConnected == true || _transport?.IsOpen == true;
    public bool? IsTrackPowerEnabled { get; private set; }
    public SerialLineConfiguration Settings => _settings;
    public TimeSpan MonitorRefreshInterval => MonitorRefreshPolicy.GetInterval(_profile.ProtocolId);
    /// <summary>
    /// Exactly the two protocols that ReadSx2SlotsAsync decodes. For every other protocol it
    /// returns an empty list.
    /// </summary>
    public bool SupportsSx2Monitoring =>
        _profile.ProtocolId is "fcc" or "zs2";
    public bool SupportsTrackPower =>
        _profile.Capabilities.HasFlag(InterfaceCapabilities.TrackPower);
    public bool SupportsWholeAddressWrite =>
        _profile.Capabilities.HasFlag(InterfaceCapabilities.WriteSx);

    public event EventHandler<TrackPowerChangedEventArgs>? TrackPowerChanged;
    public event EventHandler<Exception>? CommunicationError;
    public event EventHandler<StatusPollingChangedEventArgs>? StatusPollingChanged;

    public async Task ConnectAsync(
        string portName,
        CancellationToken cancellationToken = default)
    {
        LegacyGuard.NotDisposed(_disposed, this);
        // A second connect without DisconnectAsync is refused, so an open transport is never
        // replaced while its handlers are still attached.
        if (IsConnected)
        {
            throw new InvalidOperationException(
                "Die Interfaceverbindung ist bereits geöffnet.");
        }

        // RMX has its own client and power event. A failed connect releases the client and its
        // handlers again, as the catch below does for the raw transport path.
        if (_profile.ProtocolId == "rmx")
        {
            var rmxTransport = new SerialPortTransport(_serialTrace);
            _rmxClient = new RmxClient(rmxTransport);
            _rmxClient.TrackPowerChanged += OnRmxTrackPowerChanged;
            _rmxClient.ConnectionError += OnRmxConnectionError;
            try
            {
                await _rmxClient.ConnectAsync(portName, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                await DisconnectAsync().ConfigureAwait(false);
                throw;
            }

            // The RMX client's initial power state is taken over directly. Polling is then started
            // for RMX without checking the TrackPower capability.
            UpdateTrackPower(_rmxClient.IsTrackPowerEnabled);
            StartStatusPolling();
            return;
        }

        _transport = new SerialPortTransport(_serialTrace);
        _transport.DataReceived += OnDataReceived;
        _transport.TransportError += OnTransportError;
        try
        {
            await _transport.OpenAsync(portName, _settings, cancellationToken)
                .ConfigureAwait(false);
            // An interface without track power gets one read of bus 0, address 0 as a check that
            // the line answers. No polling is started for it, and a failed read goes through the
            // catch and disconnects again.
            if (!SupportsTrackPower)
            {
                await ReadSxAddressAsync(0, 0, cancellationToken).ConfigureAwait(false);
                return;
            }

            // For ZS2 this first refresh also fills `_zs2Cache` through the monitoring snapshot.
            // StartStatusPolling returns immediately for ZS2.
            await RefreshTrackPowerAsync(cancellationToken).ConfigureAwait(false);
            StartStatusPolling();
        }
        catch
        {
            // Any failure, a failed open included, closes and releases the transport before
            // rethrowing, so IsConnected is false and a new ConnectAsync can be made.
            await DisconnectAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task SetTrackPowerAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // The lock is held across command and read-back, so a polling refresh cannot run between
        // the two.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SetTrackPowerCoreAsync(enabled, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Callers must already hold `_operationLock`. The closing read-back uses the Core refresh for
    /// the same reason.
    /// </summary>
    private async Task SetTrackPowerCoreAsync(
        bool enabled,
        CancellationToken cancellationToken)
    {
        EnsureConnected();
        if (!SupportsTrackPower)
        {
            throw new NotSupportedException(
                "Dieses Businterface besitzt keine Gleisspannungssteuerung.");
        }

        switch (_profile.ProtocolId)
        {
            case "rmx":
                await _rmxClient!.SetTrackPowerAsync(enabled, cancellationToken)
                    .ConfigureAwait(false);
                return;
            case "zs2":
                // ZS2 does not answer the command. Instead it waits for the next power report and
                // fails if that report shows the opposite state.
                await SendZs2AndAwaitPowerAsync(Zs2Protocol.SetTrackPower(enabled), enabled, cancellationToken)
                    .ConfigureAwait(false);
                return;
            case "fcc":
                var response = await ExecuteAsync(FccProtocol.SetTrackPower(enabled), cancellationToken)
                    .ConfigureAwait(false);
                // FCC answers with a write acknowledgement that is checked before the state is
                // read back.
                if (!FccProtocol.IsSuccessfulWriteResponse(response))
                {
                    throw new InvalidDataException(
                        "Die FCC hat den Gleisspannungsbefehl nicht bestätigt.");
                }

                break;
            case "muet":
                const byte muetAddress = 127;
                // Power is bit 7 of SX address 127 here. The whole byte is written, 128 when on
                // and 0 when off, so the other bits of address 127 end up cleared.
                byte muetValue = enabled
                    ? (byte)128
                    : (byte)0;
                await ExecuteAsync(
                    MuetProtocol.Write(muetAddress, muetValue),
                    cancellationToken)
                    .ConfigureAwait(false);
                break;
            case "trix-classic":
            case "rautenhaus-sx":
                const byte classicAddress = 127;
                byte classicValue = enabled
                    ? (byte)128
                    : (byte)0;
                await ExecuteAsync(
                    ClassicTrixProtocol.Write(classicAddress, classicValue),
                    cancellationToken)
                    .ConfigureAwait(false);
                break;
            default:
                throw new NotSupportedException(
                    $"Gleisspannung ist für Protokoll '{_profile.ProtocolId}' nicht implementiert.");
        }

        // Every branch that did not return is confirmed by an actual status read. For ZS2 this
        // means a further monitoring snapshot after the confirmed power report.
        await RefreshTrackPowerCoreAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RefreshTrackPowerAsync(
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await RefreshTrackPowerCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task RefreshTrackPowerCoreAsync(
        CancellationToken cancellationToken)
    {
        EnsureConnected();
        // Interfaces without the capability keep IsTrackPowerEnabled unchanged, so polling them
        // never fails.
        if (!SupportsTrackPower)
        {
            return;
        }

        switch (_profile.ProtocolId)
        {
            case "rmx":
                await _rmxClient!
                    .RefreshTrackPowerStatusAsync(cancellationToken)
                    .ConfigureAwait(false);
                // The RMX client may hold no status yet even after a refresh. That counts as an
                // error, so polling counts a failure instead of reporting "off".
                if (_rmxClient.IsTrackPowerEnabled is not { } rmxEnabled)
                {
                    throw new InvalidDataException(
                        "RMX hat noch keinen gültigen Status gemeldet.");
                }

                UpdateTrackPower(rmxEnabled);
                break;
            case "zs2":
                // The ZS2 snapshot returns the power bit of the report it waited for. On the way
                // it refreshes the cached monitoring values.
                bool status = await RequestZs2SnapshotAsync(cancellationToken)
                    .ConfigureAwait(false);
                UpdateTrackPower(status);
                break;
            case "fcc":
                var response = await ExecuteAsync(
                    FccProtocol.QueryTrackPower(),
                    cancellationToken)
                    .ConfigureAwait(false);
                // FCC answers with a status byte in which any non-zero value means power on.
                UpdateTrackPower(response[0] != 0);
                break;
            case "muet":
                var muetResponse = await ExecuteAsync(
                    MuetProtocol.Read(127),
                    cancellationToken)
                    .ConfigureAwait(false);
                // The reply must echo address 127. A reply for another address would be a byte
                // that belongs to a different request.
                if (!MuetProtocol.TryDecodeReadResponse(
                    muetResponse,
                    out byte responseAddress,
                    out byte muetValue) ||
                    responseAddress != 127)
                {
                    throw new InvalidDataException("Ungültige MÜT-Statusantwort.");
                }

                UpdateTrackPower((muetValue & 128) != 0);
                break;
            case "trix-classic":
            case "rautenhaus-sx":
                var classicResponse = await ExecuteAsync(
                    ClassicTrixProtocol.Read(127, 0),
                    cancellationToken)
                    .ConfigureAwait(false);
                // Only bit 7 of the returned byte matters, for example 0x85 means on and 0x05
                // means off.
                UpdateTrackPower(
                    (classicResponse[0] & 128) != 0);
                break;
            default:
                throw new NotSupportedException(
                    $"Statusabfrage ist für Protokoll '{_profile.ProtocolId}' nicht implementiert.");
        }
    }

    public async Task SendTestValueAsync(
        byte bus,
        byte value,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The test value always goes to SX address 0 of the given bus.
            await WriteSxCoreAsync(bus, 0, value, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<byte> ReadSxAddressAsync(
        byte bus,
        byte address,
        CancellationToken cancellationToken = default)
    {
        // The lock is taken per call. The generic snapshot loop relies on this to let other
        // operations run between its addresses.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadSxCoreAsync(bus, address, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task WriteSxAddressAsync(
        byte bus,
        byte address,
        byte value,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteSxCoreAsync(bus, address, value, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task SetSxBitAsync(
        byte bus,
        byte address,
        byte bit,
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // Checked before waiting for the lock, so an invalid bit fails at once. Bits 0 to 7 map to
        // masks 1 to 128.
        if (bit > 7)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bit),
                bit,
                "Bit muss zwischen 0 und 7 liegen.");
        }

        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ValidateSxAddress(address);
            // MÜT can change a single bit on the interface itself, so no read-modify-write is
            // needed and the bus is selected first.
            if (_profile.ProtocolId == "muet")
            {
                ValidateBus(bus, minimum: 0, maximum: 1);
                await ExecuteAsync(MuetProtocol.SelectBus(bus), cancellationToken)
                    .ConfigureAwait(false);
                await ExecuteAsync(
                    MuetProtocol.ModifyBit(
                        address,
                        bit,
                        enabled
                            ? MuetBitOperation.Set
                            : MuetBitOperation.Clear),
                    cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // All other protocols read, change and write inside one lock hold. For example, value
            // 5 (0b101) with bit 1 set gives the mask 2 and the new value 7, and clearing bit 0 of
            // 5 gives 4.
            byte currentValue = await ReadSxCoreAsync(
                    bus,
                    address,
                    cancellationToken)
                .ConfigureAwait(false);
            byte mask = (byte)(1 << bit);
            byte newValue = enabled
                ? (byte)(currentValue | mask)
                : (byte)(currentValue & ~mask);
            // An unchanged value is not written, which also spares ZS2 a write that would never be
            // reported.
            if (newValue != currentValue)
            {
                await WriteSxCoreAsync(bus, address, newValue, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<byte?[]> ReadSxBusSnapshotAsync(
        byte bus,
        CancellationToken cancellationToken = default)
    {
        // One entry for each SX address 0 to 111. Null means the interface has no value for that
        // address.
        var values = new byte?[112];
        // RMX serves the snapshot from the client's channel cache without any serial exchange, so
        // the operation lock is not taken. Only bus 1 is valid.
        if (_profile.ProtocolId == "rmx")
        {
            ValidateBus(bus, minimum: 1, maximum: 1);
            for (int address = 0; address < values.Length; address++)
            {
                values[address] = _rmxClient!.ReadCachedChannel(address);
            }

            return values;
        }

        if (_profile.ProtocolId == "zs2")
        {
            ValidateBus(bus, minimum: 0, maximum: 1);
            // The cache is checked again after the lock is taken, because another caller may have
            // run the snapshot meanwhile. A bus with at least one cached entry needs no new
            // snapshot.
            if (!_zs2Cache.Keys.Any(key => key.Bus == bus))
            {
                await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (!_zs2Cache.Keys.Any(key => key.Bus == bus))
                    {
                        await RequestZs2SnapshotAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                finally
                {
                    _operationLock.Release();
                }
            }

            // Addresses that were never reported stay null instead of failing the whole snapshot,
            // unlike ReadSxCoreAsync.
            for (byte address = 0; address < values.Length; address++)
            {
                values[address] = _zs2Cache.TryGetValue((bus, address), out var value)
                    ? value
                    : null;
            }

            return values;
        }

        if (_profile.ProtocolId == "fcc")
        {
            ValidateBus(bus, minimum: 0, maximum: 1);
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var response = await ExecuteAsync(
                        FccProtocol.ReadSxBusSnapshot(),
                        cancellationToken)
                    .ConfigureAwait(false);
                // One FCC reply holds both buses in blocks of 113 bytes, and only the first 112 of
                // each block are used. For example, bus 1, address 5 is read from byte 118.
                int offset = bus * 113;
                for (int address = 0; address < values.Length; address++)
                {
                    values[address] = response[offset + address];
                }

                return values;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        // Protocols without a bulk command are read one address at a time, 112 exchanges per
        // snapshot. Task.Yield lets other work continue between them.
        for (byte address = 0;
            address < values.Length;
            address++)
        {
            values[address] = await ReadSxAddressAsync(bus, address, cancellationToken)
                .ConfigureAwait(false);
            await Task.Yield();
        }

        return values;
    }

    public async Task<IReadOnlyList<Sx2SlotInfo>> ReadSx2SlotsAsync(
        byte selectedBus,
        CancellationToken cancellationToken = default)
    {
        if (_profile.ProtocolId == "fcc")
        {
            ValidateBus(selectedBus, minimum: 0, maximum: 1);
            await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var response = await ExecuteAsync(
                        FccProtocol.ReadSx2Snapshot(),
                        cancellationToken)
                    .ConfigureAwait(false);
                // The FCC SX2 reply holds the buses one after another, each BytesPerBus bytes
                // long. Bus 1 starts at BytesPerBus.
                int offset = selectedBus * Sx2SlotDecoder.BytesPerBus;
                return Sx2SlotDecoder.DecodeFccBus(
                    response.AsSpan(
                        offset,
                        Sx2SlotDecoder.BytesPerBus));
            }
            finally
            {
                _operationLock.Release();
            }
        }

        if (_profile.ProtocolId == "zs2")
        {
            ValidateBus(
                selectedBus,
                minimum: 0,
                maximum: 1);
            // ZS2 SX2 slot bytes are cached under bus key 2, so the snapshot is requested only
            // when no such entry exists yet. The same double-checked lock is used as for the SX
            // buses.
            if (!_zs2Cache.Keys.Any(key => key.Bus == 2))
            {
                await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (!_zs2Cache.Keys.Any(key => key.Bus == 2))
                    {
                        await RequestZs2SnapshotAsync(cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                finally
                {
                    _operationLock.Release();
                }
            }

            // Slot bytes that were never reported are passed to the decoder as null.
            var values = new byte?[Sx2SlotDecoder.BytesPerBus];
            for (byte address = 0;
                address < values.Length;
                address++)
            {
                values[address] = _zs2Cache.TryGetValue(
                    (2, address),
                    out byte value)
                    ? value
                    : null;
            }

            return Sx2SlotDecoder.DecodeZs2Bus(values);
        }

        // Interfaces without SX2 monitoring return an empty list instead of throwing.
        return Array.Empty<Sx2SlotInfo>();
    }

    public async Task<byte> ReadDecoderParameterAsync(
        byte bus,
        byte parameter,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The parameter number goes to SX address 1 of the bus, and after a pause the
            // decoder's answer is read from address 2. For example, parameter 3 is selected by
            // writing 3 to address 1.
            await WriteSxCoreAsync(
                    bus,
                    1,
                    parameter,
                    cancellationToken)
                .ConfigureAwait(false);
            // A fixed one-second pause gives the decoder time to place the selected parameter on
            // address 2.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken)
                .ConfigureAwait(false);
            return await ReadSxCoreAsync(
                    bus,
                    2,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task WriteDecoderParameterAsync(
        byte bus,
        byte parameter,
        byte value,
        CancellationToken cancellationToken = default)
    {
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Same sequence as reading: select on address 1, wait one second, then write the value
            // to address 2.
            await WriteSxCoreAsync(
                    bus,
                    1,
                    parameter,
                    cancellationToken)
                .ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken)
                .ConfigureAwait(false);
            await WriteSxCoreAsync(
                    bus,
                    2,
                    value,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<IReadOnlyDictionary<byte, byte>> ReadDecoderParametersAsync(
        byte bus,
        IEnumerable<byte> parameters,
        IProgress<DecoderProgrammingProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The plan decides the order the parameters are read in. The order of the caller's
        // sequence is not kept.
        var orderedParameters = DecoderProgrammingPlan.OrderParameters(parameters);
        // The estimate goes into the tracker, and each later pause counts down from it in the
        // reported progress.
        var tracker = new DecoderProgressTracker(
            progress,
            DecoderProgrammingPlan.EstimateReadDuration(orderedParameters.Count));
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadDecoderParametersCoreAsync(
                    bus,
                    orderedParameters,
                    tracker,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task WriteDecoderParametersAsync(
        byte bus,
        IReadOnlyDictionary<byte, byte> parameterValues,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameterValues);
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This overload builds a tracker without a progress sink, so nothing is reported.
            await WriteDecoderParametersCoreAsync(bus, parameterValues, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async Task<IReadOnlyDictionary<byte, byte>>
        WriteAndReadBackDecoderParametersAsync(
            byte bus,
            IReadOnlyDictionary<byte, byte> parameterValues,
            IProgress<DecoderProgrammingProgress>? progress = null,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(parameterValues);
        var parameters = DecoderProgrammingPlan.OrderParameters(parameterValues.Keys);
        var tracker = new DecoderProgressTracker(
            progress,
            DecoderProgrammingPlan.EstimateWriteAndReadBackDuration(parameters.Count));
        // Writing, the verification pause and the read-back run under one lock hold, so no polling
        // or other access can change addresses 1 and 2 in between.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WriteDecoderParametersCoreAsync(
                    bus,
                    parameterValues,
                    tracker,
                    cancellationToken)
                .ConfigureAwait(false);
            await tracker.DelayAsync(
                    DecoderProgrammingPlan.VerificationDelay,
                    DecoderProgrammingProgressAction.WaitBeforeVerification,
                    parameter: null,
                    value: null,
                    cancellationToken)
                .ConfigureAwait(false);
            // The read-back covers the same parameters in the planned order. It returns what the
            // decoder reports, which the caller can compare with what was written.
            return await ReadDecoderParametersCoreAsync(
                    bus,
                    parameters,
                    tracker,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    private async Task<IReadOnlyDictionary<byte, byte>> ReadDecoderParametersCoreAsync(
        byte bus,
        IReadOnlyList<byte> orderedParameters,
        DecoderProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        // Keyed by parameter number. A duplicate in the list would be read twice and keep the
        // later value.
        var values = new Dictionary<byte, byte>(orderedParameters.Count);
        foreach (byte parameter in orderedParameters)
        {
            tracker.Report(
                DecoderProgrammingProgressAction.SelectParameter,
                parameter);
            // Each parameter is selected on address 1, given SettleDelay to settle, and then read
            // from address 2, with progress reported before each step.
            await WriteSxCoreAsync(
                    bus,
                    1,
                    parameter,
                    cancellationToken)
                .ConfigureAwait(false);
            await tracker.DelayAsync(
                    DecoderProgrammingPlan.SettleDelay,
                    DecoderProgrammingProgressAction.WaitForDecoder,
                    parameter,
                    value: null,
                    cancellationToken)
                .ConfigureAwait(false);
            tracker.Report(
                DecoderProgrammingProgressAction.ReadValue,
                parameter);
            values[parameter] = await ReadSxCoreAsync(
                    bus,
                    2,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return values;
    }

    private async Task WriteDecoderParametersCoreAsync(
        byte bus,
        IReadOnlyDictionary<byte, byte> parameterValues,
        CancellationToken cancellationToken)
    {
        // Without a caller's estimate, two settle pauses are assumed per parameter, for example
        // six SettleDelays for three parameters.
        await WriteDecoderParametersCoreAsync(
                bus,
                parameterValues,
                new DecoderProgressTracker(
                    progress: null,
                    TimeSpan.FromTicks(
                        DecoderProgrammingPlan.SettleDelay.Ticks *
                        parameterValues.Count *
                        2L)),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task WriteDecoderParametersCoreAsync(
        byte bus,
        IReadOnlyDictionary<byte, byte> parameterValues,
        DecoderProgressTracker tracker,
        CancellationToken cancellationToken)
    {
        // The plan supplies the steps and their order, and this loop only carries them out. A plan
        // with a read step or an unknown step type stops with an exception when that step is
        // reached, after the earlier steps were already sent.
        foreach (DecoderProgrammingStep step in
            DecoderProgrammingPlan.CreateWriteSteps(parameterValues))
        {
            switch (step.Type)
            {
                case DecoderProgrammingStepType.SelectParameter:
                    tracker.Report(
                        DecoderProgrammingProgressAction.SelectParameter,
                        step.Parameter);
                    await WriteSxCoreAsync(
                            bus,
                            1,
                            step.Parameter,
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DecoderProgrammingStepType.WaitForDecoder:
                    await tracker.DelayAsync(
                            DecoderProgrammingPlan.SettleDelay,
                            DecoderProgrammingProgressAction.WaitForDecoder,
                            step.Parameter,
                            value: null,
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DecoderProgrammingStepType.WriteUserValue:
                    tracker.Report(
                        DecoderProgrammingProgressAction.WriteValue,
                        step.Parameter,
                        step.Value);
                    // A write step without a value is rejected before anything is written to
                    // address 2.
                    await WriteSxCoreAsync(
                            bus,
                            2,
                            step.Value ??
                            throw new InvalidDataException(
                                "Im Schreibplan fehlt der Benutzerwert."),
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DecoderProgrammingStepType.WaitAfterWrite:
                    await tracker.DelayAsync(
                            DecoderProgrammingPlan.SettleDelay,
                            DecoderProgrammingProgressAction.WaitAfterWrite,
                            step.Parameter,
                            step.Value,
                            cancellationToken)
                        .ConfigureAwait(false);
                    break;
                case DecoderProgrammingStepType.ReadDecoderValue:
                    throw new InvalidDataException(
                        "Der Schreibplan darf keinen Leseschritt enthalten.");
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(step.Type),
                        step.Type,
                        "Unbekannter Programmierschritt.");
            }
        }
    }

    private sealed class DecoderProgressTracker
    {
        private readonly IProgress<DecoderProgrammingProgress>? _progress;
        /// <summary>
        /// Counts down only by the delays actually waited. Serial exchanges do not reduce it.
        /// </summary>
        private TimeSpan _remainingTime;

        public DecoderProgressTracker(
            IProgress<DecoderProgrammingProgress>? progress,
            TimeSpan remainingTime)
        {
            _progress = progress;
            _remainingTime = remainingTime;
        }

        public void Report(
            DecoderProgrammingProgressAction action,
            byte? parameter,
            byte? value = null)
        {
            // Without a progress sink nothing is sent, but the countdown in DelayAsync still runs.
            _progress?.Report(
                new DecoderProgrammingProgress(
                    action,
                    parameter,
                    value,
                    _remainingTime));
        }

        public async Task DelayAsync(
            TimeSpan delay,
            DecoderProgrammingProgressAction action,
            byte? parameter,
            byte? value,
            CancellationToken cancellationToken)
        {
            // Progress is reported before the pause starts, with the remaining time as it stands
            // before that pause.
            Report(action, parameter, value);
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            // Clamped at zero when the estimate was too small, for example 3 s remaining minus a 2
            // s pause gives 1 s, and a further 2 s pause gives zero.
            _remainingTime = _remainingTime > delay
                ? _remainingTime - delay
                : TimeSpan.Zero;
        }
    }

    private async Task<byte> ReadSxCoreAsync(
        byte bus,
        byte address,
        CancellationToken cancellationToken)
    {
        // SX addresses 0 to 111 are checked before any protocol work. Bus ranges are checked per
        // protocol.
        ValidateSxAddress(address);
        switch (_profile.ProtocolId)
        {
            case "zs2":
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                // ZS2 reads come from the monitoring cache. Only a cache miss triggers a full
                // snapshot, and a value still missing after it is an error.
                if (!_zs2Cache.TryGetValue((bus, address), out byte zs2Value))
                {
                    await RequestZs2SnapshotAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (!_zs2Cache.TryGetValue((bus, address), out zs2Value))
                    {
                        throw new InvalidDataException(
                            $"ZS2 hat für SX-Adresse {address} auf Bus {bus} keinen Monitoringwert geliefert.");
                    }
                }

                return zs2Value;
            case "rmx":
            {
                ValidateBus(bus, minimum: 1, maximum: 1);
                // RMX reads only the client's cached channel and never sends a request. A channel
                // without a value yet throws instead of returning 0.
                if (_rmxClient!.ReadCachedChannel(address) is not { } cachedValue)
                {
                    throw new InvalidDataException(
                        $"RMX1 hat für SX-Adresse {address} noch keinen gültigen Monitoringwert geliefert.");
                }

                return cachedValue;
            }
            case "fcc":
            {
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                // FCC returns the requested byte as the first byte of its reply.
                var response = await ExecuteAsync(
                        FccProtocol.Read(bus, address),
                        cancellationToken)
                    .ConfigureAwait(false);
                return response[0];
            }
            case "muet":
            {
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                // MÜT has no bus in the read command, so the bus is selected in a separate
                // exchange first.
                await ExecuteAsync(
                        MuetProtocol.SelectBus(bus),
                        cancellationToken)
                    .ConfigureAwait(false);
                var response = await ExecuteAsync(
                        MuetProtocol.Read(address),
                        cancellationToken)
                    .ConfigureAwait(false);
                // The reply must echo the requested address. Otherwise the value is rejected as
                // belonging to another request.
                if (!MuetProtocol.TryDecodeReadResponse(
                    response,
                    out byte responseAddress,
                    out byte responseValue) ||
                    responseAddress != address)
                {
                    throw new InvalidDataException(
                        $"MÜT hat keine gültige Antwort für SX-Adresse {address} geliefert.");
                }

                return responseValue;
            }
            case "rautenhaus-sx":
            {
                // Bus 1 is accepted only when the profile has MultipleBuses, and only then is the
                // bus selected before each access.
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: (byte)(_profile.Capabilities.HasFlag(
                        InterfaceCapabilities.MultipleBuses)
                        ? 1
                        : 0));
                if (_profile.Capabilities.HasFlag(
                    InterfaceCapabilities.MultipleBuses))
                {
                    await ExecuteAsync(
                            ClassicTrixProtocol.SelectSlx852Bus(bus),
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // The read command for this interface carries a dummy byte of 0, and the value is
                // the first reply byte.
                var response = await ExecuteAsync(
                        RautenhausSxProtocol.Read(address, dummy: 0),
                        cancellationToken)
                    .ConfigureAwait(false);
                return response[0];
            }
            case "trix-classic":
            {
                // Classic Trix interfaces have only bus 0.
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 0);
                var response = await ExecuteAsync(
                        ClassicTrixProtocol.Read(address, dummy: 0),
                        cancellationToken)
                    .ConfigureAwait(false);
                return response[0];
            }
            default:
                throw new NotSupportedException(
                    $"SX-Lesen ist für Protokoll '{_profile.ProtocolId}' nicht implementiert.");
        }
    }

    private async Task WriteSxCoreAsync(
        byte bus,
        byte address,
        byte value,
        CancellationToken cancellationToken)
    {
        ValidateSxAddress(address);
        switch (_profile.ProtocolId)
        {
            case "rmx":
                // RMX writes through the client, which needs no `_transport`. Only bus 1 is valid.
                ValidateBus(bus, minimum: 1, maximum: 1);
                await _rmxClient!
                    .WriteChannelAsync(address, value, cancellationToken)
                    .ConfigureAwait(false);
                break;
            case "zs2":
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                // A ZS2 write may need several commands, and each goes through ExecuteAsync in
                // order. The interface reports a changed address shortly after the write. When the
                // cache holds another value, the write waits up to 2 seconds for the report of the
                // written value, as the power command waits for address 127. Reports of earlier
                // writes arrive before it. An unchanged value is not reported and not waited for.
                var report = _zs2Cache.TryGetValue((bus, address), out byte cachedValue) && cachedValue != value
                    ? _pendingZs2Writes[(bus, address, value)] = new(TaskCreationOptions.RunContinuationsAsynchronously)
                    : null;
                try
                {
                    foreach (var command in Zs2Protocol.WriteOnBus(bus, address, value))
                    {
                        await ExecuteAsync(command, cancellationToken).ConfigureAwait(false);
                    }

                    // For example, when the cache holds 5 at (bus 0, address 10) and 7 is written,
                    // the write waits for a report of (0, 10, 7). When the cache has no entry for
                    // the address, no report is awaited at all.
                    if (report is not null)
                    {
                        await report.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (TimeoutException)
                {
                    // The timeout is reported with the address. The cache then keeps its old
                    // value, because the update below is not reached.
                    throw new TimeoutException(
                        $"ZS2 hat das Schreiben von SX-Adresse {address} nicht innerhalb von 2 Sekunden gemeldet.");
                }
                finally
                {
                    // The waiter is always removed, whether the write succeeded, timed out or was
                    // cancelled, so a late report finds nothing to complete.
                    _pendingZs2Writes.TryRemove((bus, address, value), out _);
                }

                // The written value is kept, so a following read-modify-write builds on it also
                // when no report was awaited.
                _zs2Cache[(bus, address)] = value;
                break;
            case "fcc":
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                var fccResponse = await ExecuteAsync(
                        FccProtocol.Write(bus, address, value),
                        cancellationToken)
                    .ConfigureAwait(false);
                // FCC acknowledges each write, and a missing acknowledgement is an error even
                // though the command was sent.
                if (!FccProtocol.IsSuccessfulWriteResponse(fccResponse))
                {
                    throw new InvalidDataException(
                        $"FCC hat das Schreiben von SX-Adresse {address} nicht bestätigt.");
                }

                break;
            case "muet":
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 1);
                // Bus selection and write are two exchanges. Both run under the operation lock the
                // caller holds, so nothing else can switch the bus in between.
                await ExecuteAsync(
                        MuetProtocol.SelectBus(bus),
                        cancellationToken)
                    .ConfigureAwait(false);
                await ExecuteAsync(
                    MuetProtocol.Write(address, value),
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            case "rautenhaus-sx":
            {
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: (byte)(_profile.Capabilities.HasFlag(
                        InterfaceCapabilities.MultipleBuses)
                        ? 1
                        : 0));
                // The SLX852 bus selection is sent only for profiles with several buses. On a
                // single-bus profile, bus 0 is the only valid value.
                if (_profile.Capabilities.HasFlag(
                    InterfaceCapabilities.MultipleBuses))
                {
                    await ExecuteAsync(
                            ClassicTrixProtocol.SelectSlx852Bus(bus),
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                await ExecuteAsync(
                        RautenhausSxProtocol.Write(address, value),
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            }
            case "trix-classic":
                ValidateBus(
                    bus,
                    minimum: 0,
                    maximum: 0);
                // Classic Trix accepts only bus 0, and the write is sent as a single command.
                await ExecuteAsync(
                        ClassicTrixProtocol.Write(address, value),
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            default:
                throw new NotSupportedException(
                    $"SX-Schreiben ist für Protokoll '{_profile.ProtocolId}' nicht implementiert.");
        }
    }

    public async Task DisconnectAsync(
        CancellationToken cancellationToken = default)
    {
        // Polling is stopped first, so no refresh runs against a client or transport that is being
        // released.
        await StopStatusPollingAsync().ConfigureAwait(false);
        // Power becomes unknown. TrackPowerChanged fires only if a value was known before.
        UpdateTrackPower(null);
        if (_rmxClient is not null)
        {
            // Handlers are detached before disposal, so events raised while closing do not reach
            // this object.
            _rmxClient.TrackPowerChanged -= OnRmxTrackPowerChanged;
            _rmxClient.ConnectionError -= OnRmxConnectionError;
            await _rmxClient.DisposeAsync().ConfigureAwait(false);
            _rmxClient = null;
        }

        if (_transport is not null)
        {
            // Detached before disposal, so no late bytes or errors reach the parser or a pending
            // reply.
            _transport.DataReceived -= OnDataReceived;
            _transport.TransportError -= OnTransportError;
            await _transport.DisposeAsync().ConfigureAwait(false);
            _transport = null;
        }

        lock (_sync)
        {
            // Callers still waiting for a reply or a ZS2 power or write report fail with an
            // IOException instead of running into their timeout.
            _pendingResponse?.Completion.TrySetException(new IOException("Verbindung wurde getrennt."));
            _pendingResponse = null;
            _pendingZs2Power?.TrySetException(new IOException("Verbindung wurde getrennt."));
            _pendingZs2Power = null;
            foreach (var report in _pendingZs2Writes.Values) report.TrySetException(new IOException("Verbindung wurde getrennt."));
            _pendingZs2Writes.Clear();
            // The parser state and the monitoring cache are cleared, so the next connection starts
            // from an empty cache and fills it with a new snapshot.
            _zs2Parser.Reset();
            _zs2Cache.Clear();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call does nothing, because the locks are already disposed.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await DisconnectAsync().ConfigureAwait(false);
        // The parser is kept beyond disconnect, so its AddressChanged handler is detached only
        // here.
        _zs2Parser.AddressChanged -= OnZs2AddressChanged;
        // The semaphores are disposed after DisconnectAsync has ended polling and failed all
        // pending waiters.
        _transactionLock.Dispose();
        _operationLock.Dispose();
    }

    private async Task<byte[]> ExecuteAsync(
        SelectrixCommand command,
        CancellationToken cancellationToken)
    {
        // One exchange at a time: the next request is written only after the previous reply, or
        // its timeout, has released the lock.
        await _transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Commands without a reply are only written. An empty array is returned, so callers
            // must not index it.
            if (command.ExpectedResponseLength == 0)
            {
                await _transport!.WriteAsync(command.Request, cancellationToken)
                    .ConfigureAwait(false);
                return Array.Empty<byte>();
            }

            // The reply buffer is registered before the request is written, so bytes that arrive
            // right after the write are not dropped.
            var pending = new PendingResponse(command.ExpectedResponseLength);
            lock (_sync)
            {
                _pendingResponse = pending;
            }

            try
            {
                await _transport!.WriteAsync(command.Request, cancellationToken)
                    .ConfigureAwait(false);
                // The reply must be complete within 1.5 seconds. It is complete once exactly
                // ExpectedResponseLength bytes have arrived.
                return await pending.Completion.Task
                    .WaitAsync(TimeSpan.FromSeconds(1.5), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new TimeoutException(
                    $"Keine Antwort mit {command.ExpectedResponseLength} Byte innerhalb von 1,5 Sekunden.");
            }
            finally
            {
                lock (_sync)
                {
                    // Cleared only if it is still this exchange's buffer, so a buffer that
                    // DisconnectAsync already failed and replaced is left alone.
                    if (ReferenceEquals(_pendingResponse, pending))
                    {
                        _pendingResponse = null;
                    }
                }
            }
        }
        finally
        {
            _transactionLock.Release();
        }
    }

    private async Task<bool> RequestZs2SnapshotAsync(
        CancellationToken cancellationToken)
    {
        await _transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The power waiter is set before the commands are written, so a power report that
            // follows at once is caught.
            var waiter = PrepareZs2PowerWaiter();
            foreach (var command in Zs2Protocol.ResetAndEnableMonitoring())
            {
                await _transport!.WriteAsync(command.Request, cancellationToken).ConfigureAwait(false);
            }

            // Resetting and re-enabling monitoring makes the interface report its addresses again,
            // which fills `_zs2Cache` through the parser. The method waits only for the power
            // report and returns its state.
            return await AwaitZs2PowerAsync(waiter, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _transactionLock.Release();
        }
    }

    private async Task SendZs2AndAwaitPowerAsync(
        SelectrixCommand command,
        bool expected,
        CancellationToken cancellationToken)
    {
        await _transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var waiter = PrepareZs2PowerWaiter();
            await _transport!.WriteAsync(command.Request, cancellationToken).ConfigureAwait(false);
            var actual = await AwaitZs2PowerAsync(waiter, cancellationToken).ConfigureAwait(false);
            // The reported state is compared with the requested one, so a command the interface
            // did not carry out fails instead of passing silently.
            if (actual != expected)
            {
                throw new InvalidDataException(
                    $"ZS2 meldet Gleisspannung {(actual ? "ein" : "aus")}, erwartet war {(expected ? "ein" : "aus")}.");
            }
        }
        finally
        {
            _transactionLock.Release();
        }
    }

    /// <summary>
    /// ZS2 meldet Adressänderungen selbst zyklisch und wird deshalb nicht abgefragt.
    /// Für alle übrigen Interfaces liest ein Hintergrundtimer den
    /// Gleisspannungsstatus periodisch ohne Benutzerinteraktion aus.
    /// </summary>
    private void StartStatusPolling()
    {
        if (_profile.ProtocolId == "zs2")
        {
            return;
        }
        // A second start while a polling task exists is ignored, so there is never more than one
        // poll loop.
        if (_pollingTask is not null)
        {
            return;
        }

        // Polling starts as healthy, so the first failure raises StatusPollingChanged(false).
        _pollingCancellation = new CancellationTokenSource();
        _pollingHealthy = true;
        _pollingTask = PollTrackPowerAsync(_pollingCancellation.Token);
    }

    private async Task StopStatusPollingAsync()
    {
        var cancellation = _pollingCancellation;
        var task = _pollingTask;
        // The fields are cleared before anything is awaited, so a second concurrent stop finds
        // nothing to stop and returns.
        _pollingCancellation = null;
        _pollingTask = null;
        if (cancellation is null || task is null)
        {
            return;
        }

        // Cancelling ends both the timer wait and any refresh in progress. The task then ends
        // through the cancellation handling below or in the poll loop.
        cancellation.Cancel();
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Der abgebrochene Polling-Zyklus ist der normale Trennvorgang.
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    private async Task PollTrackPowerAsync(CancellationToken cancellationToken)
    {
        // Ticks every second. The first refresh runs one second after start, not at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        int consecutiveFailures = 0;
        // WaitForNextTickAsync throws OperationCanceledException on cancellation.
        // StopStatusPollingAsync expects that exception and ignores it.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                // This goes through the public refresh, so each tick waits for the operation lock
                // and never runs inside a user operation.
                await RefreshTrackPowerAsync(cancellationToken).ConfigureAwait(false);
                consecutiveFailures = 0;
                if (!_pollingHealthy)
                {
                    _pollingHealthy = true;
                    StatusPollingChanged?.Invoke(this, new StatusPollingChangedEventArgs(true));
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation of this loop's own token ends polling. Other cancellations
                // and timeouts count as failures below.
                return;
            }
            catch (Exception error)
            {
                consecutiveFailures++;
                // A run of failures raises a single unhealthy event. The next success raises the
                // healthy event and resets the counter.
                if (_pollingHealthy)
                {
                    _pollingHealthy = false;
                    StatusPollingChanged?.Invoke(this, new StatusPollingChangedEventArgs(false, error));
                }

                // Erst nach drei Fehlern in Folge gilt der Gleisspannungsstatus als unbekannt.
                if (consecutiveFailures >= 3)
                {
                    // For example, two failed ticks keep the last known state, the third sets it
                    // to unknown, and a success in between starts the count again from zero.
                    UpdateTrackPower(null);
                }
            }
        }
    }
    private TaskCompletionSource<bool> PrepareZs2PowerWaiter()
    {
        // Continuations run asynchronously, so the waiting code does not run on the receive thread
        // inside `_sync`.
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            _pendingZs2Power = waiter;
        }
        return waiter;
    }

    private async Task<bool> AwaitZs2PowerAsync(
        TaskCompletionSource<bool> waiter,
        CancellationToken cancellationToken)
    {
        try
        {
            // Two seconds for the next report of the power address, and the same wait serves both
            // a snapshot and a power command.
            return await waiter.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("ZS2 hat innerhalb von 2 Sekunden keinen Status für Adresse 127 gemeldet.");
        }
        finally
        {
            lock (_sync)
            {
                // Cleared only if no newer waiter has replaced this one.
                if (ReferenceEquals(_pendingZs2Power, waiter))
                {
                    _pendingZs2Power = null;
                }
            }
        }
    }

    private void OnDataReceived(object? sender, SerialBytesReceivedEventArgs args)
    {
        // ZS2 bytes all go to the stream parser, which raises address events. ZS2 never uses
        // `_pendingResponse`.
        if (_profile.ProtocolId == "zs2")
        {
            lock (_sync)
            {
                _zs2Parser.Feed(args.Data.Span);
            }
            return;
        }

        lock (_sync)
        {
            // Bytes with no request waiting, such as late bytes after a timeout, are discarded.
            if (_pendingResponse is null)
            {
                return;
            }

            foreach (byte value in args.Data.Span)
            {
                // Bytes beyond the expected length are dropped. For example, with 2 expected and a
                // 3-byte chunk, the first 2 complete the reply and the third is lost.
                if (_pendingResponse.Bytes.Count < _pendingResponse.ExpectedLength)
                {
                    _pendingResponse.Bytes.Add(value);
                }
            }

            if (_pendingResponse.Bytes.Count == _pendingResponse.ExpectedLength)
            {
                // TrySetResult ignores a reply that was already completed or failed, so late bytes
                // cannot complete it twice.
                _pendingResponse.Completion.TrySetResult(_pendingResponse.Bytes.ToArray());
            }
        }
    }

    private void OnZs2AddressChanged(object? sender, Zs2AddressChangedEventArgs args)
    {
        // Only addresses 0 to 111 are cached and can complete a waiting write. This keeps the
        // cache in the range that ReadSxCoreAsync accepts.
        if (args.Address <= 111)
        {
            _zs2Cache[(args.Bus, args.Address)] = args.Value;
            // Completes the write that waits for this value, if any.
            if (_pendingZs2Writes.TryRemove((args.Bus, args.Address, args.Value), out var report)) report.TrySetResult();
        }

        // Track power is taken only from bus 0 at the power address. Reports of that address on
        // other buses do not change it.
        if (args.Bus != 0 ||
            args.Address != Zs2Protocol.PowerAddress)
        {
            return;
        }

        // Bit 7 is the power bit, for example 0x80 means on and 0x00 means off.
        bool status = (args.Value & 128) != 0;
        UpdateTrackPower(status);

        lock (_sync)
        {
            _pendingZs2Power?.TrySetResult(status);
        }
    }

    private void OnRmxTrackPowerChanged(
        object? sender,
        RmxTrackPowerChangedEventArgs args)
    {
        UpdateTrackPower(args.IsEnabled);
    }

    private void OnRmxConnectionError(object? sender, Exception error)
    {
        CommunicationError?.Invoke(this, error);
    }

    private void OnTransportError(object? sender, Exception error)
    {
        CommunicationError?.Invoke(this, error);
    }

    private void UpdateTrackPower(bool? enabled)
    {
        // Events fire only on a change, so repeated polls with the same state stay silent. Null
        // means the state is unknown.
        if (IsTrackPowerEnabled == enabled)
        {
            return;
        }

        IsTrackPowerEnabled = enabled;
        TrackPowerChanged?.Invoke(this, new TrackPowerChangedEventArgs(enabled));
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("Kein Interface verbunden.");
        }
    }

    private static void ValidateSxAddress(byte address)
    {
        // Valid range 0 to 111, matching the 112-entry snapshot arrays.
        if (address > 111)
        {
            throw new ArgumentOutOfRangeException(
                nameof(address),
                address,
                "SX-Adresse muss zwischen 0 und 111 liegen.");
        }
    }

    private static void ValidateBus(byte bus, byte minimum, byte maximum)
    {
        // For example, RMX passes 1 as both minimum and maximum, so bus 0 is rejected and only bus
        // 1 is accepted.
        if (bus < minimum || bus > maximum)
        {
            throw new ArgumentOutOfRangeException(
                nameof(bus),
                bus,
                $"Für dieses Interface ist nur SX-Bus {minimum} bis {maximum} zulässig.");
        }
    }

    /// <summary>
    /// Collects one reply up to ExpectedLength bytes. Bytes is changed only under `_sync`, and
    /// Completion carries the finished array or the failure to the caller in ExecuteAsync.
    /// </summary>
    private sealed record PendingResponse(int ExpectedLength)
    {
        public List<byte> Bytes { get; } = new();
        public TaskCompletionSource<byte[]> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
