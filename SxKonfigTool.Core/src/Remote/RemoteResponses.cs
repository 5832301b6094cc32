/*
 * Immutable records for interfaces, buses and decoder parameters, including read-back values and
 * optional test-bit state.
 */
namespace SxKonfigTool.Core.Remote;

public sealed record RemoteInterfaceInfo(
    string Id,
    string DisplayName,
    IReadOnlyList<int> BaudRates);

public sealed record RemoteBusInfo(byte Id, string Name);

public sealed record RemoteDecoderParameter(
    byte Number,
    string Name,
    byte Value,
    byte? ReadValue,
    bool IsChanged,
    int? TestBit,
    bool? TestBitValue,
    bool IsTestActive);
