/*
 * Three stages for reading a frame, in order: header, length, then payload.
 */
namespace SxKonfigTool.Core;

public enum RmxParserState
{
    WaitForHeader,
    ReadLength,
    ReadPayload
}
