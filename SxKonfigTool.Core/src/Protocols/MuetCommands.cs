/*
 * Operation codes for bit changes and monitoring control. Both enums are byte-backed, so each
 * member casts straight to a single byte.
 */
using SxKonfigTool.Core.Interfaces;

namespace SxKonfigTool.Core.Protocols;

public enum MuetBitOperation : byte
{
    Clear = 0x00,
    Set = 0x01,
    Toggle = 0x02
}

public enum MuetMonitoringOperation : byte
{
    Disable = 0x00,
    Enable = 0x01,
    AddAddress = 0x02,
    RemoveAddress = 0x03,
    AddRange = 0x04,
    RemoveRange = 0x05,
    SetMask = 0x06,
    DisableClock = 0x07,
    EnableClock = 0x08
}
