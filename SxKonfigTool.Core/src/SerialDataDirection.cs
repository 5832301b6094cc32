/*
 * Marks whether serial bytes were sent or received.
 */
namespace SxKonfigTool.Core;

public enum SerialDataDirection
{
    Sent,
    Received
}
