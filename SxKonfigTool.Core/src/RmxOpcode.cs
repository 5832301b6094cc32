/*
 * Byte-backed opcode values. Numbers that fall between the listed values have no named member.
 */
namespace SxKonfigTool.Core;

public enum RmxOpcode : byte
{
    Ok = 0x00,
    Error = 0x01,
    Mode = 0x03,
    Status = 0x04,
    WriteSx = 0x05,
    ReadSx = 0x06,
    LocoInfo = 0x08,
    RmxChannel = 0x20,
    LocoVelocity = 0x24,
    LocoFunctions = 0x28,
    ProgrammingTrack = 0xC0
}
