/*
 * Drives InterfaceConnection end to end against SxInterfaceSimulator over a pseudo-terminal,
 * covering track power, address and bit access, snapshots, SX2 slots, decoder parameters, tracing,
 * time-out and range checks. Most tests go through ConnectAsync. It builds a simulator for the
 * profile, lets the test preset its memory, and opens the connection at the profile's fastest baud
 * rate. It also records the simulator and the connection so that DisposeAsync can close them. All
 * connections share one _trace list, which the serial callback fills from whatever thread delivers
 * the bytes, so every access to it takes its lock.
 */
using SxKonfigTool.App;
using SxKonfigTool.Core;
using SxKonfigTool.Core.Decoders;
using SxKonfigTool.Core.Interfaces;
using SxKonfigTool.Stubs;

namespace SxKonfigTool.Tests;

/// <summary>
/// InterfaceConnection as MainWindow builds it, on a pseudo-terminal against the interface
/// stand-in of stubs/.
/// </summary>
public sealed class InterfaceConnectionTests : IAsyncLifetime
{
    /// <summary>
    /// Every connection opened by ConnectAsync; DisposeAsync closes them all before the simulators
    /// go.
    /// </summary>
    private readonly List<IAsyncDisposable> _connections = [];
    private readonly List<IDisposable> _simulators = [];
    /// <summary>
    /// Each block of bytes the connections send or receive, copied with ToArray so every entry
    /// keeps its own bytes.
    /// </summary>
    private readonly List<(SerialDataDirection Direction, byte[] Data)> _trace = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Connections are closed first, while the simulator ports they use still exist.
        foreach (var connection in _connections) await connection.DisposeAsync();
        foreach (var simulator in _simulators) simulator.Dispose();
    }

    private async Task<(SxInterfaceSimulator Simulator, InterfaceConnection Connection)> ConnectAsync(
        string profileId, Action<SxInterfaceSimulator>? prepare = null)
    {
        var profile = InterfaceCatalog.GetRequired(profileId);
        var simulator = new SxInterfaceSimulator(profile.ProtocolId);
        _simulators.Add(simulator);
        // prepare runs before the connection is built, so presets are already in the simulator's
        // memory when the port is opened.
        prepare?.Invoke(simulator);
        // Uses the highest baud rate the profile supports. The callback locks _trace because
        // BusTheInterfaceLacksIsRefusedBeforeSending also counts it under that lock.
        var connection = new InterfaceConnection(profile, profile.SupportedBaudRates.Max(),
            (direction, data) => { lock (_trace) _trace.Add((direction, data.ToArray())); });
        _connections.Add(connection);
        await connection.ConnectAsync(simulator.PortName);
        return (simulator, connection);
    }

    /// <summary>ZS2 answers reads from its monitoring reports, which follow a write shortly after.</summary>
    private static async Task AssertReadsBackAsync(InterfaceConnection connection, byte bus, byte address, byte expected)
    {
        // Polls every 20 ms for up to 3 s until the read matches; after the deadline the last
        // value read goes to Assert.Equal, so a failure shows what actually came back.
        var deadline = DateTime.UtcNow.AddSeconds(3);
        byte actual;
        while ((actual = await connection.ReadSxAddressAsync(bus, address)) != expected && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.Equal(expected, actual);
    }

    [Theory]
    [InlineData("trix-66842", 0)]
    [InlineData("rautenhaus-slx852", 1)]
    [InlineData("muet-mc2004", 1)]
    [InlineData("doehler-haass-fcc", 1)]
    [InlineData("rautenhaus-rmx952", 1)]
    [InlineData("staerz-zs2", 1)]
    public async Task PowerAddressesAndBitsWorkPerProtocol(string profileId, byte bus)
    {
        // Presets bus 0 address 127 before connecting; the connection must then report track power
        // on right after ConnectAsync.
        var (simulator, connection) = await ConnectAsync(profileId, simulator => simulator[0, 127] = 0x80);
        Assert.True(connection.IsTrackPowerEnabled);

        // Switching off must change both the connection's own state and the simulator's.
        await connection.SetTrackPowerAsync(false);
        Assert.False(connection.IsTrackPowerEnabled);
        Assert.False(simulator.TrackPower);
        await connection.SetTrackPowerAsync(true);
        Assert.True(connection.IsTrackPowerEnabled);

        // Worked bits: 0x5A is 0101 1010. Setting bit 0 gives 0101 1011 = 0x5B, and clearing bit 3
        // (value 8) gives 0101 0011 = 0x53, which the simulator's memory must hold as well.
        await connection.WriteSxAddressAsync(bus, 10, 0x5A);
        await AssertReadsBackAsync(connection, bus, 10, 0x5A);
        await connection.SetSxBitAsync(bus, 10, 0, true);
        await AssertReadsBackAsync(connection, bus, 10, 0x5B);
        await connection.SetSxBitAsync(bus, 10, 3, false);
        await AssertReadsBackAsync(connection, bus, 10, 0x53);
        Assert.Equal(0x53, simulator[bus, 10]);
    }

    [Fact]
    public async Task Zs2BitsSetOneAfterAnotherAllStay()
    {
        var (simulator, connection) = await ConnectAsync("staerz-zs2");
        // Reads on this profile are answered from monitoring reports, so the test first waits
        // until address 20 reads back as 0.
        await AssertReadsBackAsync(connection, 0, 20, 0);
        // As the address editor writes 133: bits 0, 2 and 7 one after another. Each write returns
        // once its report has come, so the stand-in holds the value by then.
        foreach (byte bit in new byte[] { 0, 2, 7 }) await connection.SetSxBitAsync(0, 20, bit, true);
        // 1 + 4 + 128 = 133, so no later bit write may have dropped an earlier one.
        Assert.Equal(133, simulator[0, 20]);
    }

    [Fact]
    public async Task BusInterfaceWithoutCommandStationHasNoTrackPower()
    {
        var (_, connection) = await ConnectAsync("rautenhaus-slx852-standalone");
        // Null, not false, is what the connection reports when the profile has no track power.
        Assert.Null(connection.IsTrackPowerEnabled);
        await Assert.ThrowsAsync<NotSupportedException>(() => connection.SetTrackPowerAsync(true));
        // Bus 1 still reads back directly, without polling, on this profile.
        await connection.WriteSxAddressAsync(1, 3, 7);
        Assert.Equal(7, await connection.ReadSxAddressAsync(1, 3));
    }

    [Theory]
    [InlineData("doehler-haass-fcc")]
    [InlineData("staerz-zs2")]
    [InlineData("rautenhaus-rmx952")]
    public async Task BusSnapshotShowsTheInterfaceMemory(string profileId)
    {
        // Bus 1 presets must show at indices 5 and 111, and the different bus 0 value at address 5
        // must not appear in the bus 1 snapshot.
        var (_, connection) = await ConnectAsync(profileId, simulator => { simulator[1, 5] = 0x33; simulator[1, 111] = 0x44; simulator[0, 5] = 0x11; });
        var deadline = DateTime.UtcNow.AddSeconds(3);
        byte?[] values;
        // RMX1 values arrive as SX_READ reports after the monitoring request.
        while ((values = await connection.ReadSxBusSnapshotAsync(1))[111] is null && DateTime.UtcNow < deadline) await Task.Delay(20);
        // 112 entries, addresses 0 to 111; address 106 was not preset, so its 0x20 comes from the
        // simulator itself.
        Assert.Equal(112, values.Length);
        Assert.Equal((byte)0x33, values[5]);
        Assert.Equal((byte)0x44, values[111]);
        Assert.Equal((byte)0x20, values[106]);
    }

    [Fact]
    public async Task FccSx2SlotsAreDecodedPerBus()
    {
        // FccSx2 is laid out in 16-byte blocks from offset 96, one byte per slot in each block, so
        // slot 3's four bytes go to 99, 115, 131 and 147.
        var (_, connection) = await ConnectAsync("doehler-haass-fcc", simulator =>
        {
            // Bus 1, slot 3: SX2 format, address 2 * 100 + 64 + 11 = 275, speed 10 backwards.
            foreach (var (block, value) in new[] { (0, 0x04), (1, 5), (2, 0x2C), (3, 0x8A) })
                simulator.FccSx2[96 + block * 16 + 3] = (byte)value;
        });
        var slot = (await connection.ReadSx2SlotsAsync(1))[3];
        Assert.Equal((Sx2DecoderFormat.Sx2, 275, 10, false), (slot.Format, slot.DecoderAddress, slot.Speed, slot.IsForward));
        // Bus 0 was left unset, so every one of its slots must decode as Empty.
        Assert.All((await connection.ReadSx2SlotsAsync(0)), info => Assert.Equal(Sx2DecoderFormat.Empty, info.Format));
    }

    [Fact]
    public async Task Zs2Sx2SlotsComeFromMonitoringReports()
    {
        // Zs2Sx2 holds six bytes per slot, so slot 2 starts at offset 12.
        var (_, connection) = await ConnectAsync("staerz-zs2", simulator =>
            // Slot 2: DCC short, address 3 << 6 | 10 = 202, raw step 11 = speed 10, forward, light.
            new byte[] { 0x01, 3, 0x2A, 0x0B, 0x01, 0 }.CopyTo(simulator.Zs2Sx2, 12));
        var deadline = DateTime.UtcNow.AddSeconds(3);
        IReadOnlyList<Sx2SlotInfo> slots;
        while ((slots = await connection.ReadSx2SlotsAsync(0)).Any(slot => !slot.IsComplete) && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.Equal((Sx2DecoderFormat.DccShort14Or28, 202, 10, true, true, (byte)1), (slots[2].Format, slots[2].DecoderAddress, slots[2].Speed, slots[2].IsForward, slots[2].Light, slots[2].Functions1To8));
    }

    [Fact]
    public async Task DecoderParametersAreReadWrittenAndVerified()
    {
        var (simulator, connection) = await ConnectAsync("doehler-haass-fcc", simulator =>
        {
            simulator.DecoderParameters[1] = 10;
            simulator.DecoderParameters[2] = 20;
            simulator.DecoderParameters[3] = 30;
        });
        var progress = new Recorder();
        // Parameters are asked for as 3 then 1; the result must hold exactly those two, and
        // parameter 2 must not appear.
        var read = await connection.ReadDecoderParametersAsync(0, [3, 1], progress);
        Assert.Equal(new Dictionary<byte, byte> { [1] = 10, [3] = 30 }, read);
        // The first three progress reports must come in the order select, wait, read, and the
        // first must carry 1.5 s remaining.
        Assert.Equal(
            [DecoderProgrammingProgressAction.SelectParameter, DecoderProgrammingProgressAction.WaitForDecoder, DecoderProgrammingProgressAction.ReadValue],
            progress.Reports.Take(3).Select(report => report.Action));
        Assert.Equal(TimeSpan.FromSeconds(1.5), progress.Reports[0].RemainingTime);

        // The result holds the values read back after writing, and the simulator must hold the new
        // values too.
        var written = await connection.WriteAndReadBackDecoderParametersAsync(0, new Dictionary<byte, byte> { [1] = 11, [3] = 33 }, progress);
        Assert.Equal(new Dictionary<byte, byte> { [1] = 11, [3] = 33 }, written);
        Assert.Equal((11, 33), (simulator.DecoderParameters[1], simulator.DecoderParameters[3]));
        Assert.Contains(progress.Reports, report => report.Action == DecoderProgrammingProgressAction.WaitBeforeVerification);

        // The single-parameter read and write go through the same simulator table as the batch
        // calls.
        Assert.Equal(20, await connection.ReadDecoderParameterAsync(0, 2));
        await connection.WriteDecoderParameterAsync(0, 2, 22);
        Assert.Equal(22, simulator.DecoderParameters[2]);
    }

    [Fact]
    public async Task SerialTraceReachesTheDebugLog()
    {
        // A fresh temporary directory keeps this test's log file apart from any other.
        var directory = Directory.CreateTempSubdirectory("sxkonfig-log-").FullName;
        var log = new DebugLogService(directory);
        log.Enable(() => new DebugLogContext("Trix 66864", "pts", "19200", true));
        var profile = InterfaceCatalog.GetRequired("trix-66842");
        using var simulator = new SxInterfaceSimulator(profile.ProtocolId);
        simulator[0, 127] = 0x80;
        // The await using block disposes the connection before Disable, so every byte traced
        // during connect is logged first.
        await using (var connection = new InterfaceConnection(profile, 19200, (direction, bytes) => log.WriteSerialData(direction, bytes)))
            await connection.ConnectAsync(simulator.PortName);
        log.Disable();

        var lines = File.ReadAllLines(log.CurrentLogPath);
        // Connecting sends 7F 00 and receives the single byte 0x80 preset at address 127, the same
        // frame ProtocolTests expects for a read of address 127. The log lines must end with these
        // exact CSV fields.
        Assert.Contains(lines, line => line.EndsWith("\"Schnittstellendaten\",\"TX; Bytes=2; Hex=7F 00\""));
        Assert.Contains(lines, line => line.EndsWith("\"Schnittstellendaten\",\"RX; Bytes=1; Hex=80\""));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public async Task SilentDeviceMakesConnectTimeOutAndStayClosed()
    {
        // A pseudo-terminal with nothing on its other end never answers.
        using var silent = new PseudoTerminal();
        var profile = InterfaceCatalog.GetRequired("trix-66842");
        await using var connection = new InterfaceConnection(profile, 9600);
        // The connect must end in a TimeoutException rather than hang, and leave the connection
        // closed.
        await Assert.ThrowsAsync<TimeoutException>(() => connection.ConnectAsync(silent.SlavePath));
        Assert.False(connection.IsConnected);
    }

    [Fact]
    public async Task BusTheInterfaceLacksIsRefusedBeforeSending()
    {
        var (_, connection) = await ConnectAsync("trix-66842");
        int sent;
        // Counts the sent entries first; the refused calls below must not add any.
        lock (_trace) sent = _trace.Count(entry => entry.Direction == SerialDataDirection.Sent);
        // This profile has only bus 0, and its addresses end at 111.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => connection.ReadSxAddressAsync(1, 0));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => connection.WriteSxAddressAsync(0, 112, 0));
        lock (_trace) Assert.Equal(sent, _trace.Count(entry => entry.Direction == SerialDataDirection.Sent));
        // The constructor itself rejects 9600 baud for this profile, before any port name is
        // given.
        Assert.Throws<ArgumentOutOfRangeException>(() => new InterfaceConnection(InterfaceCatalog.GetRequired("doehler-haass-fcc"), 9600));
    }

    /// <summary>
    /// Collects every progress report; Report adds under a lock so that concurrent calls cannot
    /// corrupt the list.
    /// </summary>
    private sealed class Recorder : IProgress<DecoderProgrammingProgress>
    {
        public List<DecoderProgrammingProgress> Reports { get; } = [];
        public void Report(DecoderProgrammingProgress value) { lock (Reports) Reports.Add(value); }
    }
}
