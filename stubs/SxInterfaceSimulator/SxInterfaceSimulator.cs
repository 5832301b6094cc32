// Stand-in for the SX interface hardware: a command station or bus interface with SX buses 0 and 1,
// the SX2 images of FCC and ZS2, and a decoder on the programming bus. It understands the frames
// that the program's protocol classes send, per protocol id of InterfaceCatalog, and computes every
// answer from its memory.
namespace SxKonfigTool.Stubs;

public sealed class SxInterfaceSimulator : IDisposable
{
    public const byte ProgrammingModeAddress = 106;
    public const byte PowerAddress = 127;
    private readonly string _protocolId;
    private readonly PseudoTerminal _terminal = new();
    private readonly object _sync = new();
    private readonly List<byte> _input = [];
    /// <summary>Buses 0 and 1, addresses 0 to 127; address 127 (bit 7 = track power) exists once.</summary>
    private readonly byte[][] _buses = [new byte[128], new byte[128]];
    private readonly Thread _thread;
    private volatile bool _stopping;
    private byte _selectedBus;
    private bool _zs2Monitoring;

    public SxInterfaceSimulator(string protocolId)
    {
        if (protocolId is not ("trix-classic" or "rautenhaus-sx" or "muet" or "fcc" or "rmx" or "zs2"))
            throw new ArgumentException($"Unknown protocol id '{protocolId}'.", nameof(protocolId));
        _protocolId = protocolId;
        // The decoder on the programming bus reports programming mode: SX 106, bit 5.
        _buses[0][ProgrammingModeAddress] = _buses[1][ProgrammingModeAddress] = 0x20;
        _thread = new Thread(Serve) { IsBackground = true, Name = "SX interface simulator" };
        _thread.Start();
    }

    public string PortName => _terminal.SlavePath;
    /// <summary>Stored values of the decoder on the programming bus, by parameter number.</summary>
    public byte[] DecoderParameters { get; } = new byte[256];
    /// <summary>FCC SX2 image: 96 bytes per bus, each of the six slot bytes in its own block of 16.</summary>
    public byte[] FccSx2 { get; } = new byte[192];
    /// <summary>ZS2 SX2 bus 2: six contiguous bytes per slot.</summary>
    public byte[] Zs2Sx2 { get; } = new byte[96];
    public bool TrackPower => (this[0, PowerAddress] & 0x80) != 0;

    public byte this[int bus, int address]
    {
        get { lock (_sync) return Slot(bus, address); }
        set { lock (_sync) Slot(bus, address) = value; }
    }

    public void Dispose()
    {
        _stopping = true;
        _thread.Join();
        _terminal.Dispose();
    }

    private void Serve()
    {
        var buffer = new byte[4096];
        while (!_stopping)
        {
            var count = _terminal.Read(buffer, 50);
            if (count == 0) continue;
            var output = new List<byte>();
            lock (_sync)
            {
                _input.AddRange(buffer.AsSpan(0, count));
                int consumed;
                while (_input.Count > 0 && (consumed = Handle(output)) > 0) _input.RemoveRange(0, consumed);
            }

            if (output.Count > 0) _terminal.Write(output.ToArray());
        }
    }

    /// <summary>Answers the first complete frame in _input and returns its length, or 0 while it is incomplete.</summary>
    private int Handle(List<byte> output) => _protocolId switch
    {
        "muet" => HandleMuet(output),
        "fcc" => HandleFcc(output),
        "rmx" => HandleRmx(output),
        "zs2" => HandleZs2(output),
        _ => HandleClassic(output)
    };

    /// <summary>Trix and Rautenhaus: [address, dummy] reads one byte, [0x80 | address, value] writes.</summary>
    private int HandleClassic(List<byte> output)
    {
        if (_input.Count < 2) return 0;
        var address = _input[0] & 0x7F;
        if ((_input[0] & 0x80) == 0) output.Add(Slot(_selectedBus, address));
        // SLX852: writing 0 or 1 to address 126 selects the bus.
        else if (address == 126) { if (_input[1] <= 1) _selectedBus = _input[1]; }
        else Write(_selectedBus, address, _input[1]);
        return 2;
    }

    /// <summary>MÜT: 0xF0 + bus or 0xFE, bus selects; [address] reads; [0x80 | address, value] writes; [0x70, address, operation * 8 + bit] changes one bit.</summary>
    private int HandleMuet(List<byte> output)
    {
        var first = _input[0];
        if (first is 0xF0 or 0xF1) { _selectedBus = (byte)(first - 0xF0); return 1; }
        if (first < 0x80 && first != 0x70) { output.Add(first); output.Add(Slot(_selectedBus, first)); return 1; }
        var length = first == 0x70 ? 3 : 2;
        if (_input.Count < length) return 0;
        if (first == 0xFE) { if (_input[1] <= 1) _selectedBus = _input[1]; }
        else if (first == 0x70)
        {
            var mask = 1 << (_input[2] & 7);
            var value = Slot(_selectedBus, _input[1]);
            Write(_selectedBus, _input[1], (byte)((_input[2] >> 3) switch { 0 => value & ~mask, 1 => value | mask, _ => value ^ mask }));
        }
        else Write(_selectedBus, first & 0x7F, _input[1]);
        return length;
    }

