/*
 * Classifies a protocol description by where its knowledge comes from, or as unverified.
 */
namespace SxKonfigTool.Core.Interfaces;

public enum ProtocolEvidence
{
    ManufacturerProtocolDocumentation,
    ManufacturerOperatingManual,
    ReverseEngineered,
    NotYetVerified
}
