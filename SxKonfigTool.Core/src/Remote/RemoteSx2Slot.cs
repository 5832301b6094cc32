/*
 * Immutable record for one slot, holding every field except the slot number as text.
 */
namespace SxKonfigTool.Core.Remote;

public sealed record RemoteSx2Slot(
    int Slot,
    string Format,
    string Address,
    string Speed,
    string Direction,
    string Light,
    string Functions,
    string State);
