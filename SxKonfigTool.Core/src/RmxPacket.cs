/*
 * Builds and checks RMX-128 packets. Create frames an opcode and payload and appends an XOR
 * checksum. Parse accepts received bytes only if the length byte, header and checksum agree.
 * Because the checksum byte is the XOR of all earlier bytes, the XOR over a whole valid packet is
 * zero, which HasValidChecksum tests.
 */
using System.Buffers;

namespace SxKonfigTool.Core;

/// <summary>
/// RMX-128 binary packet according to the R&amp;N manual.
/// Wire format: 0x7D | length | opcode | payload... | XOR(all preceding bytes).
/// The length byte is the complete packet length, including sync, length, opcode and checksum.
/// </summary>
public sealed class RmxPacket
{
    public const byte Header = 0x7D;
    public const int MinimumLength = 4;
    public const int MaximumLength = 255;

    private readonly byte[] _bytes;

    private RmxPacket(byte[] bytes) => _bytes = bytes;
    public int Length => _bytes.Length;
    public RmxOpcode Opcode => (RmxOpcode)_bytes[2];
    public ReadOnlyMemory<byte> Bytes => _bytes;
    /// <summary>
    /// Everything between the opcode and the checksum. A 4-byte packet has an empty payload.
    /// </summary>
    public ReadOnlyMemory<byte> Payload => _bytes.AsMemory(3, _bytes.Length - 4);

    public static RmxPacket Create(RmxOpcode opcode, params byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Adds 4 framing bytes. Example: a 2-byte payload gives total 6, stored as the length
        // byte.
        int total = payload.Length + MinimumLength;
        // 255 minus the 4 framing bytes leaves at most 251 payload bytes, so the total always fits
        // the one length byte.
        if (total > MaximumLength) throw new ArgumentOutOfRangeException(nameof(payload), "RMX packets may contain at most 251 payload bytes.");

        var bytes = new byte[total];
        bytes[0] = Header;
        bytes[1] = checked((byte)total);
        bytes[2] = (byte)opcode;
        payload.CopyTo(bytes, 3);
        // Example: 7D 05 03 01 gives checksum 7D^05^03^01 = 7A.
        bytes[^1] = CalculateChecksum(bytes.AsSpan(0, bytes.Length - 1));
        return new RmxPacket(bytes);
    }

    public static RmxPacket Parse(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length is < MinimumLength or > MaximumLength)
            throw new RmxProtocolException($"Ungültige RMX-Paketlänge {bytes.Length}.");
        if (bytes[0] != Header)
            throw new RmxProtocolException("RMX-Startkennung 0x7D fehlt.");
        if (bytes[1] != bytes.Length)
            throw new RmxProtocolException($"Längenbyte {bytes[1]} stimmt nicht mit {bytes.Length} empfangenen Bytes überein.");
        if (!HasValidChecksum(bytes))
            throw new RmxProtocolException("Ungültige RMX-XOR-Prüfsumme.");
        // The bytes are copied, so the packet does not depend on the caller's buffer.
        return new RmxPacket(bytes.ToArray());
    }

    public static byte CalculateChecksum(ReadOnlySpan<byte> bytes)
    {
        byte checksum = 0;
        foreach (var value in bytes) checksum ^= value;
        return checksum;
    }

    public static bool HasValidChecksum(ReadOnlySpan<byte> packet) => CalculateChecksum(packet) == 0;
}
