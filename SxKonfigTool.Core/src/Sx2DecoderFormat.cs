/*
 * Names decoder formats, with Empty and Unknown as separate members.
 */
namespace SxKonfigTool.Core;

public enum Sx2DecoderFormat
{
    Empty,
    Sx2,
    DccShort14Or28,
    DccShort126,
    DccLong14Or28,
    DccLong126,
    Motorola,
    Unknown
}
