/*
 * Builds FCC commands, all but the two snapshot requests carrying the bus byte before the channel
 * byte. Snapshot requests send 0x78 plus a selector byte and pass their length constant to Create.
 * A write counts as successful only when the reply is exactly the single byte 0x00.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>FCC-Protokollbausteine.</summary>
public static class FccProtocol
{
    public const int SxBusSnapshotLength = 226;
    public const int Sx2SnapshotLength = 192;

    public static SelectrixCommand ReadSxBusSnapshot()
        => SelectrixCommand.Create(SxBusSnapshotLength, 0x78, 0x03);

    public static SelectrixCommand ReadSx2Snapshot()
        => SelectrixCommand.Create(Sx2SnapshotLength, 0x78, 0xC0);

    public static SelectrixCommand QueryTrackPower(byte bus = 0x00)
    {
        SelectrixValidation.Bus(bus, 1);
        return SelectrixCommand.Create(1, bus, 0x7F, 0x00);
    }

    public static SelectrixCommand SetTrackPower(bool enabled, byte bus = 0x00)
    {
        SelectrixValidation.Bus(bus, 1);
        // 0xFF is 0x7F with bit 7 set, so this is the write form of the channel queried by
        // QueryTrackPower.
        return SelectrixCommand.Create(1, bus, 0xFF, enabled ? (byte)0x80 : (byte)0x00);
    }

    public static SelectrixCommand Read(byte bus, byte address, byte dummy = 0x00)
    {
        SelectrixValidation.Bus(bus, 1);
        SelectrixValidation.Address(address, 111);
        return SelectrixCommand.Create(1, bus, address, dummy);
    }

    public static SelectrixCommand Write(byte bus, byte address, byte value)
    {
        SelectrixValidation.Bus(bus, 1);
        // Write allows addresses only up to the limit 108, while Read passes 111.
        SelectrixValidation.Address(address, 108);
        return SelectrixCommand.Create(1, bus, (byte)(address | 0x80), value);
    }

    public static bool IsSuccessfulWriteResponse(ReadOnlySpan<byte> response) => response.Length == 1 && response[0] == 0x00;
}
