/*
 * Builds classic Trix commands: reads send the address with a dummy byte and pass 1 to Create,
 * writes set bit 7 of the address and pass 0, and SLX852 bus selection is an ordinary write to
 * address 126.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>
/// Protokollbausteine der klassischen Trix-Variante.
/// </summary>
public static class ClassicTrixProtocol
{
    public static SelectrixCommand Read(byte address, byte dummy = 0x00)
    {
        SelectrixValidation.AddressIncludingSystemChannels(address);
        return SelectrixCommand.Create(1, address, dummy);
    }

    public static SelectrixCommand Write(byte address, byte value)
    {
        SelectrixValidation.AddressIncludingSystemChannels(address);
        // Example: address 5 with bit 7 set becomes 0x85.
        return SelectrixCommand.Create(0, (byte)(address | 0x80), value);
    }

    /// <summary>Wählt den Bus eines SLX852-Geräts über Adresse 126 aus.</summary>
    public static SelectrixCommand SelectSlx852Bus(byte bus)
    {
        SelectrixValidation.Bus(bus, 1);
        return Write(126, bus);
    }
}
