/*
 * Immutable record pairing an address with a byte value, which may be null, and a highlight flag.
 */
namespace SxKonfigTool.Core.Remote;

public sealed record RemoteMonitorValue(
    int Address,
    byte? Value,
    bool IsHighlighted);
