/*
 * Bit flags for interface features, combined with bitwise OR.
 */
namespace SxKonfigTool.Core.Interfaces;

[Flags]
public enum InterfaceCapabilities
{
    None = 0,
    ReadSx = 1 << 0,
    WriteSx = 1 << 1,
    MultipleBuses = 1 << 2,
    Monitoring = 1 << 3,
    BitManipulation = 1 << 4,
    TrackPower = 1 << 5
}
