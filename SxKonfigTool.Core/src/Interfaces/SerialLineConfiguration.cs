/*
 * Serial line settings in an immutable record whose instances compare by value.
 */
namespace SxKonfigTool.Core.Interfaces;

public sealed record SerialLineConfiguration(int BaudRate, int DataBits, int StopBits, SerialParityMode Parity, SerialHandshakeMode Handshake);
