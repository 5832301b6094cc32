/*
 * Immutable record holding one timestamped view of the remote state: constructor-set members plus
 * four init-only settings that keep their defaults unless a caller sets them.
 */
using System;
using System.Collections.Generic;

namespace SxKonfigTool.Core.Remote;

/// <summary>
/// The nullable bool and byte members can hold null, which is distinct from false or zero.
/// </summary>
public sealed record RemoteStateSnapshot(
    int ApiVersion,
    string ProductVersion,
    string Language,
    bool IsConnected,
    bool IsBusy,
    string ConnectionStatus,
    string Error,
    string SelectedInterfaceId,
    string SelectedPort,
    int SelectedBaudRate,
    bool? TrackPowerEnabled,
    bool? ProgrammingModeActive,
    byte? SelectedProgrammingBus,
    byte? SelectedMonitorBus,
    string SelectedDecoderId,
    IReadOnlyList<RemoteInterfaceInfo> Interfaces,
    IReadOnlyList<string> Ports,
    IReadOnlyList<RemoteBusInfo> Buses,
    IReadOnlyList<RemoteDecoderInfo> Decoders,
    IReadOnlyList<byte> GeneralValues,
    IReadOnlyList<RemoteMonitorValue> Monitor,
    IReadOnlyList<RemoteSx2Slot> Sx2Slots,
    string ProgressText,
    DateTimeOffset Timestamp)
{
    /// <summary>
    /// These four sit outside the positional list, so they are set with an object initializer or a
    /// with expression; otherwise the defaults shown apply.
    /// </summary>
    public string ColorScheme { get; init; } = "standard";
    public IReadOnlyList<AppearanceScheme> ColorSchemes { get; init; } = AppearanceCatalog.All;
    public bool SupportsTrackPower { get; init; } = true;
    public bool SupportsWholeAddressWrite { get; init; } = true;
}
