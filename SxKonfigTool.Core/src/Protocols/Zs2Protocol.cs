/*
 * Encodes ZS2 host commands as two-byte writes in which the high bit of the first byte marks a
 * write. Addresses 125, 126 and 127 act as the monitoring, bus-selection and power channels. None
 * of the commands expects a reply. Writing to a particular bus needs SelectBus first, and
 * WriteOnBus bundles the two steps in that order. Zs2StreamParser buffers incoming bytes, cuts
 * them into triples and raises AddressChanged or ParseError for each one.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>
/// ZS2-/ZS2+-Protokoll, abgeleitet aus Rocrails <c>zs2.c</c>.
/// Die Drei-Byte-Monitoringsätze müssen auf realer Hardware nachgewiesen werden.
/// </summary>
public static class Zs2Protocol
{
    public const byte MonitoringAddress = 125;
    public const byte BusSelectionAddress = 126;
    public const byte PowerAddress = 127;

    public static SelectrixCommand SelectBus(byte bus)
    {
        ValidateBus(bus);
        // 0xFE equals BusSelectionAddress 126 with the write bit 0x80 set, so this is the same
        // encoding Write(126, bus) would produce.
        return SelectrixCommand.Create(0, [0xFE, bus]);
    }

    public static SelectrixCommand Write(byte address, byte value)
    {
        if (address > 127) throw new ArgumentOutOfRangeException(nameof(address), address, "ZS2-Adresse muss zwischen 0 und 127 liegen.");
        // The high bit marks a write, so address 5 becomes 0x85 and address 127 becomes 0xFF.
        return SelectrixCommand.Create(0, [(byte)(address | 0x80), value]);
    }

    public static IReadOnlyList<SelectrixCommand> WriteOnBus(byte bus, byte address, byte value) =>
        [SelectBus(bus), Write(address, value)];

    public static SelectrixCommand SetMonitoring(bool enabled) => Write(MonitoringAddress, enabled ? (byte)0x80 : (byte)0x40);

    /// <summary>
    /// Bus 0 is selected first, then monitoring is switched off before it is switched on. This
    /// ensures the enable is always a fresh change from off to on.
    /// </summary>
    public static IReadOnlyList<SelectrixCommand> ResetAndEnableMonitoring() =>
        [SelectBus(0), SetMonitoring(false), SetMonitoring(true)];

    /// <summary>
    /// Power off is 0x00 here, unlike the 0x40 that SetMonitoring uses for off.
    /// </summary>
    public static SelectrixCommand SetTrackPower(bool enabled) => Write(PowerAddress, enabled ? (byte)0x80 : (byte)0x00);

    public static bool TryDecodeMonitoringEvent(ReadOnlySpan<byte> frame, out byte bus, out byte address, out byte value)
    {
        // Bus 0/1: Adresse 0..127; virtueller SX2-Bus 2: 0..95.
        if (frame.Length == 3 && frame[0] <= 2 && frame[1] <= (frame[0] == 2 ? 95 : 127))
        {
            bus = frame[0]; address = frame[1]; value = frame[2];
            return true;
        }
        bus = address = value = 0;
        return false;
    }

    private static void ValidateBus(byte bus)
    {
        if (bus > 2) throw new ArgumentOutOfRangeException(nameof(bus), bus, "ZS2-Bus muss 0, 1 oder der virtuelle SX2-Bus 2 sein.");
    }
}

public sealed class Zs2AddressChangedEventArgs(byte bus, byte address, byte value) : EventArgs
{
    public byte Bus { get; } = bus;
    public byte Address { get; } = address;
    public byte Value { get; } = value;
}

public sealed class Zs2ParserErrorEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}

/// <summary>Zerlegt den ZS2-Datenstrom in Dreiertelegramme, die mit einem Bus-Byte 0, 1 oder 2 beginnen.</summary>
public sealed class Zs2StreamParser
{
    /// <summary>
    /// Holds bytes that do not yet form a full triple between calls to Feed.
    /// </summary>
    private readonly List<byte> _buffer = [];

    public event EventHandler<Zs2AddressChangedEventArgs>? AddressChanged;
    public event EventHandler<Zs2ParserErrorEventArgs>? ParseError;
    public int BufferedByteCount => _buffer.Count;

    public void Feed(ReadOnlySpan<byte> data)
    {
        foreach (byte value in data) _buffer.Add(value);
        ProcessBuffer();
    }

    /// <summary>
    /// Drops any partial triple, for example after reconnecting, so old bytes do not combine with
    /// new ones.
    /// </summary>
    public void Reset() => _buffer.Clear();

    private void ProcessBuffer()
    {
        // Bytes are consumed strictly in groups of three, and an invalid triple is dropped as a
        // whole. Once the stream is offset, later triples are judged from that shifted position
        // until Reset or a reconnect.
        while (_buffer.Count >= 3)
        {
            // The triple is copied out before RemoveRange shifts the list. Events are raised
            // synchronously inside Feed. If a handler throws, the exception leaves Feed and the
            // remaining bytes stay in the buffer.
            var frame = new[] { _buffer[0], _buffer[1], _buffer[2] };
            _buffer.RemoveRange(0, 3);
            if (Zs2Protocol.TryDecodeMonitoringEvent(frame, out byte bus, out byte address, out byte value))
                AddressChanged?.Invoke(this, new Zs2AddressChangedEventArgs(bus, address, value));
            else
                ParseError?.Invoke(this, new Zs2ParserErrorEventArgs($"Ungültiges ZS2-Dreiertelegramm {frame[0]:X2} {frame[1]:X2} {frame[2]:X2}; bei anhaltenden Fehlern neu verbinden."));
        }
    }
}
