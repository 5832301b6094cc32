/*
 * Immutable record of connection details, with the baud rate kept as text, plus a connected flag.
 */
namespace SxKonfigTool.Core;

public sealed record DebugLogContext(string InterfaceName, string ComPort, string BaudRate, bool IsConnected);
