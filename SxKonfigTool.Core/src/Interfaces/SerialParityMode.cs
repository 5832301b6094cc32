/*
 * Parity choices for a serial line: none, odd or even.
 */
namespace SxKonfigTool.Core.Interfaces;

public enum SerialParityMode
{
    None,
    Odd,
    Even
}
