/*
 * Immutable description of one interface model as the catalog stores it;
 * DefaultSerialConfiguration may be null.
 */
namespace SxKonfigTool.Core.Interfaces;

public sealed record InterfaceProfile(
    string Id,
    string Manufacturer,
    string DisplayName,
    string ProtocolId,
    IReadOnlyList<int> SupportedBaudRates,
    SerialLineConfiguration? DefaultSerialConfiguration,
    InterfaceCapabilities Capabilities,
    ProtocolEvidence Evidence,
    string EvidenceNote);
