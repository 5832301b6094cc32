/*
 * Builds outgoing RMX packets through RmxPacket.Create and decodes incoming ones. Builders check
 * that the bus is 0 or 1 and that the SX address is within range before encoding. The decoders
 * follow the Try pattern and set their outputs to zero or false when a packet does not match.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>
/// Seriell-/binäres RMX-Protokoll, abgeleitet aus Rocrails <c>rmx.c</c>.
/// Nicht durch Gerätemitschnitt verifiziert; das Profil bleibt bis dahin <c>ReverseEngineered</c>.
/// </summary>
public static class RmxProtocol
{
    public static RmxPacket Initialize() => RmxPacket.Create(RmxOpcode.Ok, [0x00]);

    public static RmxPacket EnableMonitoring(byte bus)
    {
        ValidateBus(bus);
        return RmxPacket.Create(RmxOpcode.Mode, [bus, 0x20]);
    }

    public static RmxPacket WriteSx(byte bus, byte address, byte value)
    {
        ValidateBus(bus);
        SelectrixValidation.Address(address);
        return RmxPacket.Create(RmxOpcode.WriteSx, [bus, address, value]);
    }

    /// <summary>
    /// Uses the same Mode opcode as EnableMonitoring, but with bus byte 0 and value 0x80 for on or
    /// 0x40 for off; monitoring sends 0x20 instead.
    /// </summary>
    public static RmxPacket SetTrackPower(bool enabled) => RmxPacket.Create(RmxOpcode.Mode, [0x00, enabled ? (byte)0x80 : (byte)0x40]);

    public static bool TryDecodeStatus(RmxPacket packet, out bool trackPowerEnabled)
    {
        if (packet.Opcode == RmxOpcode.Status && packet.Payload.Length >= 1)
        {
            // Only bit 7 of the first payload byte is read, so 0x81 means power on and 0x40 means
            // power off.
            trackPowerEnabled = (packet.Payload.Span[0] & 0x80) != 0;
            return true;
        }
        trackPowerEnabled = false;
        return false;
    }

    public static bool TryDecodeSxUpdate(RmxPacket packet, out byte bus, out byte address, out byte value)
    {
        var payload = packet.Payload.Span;
        // The payload must be exactly three bytes with bus at most 1 and address at most 111. A
        // four-byte ReadSx packet or address 112 is rejected rather than trimmed.
        if (packet.Opcode == RmxOpcode.ReadSx && payload.Length == 3 && payload[0] <= 1 && payload[1] <= 111)
        {
            bus = payload[0];
            address = payload[1];
            value = payload[2];
            return true;
        }
        bus = address = value = 0;
        return false;
    }

    private static void ValidateBus(byte bus)
    {
        if (bus > 1)
            throw new ArgumentOutOfRangeException(nameof(bus), bus, "RMX-SX-Bus muss 0 oder 1 sein.");
    }
}
