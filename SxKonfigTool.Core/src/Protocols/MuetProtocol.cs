/*
 * Builds commands for the MÜT interface and decodes its two reply shapes. One is a two-byte
 * address/value read reply. The other is a three-byte monitoring event whose first byte holds the
 * bus in 0x80–0x9F. Bus selection, bit changes and monitoring settings are separate commands led
 * by 0xF0 + bus, 0xFE, 0x70 or 0x71.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>Protokollbausteine für ältere Rautenhaus-MÜT-Schnittstellen.</summary>
public static class MuetProtocol
{
    public static SelectrixCommand Read(byte address)
    {
        SelectrixValidation.AddressIncludingSystemChannels(address);
        // Unlike the Trix read, no dummy byte follows the address, and Create gets 2 instead of 1.
        return SelectrixCommand.Create(2, address);
    }

    public static SelectrixCommand Write(byte address, byte value)
    {
        SelectrixValidation.AddressIncludingSystemChannels(address);
        return SelectrixCommand.Create(0, (byte)(address | 0x80), value);
    }

    public static SelectrixCommand SelectBus(byte bus)
    {
        SelectrixValidation.Bus(bus, 31);
        // Buses 0–9 use the single byte 0xF0 + bus, so bus 3 becomes 0xF3. Buses 10–31 send 0xFE
        // followed by the bus number.
        return bus <= 9 ? SelectrixCommand.Create(0, (byte)(0xF0 + bus)) : SelectrixCommand.Create(0, 0xFE, bus);
    }

    public static SelectrixCommand ModifyBit(byte address, byte bit, MuetBitOperation operation)
    {
        SelectrixValidation.Address(address, 111);
        if (bit > 7)
        {
            throw new ArgumentOutOfRangeException(nameof(bit), bit, "Bit muss zwischen 0 und 7 liegen.");
        }

        // The operation sits above bit 3 and the bit index in bits 0–2: operation 1 with bit 5
        // gives 8 + 5 = 13. checked throws OverflowException for operation values of 32 or more.
        byte operationByte = checked((byte)((((byte)operation) * 8) + bit));
        return SelectrixCommand.Create(0, 0x70, address, operationByte);
    }

    public static SelectrixCommand SetMonitoring(bool enabled) => SelectrixCommand.Create(0, 0x71, enabled ? (byte)1 : (byte)0);

    public static SelectrixCommand MonitorAddress(byte address, bool enabled)
    {
        SelectrixValidation.Address(address, 111);
        return SelectrixCommand.Create(0, 0x71, enabled ? (byte)2 : (byte)3, address);
    }

    public static SelectrixCommand SetMonitoringMask(byte address, byte mask)
    {
        SelectrixValidation.Address(address, 111);
        return SelectrixCommand.Create(0, 0x71, 0x06, address, mask);
    }

    public static bool TryDecodeReadResponse(ReadOnlySpan<byte> response, out byte address, out byte value)
    {
        // Accepts addresses 0–111 plus 126 and 127. Any other address or reply length returns
        // false with both outputs zero.
        if (response.Length == 2 &&
            response[0] is <= 111
                or 126 or 127)
        {
            address = response[0];
            value = response[1];
            return true;
        }

        address = value = 0x00;
        return false;
    }

    public static bool TryDecodeMonitoringEvent(ReadOnlySpan<byte> response, out byte bus, out byte address, out byte value)
    {
        if (response.Length == 3 &&
            response[0] is >= 0x80 and <= 0x9F &&
            response[1] <= 111)
        {
            // Example: first byte 0x83 yields bus 3.
            bus = (byte)(response[0] - 0x80);
            address = response[1];
            value = response[2];
            return true;
        }

        bus = address = value = 0x00;
        return false;
    }
}
