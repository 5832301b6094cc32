/*
 * Immutable record describing one remote decoder by id and name, with its parameter list.
 */
using System.Collections.Generic;

namespace SxKonfigTool.Core.Remote;

public sealed record RemoteDecoderInfo(
    string Id,
    string Name,
    bool HasReadSnapshot,
    IReadOnlyList<RemoteDecoderParameter> Parameters);
