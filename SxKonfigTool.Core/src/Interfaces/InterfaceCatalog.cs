/*
 * Keeps a fixed, in-memory set of interface profiles for SX bus hardware and offers them sorted by
 * display name, along with a lookup by id. Each profile combines a protocol id, the allowed baud
 * rates, a default serial line setting or null, capability flags and a note on how the protocol is
 * backed. The lookup searches the sorted list, so both members see the same entries.
 */
namespace SxKonfigTool.Core.Interfaces;

public static class InterfaceCatalog
{
    /// <summary>
    /// Every Id here is distinct, but ProtocolId is not: several entries share one protocol id.
    /// Each non-null default baud rate also appears in its entry's supported list, for example
    /// 19200 in the seven-rate list. One entry has a null default serial configuration, so callers
    /// must handle null. Declaration order has no effect on callers because All sorts the entries
    /// again.
    /// </summary>
    private static readonly IReadOnlyList<InterfaceProfile> Profiles =
    [
        new("trix-66842", "Trix", "Trix 66864", "trix-classic", [2400, 4800, 9600, 19200],
            new SerialLineConfiguration(9600, 8, 2, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ManufacturerOperatingManual, "Trix-Handbuch: klassisches Zwei-Byte-Format; 9600 Baud ist Werkseinstellung."),

        new("rautenhaus-slx825", "Rautenhaus", "Rautenhaus SLX825", "rautenhaus-sx", [2400, 4800, 9600, 19200],
            new SerialLineConfiguration(9600, 8, 2, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.Monitoring | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ManufacturerProtocolDocumentation, "SLX825-Anleitung: Trix-Format plus Rautenhaus-Überwachung; 9600 Baud ist Standardwert."),

        new("rautenhaus-slx852", "Rautenhaus", "Rautenhaus SLX852+SLX850", "rautenhaus-sx", [9600, 19200, 38400, 57600],
            new SerialLineConfiguration(9600, 8, 2, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses |
            InterfaceCapabilities.Monitoring | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ManufacturerProtocolDocumentation, "SLX852-Anleitung: zwei Busse, Trix-Format plus Rautenhaus-Überwachung; 9600 Baud ist Standardwert."),

        new("rautenhaus-slx852-standalone", "Rautenhaus", "Rautenhaus SLX852 Bus-Interface ohne Zentrale", "rautenhaus-sx", [9600, 19200, 38400, 57600],
            new SerialLineConfiguration(9600, 8, 2, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses | InterfaceCapabilities.Monitoring,
            ProtocolEvidence.ManufacturerProtocolDocumentation, "SLX852 als eigenständiges Businterface: SX0/SX1, keine Gleisspannungssteuerung."),

        new("muet-mc2004", "MÜT", "Müt MC2004", "muet", [2400, 4800, 9600, 14400, 19200, 28800, 38400],
            new SerialLineConfiguration(19200, 8, 1, SerialParityMode.None, SerialHandshakeMode.RtsCts),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses |
            InterfaceCapabilities.Monitoring | InterfaceCapabilities.BitManipulation | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ManufacturerProtocolDocumentation, "mc2004 Kapitel 9.7: Ein-Byte-Leseanforderung, adressierte Antwort und RTS/CTS."),

        new("doehler-haass-fcc", "Döhler & Haass", "Doehler & Haass FCC", "fcc", [230400],
            new SerialLineConfiguration(230400, 8, 1, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ManufacturerProtocolDocumentation, "FCC-Schnittstellendokumentation 1.13: virtueller COM-Port mit fest 230400 Baud, 8N1."),

        new("rautenhaus-rmx952", "Rautenhaus", "Rautenhaus RMX950 / RMX952 / RMX7950USB", "rmx", [57600],
            new SerialLineConfiguration(57600, 8, 2, SerialParityMode.None, SerialHandshakeMode.None),
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses | InterfaceCapabilities.Monitoring | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ReverseEngineered, "Telegrammformat und 57600/8N2 sind aus Rocrail rmx.c abgeleitet; Hardwareverifikation steht aus."),

        new("staerz-zs2", "Stärz", "Stärz ZS2 / ZS2+", "zs2", [9600, 19200, 38400, 57600], null,
            InterfaceCapabilities.ReadSx | InterfaceCapabilities.WriteSx | InterfaceCapabilities.MultipleBuses | InterfaceCapabilities.Monitoring | InterfaceCapabilities.TrackPower,
            ProtocolEvidence.ReverseEngineered, "Telegrammformat und 8N1 sind aus Rocrail zs2.c abgeleitet; die Baudrate muss zur DIP-Schalterstellung passen.")
    ];

    /// <summary>
    /// Static initializers run in textual order, so Profiles must stay declared above this line. If
    /// it were moved below, OrderBy would receive null during type initialization and fail. The
    /// sort uses the current culture, ignores case and runs once, so the resulting order depends on
    /// the culture active at first access. ToArray fixes that order as a snapshot.
    /// </summary>
    public static IReadOnlyList<InterfaceProfile> All { get; } = Profiles.OrderBy(profile => profile.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>
    /// Ids compare ordinally and ignore case, so "TRIX-66842" finds the first entry. An unknown id
    /// throws KeyNotFoundException, and so does a null id, because string.Equals with null on one
    /// side returns false.
    /// </summary>
    public static InterfaceProfile GetRequired(string id) =>
        All.FirstOrDefault(profile => string.Equals(profile.Id, id, StringComparison.OrdinalIgnoreCase)) ??
        throw new KeyNotFoundException($"Unbekanntes Interfaceprofil '{id}'.");
}