    /// <summary>FCC: [bus, address, dummy] reads, [bus, 0x80 | address, value] writes (answer 0), [bus, 0x7F, 0] and [bus, 0xFF, state] query and set track power, [0x78, 0x03] and [0x78, 0xC0] send the bus and SX2 snapshots.</summary>
    private int HandleFcc(List<byte> output)
    {
        if (_input.Count < 2) return 0;
        if (_input[0] == 0x78)
        {
            if (_input[1] == 0xC0) output.AddRange(FccSx2);
            // 113 bytes per bus: addresses 0 to 111, then address 127.
            else for (var bus = 0; bus < 2; bus++) output.AddRange([.._buses[bus][..112], Slot(bus, PowerAddress)]);
            return 2;
        }

        if (_input.Count < 3) return 0;
        var (busNumber, command, data) = (_input[0], _input[1], _input[2]);
        if (command == 0x7F) output.Add(PowerBit);
        else if (command == 0xFF) { SwitchTrackPower(data & 0x80); output.Add(0); }
        else if ((command & 0x80) != 0) { Write(busNumber, command & 0x7F, data); output.Add(0); }
        else output.Add(Slot(busNumber, command));
        return 3;
    }

    /// <summary>RMX: 0x7D, length, opcode, payload, XOR. Init (0x00) is answered by Ok; mode (0x03) with [bus, 0x20] by Status and an SX_READ (0x06) of every address of that bus, with [0, 0x80 or 0x40] switches track power and answers Status; WriteSx (0x05) by the SX_READ of what it changed and Ok.</summary>
    private int HandleRmx(List<byte> output)
    {
        if (_input[0] != 0x7D) return 1;
        if (_input.Count < 2) return 0;
        var length = _input[1];
        if (length < 4) return 1;
        if (_input.Count < length) return 0;
        var frame = _input.GetRange(0, length);
        if (frame.Aggregate(0, (checksum, value) => checksum ^ value) != 0) return 1;
        var payload = frame[3..^1];
        switch (frame[2])
        {
            case 0x00:
                AddRmxPacket(output, 0x00, 0x00);
                break;
            case 0x03 when payload is [var bus and <= 1, 0x20]:
                AddRmxPacket(output, 0x04, PowerBit);
                for (byte address = 0; address < 112; address++) AddRmxPacket(output, 0x06, bus, address, Slot(bus, address));
                break;
            case 0x03 when payload is [0x00, 0x80 or 0x40]:
                SwitchTrackPower(payload[1] & 0x80);
                AddRmxPacket(output, 0x04, PowerBit);
                break;
            case 0x05 when payload is [var bus and <= 1, var address and <= 111, var value]:
                // The interface reports the written address as it now stands on the bus, and what
                // the decoder changed with it.
                foreach (var changed in Write(bus, address, value).Append(address).Distinct().Where(changed => changed <= 111))
                    AddRmxPacket(output, 0x06, bus, changed, Slot(bus, changed));
                AddRmxPacket(output, 0x00, 0x00);
                break;
        }

        return length;
    }

    private static void AddRmxPacket(List<byte> output, byte opcode, params byte[] payload)
    {
        byte[] packet = [0x7D, (byte)(payload.Length + 4), opcode, .. payload, 0];
        packet[^1] = packet[..^1].Aggregate((byte)0, (checksum, value) => (byte)(checksum ^ value));
        output.AddRange(packet);
    }

    /// <summary>ZS2: every frame is [0x80 | address, value] on the selected bus; address 126 selects the bus, 125 switches monitoring (0x80 on, 0x40 off), 127 track power. Monitoring reports are [bus, address, value].</summary>
    private int HandleZs2(List<byte> output)
    {
        if (_input.Count < 2) return 0;
        var (address, value) = ((byte)(_input[0] & 0x7F), _input[1]);
        switch (address)
        {
            case 126:
                _selectedBus = value;
                break;
            case 125:
                _zs2Monitoring = value == 0x80;
                if (!_zs2Monitoring) break;
                for (byte bus = 0; bus < 2; bus++)
                    foreach (var reported in Enumerable.Range(0, 112).Append(PowerAddress))
                        output.AddRange([bus, (byte)reported, Slot(bus, reported)]);
                for (byte index = 0; index < Zs2Sx2.Length; index++) output.AddRange([2, index, Zs2Sx2[index]]);
                break;
            case PowerAddress:
                Write(0, PowerAddress, value);
                output.AddRange([0, PowerAddress, Slot(0, PowerAddress)]);
                break;
            default:
                if (_selectedBus == 2)
                {
                    if (address >= Zs2Sx2.Length || Zs2Sx2[address] == value) break;
                    Zs2Sx2[address] = value;
                    if (_zs2Monitoring) output.AddRange([2, address, value]);
                    break;
                }

                foreach (var changed in Write(_selectedBus, address, value))
                    if (_zs2Monitoring) output.AddRange([_selectedBus, changed, Slot(_selectedBus, changed)]);
                break;
        }

        return 2;
    }

    /// <summary>
    /// Stores a value and returns the addresses of that bus that changed. The decoder on the
    /// programming bus answers SX 1 (parameter number) with the stored value in SX 2, and stores
    /// what is written to SX 2 for the selected parameter.
    /// </summary>
    private List<byte> Write(int bus, int address, byte value)
    {
        var changed = new List<byte>();
        Set(bus, address, value, changed);
        if (address == 1) Set(bus, 2, DecoderParameters[value], changed);
        else if (address == 2) DecoderParameters[Slot(bus, 1)] = value;
        return changed;
    }

    private void Set(int bus, int address, byte value, List<byte> changed)
    {
        if (Slot(bus, address) == value) return;
        Slot(bus, address) = value;
        changed.Add((byte)address);
    }

    private byte PowerBit => (byte)(Slot(0, PowerAddress) & 0x80);

    /// <summary>Sets bit 7 of address 127 to the 0x80 bit of state and keeps the other bits.</summary>
    private void SwitchTrackPower(int state) => Write(0, PowerAddress, (byte)((Slot(0, PowerAddress) & 0x7F) | (state & 0x80)));

    private ref byte Slot(int bus, int address) => ref _buses[address == PowerAddress ? 0 : bus][address];
}
