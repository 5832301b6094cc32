namespace SxKonfigTool.Core;

/// <summary>
/// ErrorCode holds the interface's error byte. Local framing failures leave it null.
/// </summary>
public sealed class RmxProtocolException : Exception
{
    public RmxProtocolException(string message, byte? errorCode = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    public byte? ErrorCode { get; }
}
