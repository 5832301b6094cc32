/*
 * Turns a 96-byte bus image of 16 slots into per-slot vehicle records. The FCC layout groups the
 * bytes by kind and is always complete. The ZS2 layout stores each slot's bytes together, and any
 * of them may be missing. Both feed DecodeSlot, which derives format, address, speed, direction,
 * lights and emergency stop.
 */
namespace SxKonfigTool.Core;

/// <summary>
/// Decodiert vollständige SX2-Busabbilder in eine fahrzeugbezogene Anzeigesicht.
/// </summary>
public static class Sx2SlotDecoder
{
    public const int SlotCount = 16;
    public const int BytesPerSlot = 6;
    public const int BytesPerBus = SlotCount * BytesPerSlot;

    public static IReadOnlyList<Sx2SlotInfo> DecodeFccBus(ReadOnlySpan<byte> data)
    {
        if (data.Length != BytesPerBus)
        {
            throw new ArgumentException($"Ein FCC-SX2-Busabbild muss {BytesPerBus} Byte enthalten.", nameof(data));
        }

        var slots = new Sx2SlotInfo[SlotCount];
        // For slot 3, the bytes come from indices 3, 19, 35, 51, 67 and 83.
        for (var slot = 0; slot < SlotCount; slot++)
        {
            // Im FCC-Abbild liegt jedes Slotbyte in einer eigenen Gruppe zu je 16 Slots.
            slots[slot] = DecodeSlot(
                slot,
                data[slot],
                data[SlotCount + slot],
                data[32 + slot],
                data[48 + slot],
                data[64 + slot],
                data[80 + slot],
                isComplete: true);
        }

        return slots;
    }

    public static IReadOnlyList<Sx2SlotInfo> DecodeZs2Bus(IReadOnlyList<byte?> data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Count != BytesPerBus)
        {
            throw new ArgumentException($"Ein ZS2-SX2-Busabbild muss {BytesPerBus} Byte enthalten.", nameof(data));
        }

        var slots = new Sx2SlotInfo[SlotCount];
        for (var slot = 0; slot < SlotCount; slot++)
        {
            // Slot 3 starts at index 18.
            var offset = slot * BytesPerSlot;
            // If any of a slot's six bytes is null, the slot is marked incomplete and the missing
            // bytes decode as zero.
            var isComplete = Enumerable.Range(0, BytesPerSlot).All(index => data[offset + index].HasValue);
            slots[slot] = DecodeSlot(
                slot,
                data[offset].GetValueOrDefault(),
                data[offset + 1].GetValueOrDefault(),
                data[offset + 2].GetValueOrDefault(),
                data[offset + 3].GetValueOrDefault(),
                data[offset + 4].GetValueOrDefault(),
                data[offset + 5].GetValueOrDefault(),
                isComplete);
        }

        return slots;
    }

    private static Sx2SlotInfo DecodeSlot(
        int slot,
        byte preamble,
        byte addressHigh,
        byte addressLow,
        byte speedAndDirection,
        byte functions1To8,
        byte functions9To16,
        bool isComplete)
    {
        var format = DecodeFormat((byte) (preamble & 0x0F));
        // For SX2, high byte 5 and low byte 43 give 2*100 + 64 + 10 = 274. Other non-empty
        // formats, Unknown included, give 5<<6 | 10 = 330. The two lowest bits of the low byte are
        // not part of the address.
        int? decoderAddress = format switch
        {
            Sx2DecoderFormat.Empty => null,
            Sx2DecoderFormat.Sx2 => ((addressHigh / 2) * 100) + ((addressHigh & 1) * 64) + (addressLow >> 2),
            _ => (addressHigh << 6) | (addressLow >> 2),
        };
        var rawSpeed = speedAndDirection & 0x7F;
        // Only DCC formats report an emergency stop, and only when the 7-bit speed is 1.
        var emergencyStop = format is Sx2DecoderFormat.DccShort14Or28
            or Sx2DecoderFormat.DccLong14Or28
            or Sx2DecoderFormat.DccShort126
            or Sx2DecoderFormat.DccLong126
            && rawSpeed == 1;
        var usesSymmetricSpeedSteps = format is Sx2DecoderFormat.DccShort14Or28
            or Sx2DecoderFormat.DccLong14Or28
            or Sx2DecoderFormat.DccShort126
            or Sx2DecoderFormat.DccLong126;
        // DCC and Motorola shift speeds down by one, so raw 0 and 1 both give 0 and raw 5 gives 4.
        var speed = usesSymmetricSpeedSteps || format == Sx2DecoderFormat.Motorola
            ? rawSpeed == 0 ? 0 : rawSpeed - 1
            : rawSpeed;

        // A clear top bit in the speed byte means forward. Bits 1 and 0 of the low address byte
        // give light and auxiliary light, so 43 sets both.
        return new Sx2SlotInfo(
            slot,
            preamble,
            format,
            decoderAddress,
            speed,
            (speedAndDirection & 0x80) == 0,
            (addressLow & 0x02) != 0,
            (addressLow & 0x01) != 0,
            functions1To8,
            functions9To16,
            isComplete)
        {
            IsEmergencyStop = emergencyStop,
        };
    }

    /// <summary>
    /// Receives only the preamble's low nibble. Values 6 and 8 to 15 map to Unknown.
    /// </summary>
    private static Sx2DecoderFormat DecodeFormat(byte format) => format switch
    {
        0 => Sx2DecoderFormat.Empty,
        1 => Sx2DecoderFormat.DccShort14Or28,
        2 => Sx2DecoderFormat.Motorola,
        3 => Sx2DecoderFormat.DccLong14Or28,
        4 => Sx2DecoderFormat.Sx2,
        5 => Sx2DecoderFormat.DccShort126,
        7 => Sx2DecoderFormat.DccLong126,
        _ => Sx2DecoderFormat.Unknown,
    };
}

/// <summary>Fahrzeugsicht eines SX2-Busslots.</summary>
public sealed record Sx2SlotInfo(
    int Slot,
    byte Preamble,
    Sx2DecoderFormat Format,
    int? DecoderAddress,
    int Speed,
    bool IsForward,
    bool Light,
    bool AuxiliaryLight,
    byte Functions1To8,
    byte Functions9To16,
    bool IsComplete)
{
    /// <summary>
    /// Set only by DecodeSlot; otherwise false.
    /// </summary>
    public bool IsEmergencyStop { get; init; }
}
