/*
 * Reuses the classic Trix read and write encoding, adds monitoring setup as a write to address
 * 126, and decodes two-byte replies that pack bus and address into one byte.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>Protokollbausteine der modernen Rautenhaus-SX-Schnittstellen.</summary>
public static class RautenhausSxProtocol
{
    public static SelectrixCommand Read(byte address, byte dummy = 0x00) => ClassicTrixProtocol.Read(address, dummy);

    public static SelectrixCommand Write(byte address, byte value) => ClassicTrixProtocol.Write(address, value);

    public static SelectrixCommand ConfigureMonitoring(bool enabled, bool includeOwnWrites)
    {
        // Example: enabled with own writes gives 0x80 | 0x20 = 0xA0.
        byte configuration = (byte)((enabled ? 0x80 : 0x40) | (includeOwnWrites ? 0x20 : 0x10));
        return ClassicTrixProtocol.Write(126, configuration);
    }

    public static bool TryDecodeAddressValue(ReadOnlySpan<byte> response, out byte bus, out byte address, out byte value)
    {
        if (response.Length != 2)
        {
            bus = address = value = 0x00;
            return false;
        }

        // Bit 7 is the bus (0 or 1), bits 0–6 the address. The outputs are filled even when the
        // address check below returns false.
        bus = (byte)(response[0] >> 7);
        address = (byte)(response[0] & 0x7F);
        value = response[1];
        return address is <= 111
            or 126 or 127;
    }
}
