/*
 * Reads the programming-mode flag from bit 5 of a status value, and describes one programming
 * step.
 */
namespace SxKonfigTool.Core.Decoders;

public static class DecoderProgrammingMode
{
    public const byte StatusAddress = 106;
    public const byte StatusBit = 5;
    /// <summary>
    /// The mask is 32, so 0x20 counts as active and 0x1F does not.
    /// </summary>
    public static bool IsActive(byte statusValue) => (statusValue & (1 << StatusBit)) != 0;
}

public sealed record DecoderProgrammingStep(DecoderProgrammingStepType Type, byte Parameter, byte? Value = null);
