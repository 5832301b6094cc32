/*
 * Holds the built-in help text as two fixed lists of sections, one German and one English, and
 * returns one of them according to a language flag. Each section is a title, an introduction and
 * ordered steps. The nine sections run in the same order, with the same number of steps, in both
 * languages. Both lists are built once during type initialization, and every call returns the same
 * instances. The text describes behaviour decided by other code, such as the monitor interval and
 * the debug log format, so it has to be edited when that behaviour changes.
 */
namespace SxKonfigTool.Core;

/// <summary>
/// One help topic. Its number is part of Title, as in "1. ", so moving a section also means
/// renaming its title. Steps keeps the order written in the catalog. As a record it compares by
/// value, but Steps is compared as a list reference, not by its contents, so two sections with
/// equal texts held in separate lists are not equal.
/// </summary>
public sealed record HelpSection(string Title, string Introduction, IReadOnlyList<string> Steps);

/// <summary>
/// Pure data plus a selector: nothing changes after type initialization, so concurrent callers only
/// read the same fixed lists.
/// </summary>
public static class HelpCatalog
{
    /// <summary>
    /// Only two languages exist. Passing true gives German and passing false gives English, so
    /// every caller that passes false gets English. Adding a third language needs another list and
    /// a different parameter, since a bool can choose only between two.
    /// </summary>
    public static IReadOnlyList<HelpSection> GetSections(bool isGerman)
    {
        // The stored list itself is returned, not a copy. Its type is IReadOnlyList, so callers
        // cannot add or remove sections through this reference.
        return isGerman ? GermanSections : EnglishSections;
    }

    /// <summary>
    /// German sections 1 to 9. UI labels are written inline between „…“ marks as plain text, so
    /// renaming a control does not update them here. Several steps state facts that other code
    /// decides. Section 5 says fast interfaces pause 0.1 seconds between monitor scans, which
    /// matches the 100 ms that MonitorRefreshPolicy gives rmx, zs2 and fcc. Section 6 describes the
    /// daily CSV-style log with TX or RX, byte count and hex value that DebugLogService writes.
    /// Changing that code without this text, or the other way round, leaves the help wrong.
    /// </summary>
    private static readonly IReadOnlyList<HelpSection> GermanSections =
    [
        new("1. Verbindung herstellen",
            "Wählen Sie zuerst Interface-Protokoll, COM-Port und eine vom Interface unterstützte Baudrate.",
            ["Mit „Verbinden“ wird der Port geöffnet und das gewählte Protokoll initialisiert. Nach erfolgreicher Verbindung werden die drei Arbeitsregister freigeschaltet.", "Mit „Trennen“ beenden Sie die Verbindung. Prüfen Sie bei Fehlern COM-Port, Baudrate, Interfacemodus beziehungsweise DIP-Schalter und Verkabelung.", "Die Statuszeile zeigt Programmversion, Interface, COM-Port, Baudrate und Verbindungszustand."]),

        new("2. Gleisspannung",
            "Die Schaltfläche in den Programmiermasken zeigt den von der Zentrale gemeldeten Zustand und wird automatisch zyklisch aktualisiert.",
            ["Grün bedeutet: Gleisspannung aus. Rot bedeutet: Gleisspannung an. Grau bedeutet: Zustand noch unbekannt.", "Ein Klick schaltet die Gleisspannung um; „Status neu abfragen“ fordert den Zustand sofort erneut an.", "Eine Änderung direkt an der Zentrale wird durch die Hintergrundabfrage in der Oberfläche sichtbar.", "Bei ZS2 wird das Monitoring einmal aktiviert. Laufende Änderungsmeldungen aktualisieren die Anzeige; „Status neu abfragen“ fordert bei Bedarf ein neues Busabbild an."]),

        new("3. Decoder-spezifische Programmierung",
            "Wählen Sie Programmierbus und Decoder. Die Parameterliste und Testmöglichkeiten stammen aus der mitgelieferten Decoderdefinition.",
            ["Die Bearbeitung wird erst freigegeben, wenn SX-Adresse 106, Bit 5 den aktiven Decoder-Programmiermodus meldet.", "„Decoder lesen“ liest alle Parameter aufsteigend. Der gelesene Wert erscheint getrennt vom bearbeitbaren Wert.", "„Decoder schreiben“ schreibt alle angezeigten Benutzerwerte. „Decoder schreiben Änderungen“ schreibt nach einem vollständigen Lesevorgang nur veränderte Werte.", "Geschriebene Werte werden anschließend zurückgelesen und geprüft. Das Fortschrittsfenster zeigt Vorgang und Restzeit.", "Neben der Decoder-Auswahl öffnen „Decoderparameter Datei lesen“ und „Decoderparameter Datei speichern“ XML-Dateien mit allen aktuellen Eingabewerten des gewählten Decoders. Die Dateidialoge starten im aktuellen Arbeitsverzeichnis; als Name wird Decodername-JJMMTT_HHMMSS.xml vorgeschlagen.", "Eine Datei muss zum gewählten Decoder passen und alle seine Parameter mit Werten von 0 bis 255 genau einmal enthalten. Laden ändert nur Eingabefelder und schreibt nichts auf den SX-Bus. „Parameter ausgelesen“ bleibt unverändert; erst „Decoder schreiben“ überträgt die geladenen Werte. Änderungen-Schreiben benötigt weiterhin einen echten vorherigen Lesevorgang.", "Dateiaktionen sind bei aktiver Verbindung und gewähltem Decoder möglich, auch ohne Decoder-Programmiermodus, aber nicht während laufender Vorgänge. Mobil wird eine Datei vom Smartphone gewählt beziehungsweise dort gespeichert; PC- und Android-Dateien sind austauschbar.", "Bei unterstützten Decodern senden Testschaltflächen einen Testwert über SX-Adresse 0; der erkannte Zustand wird grün markiert."]),

        new("4. Allgemeine Programmiermaske",
            "Diese Maske erlaubt den direkten Zugriff auf die SX-Adressen 0, 1 und 2 des gewählten Programmierbusses.",
            ["Werte können dezimal oder bitweise eingegeben werden.", "„Test senden“ überträgt SX-Adresse 0. Beim Lesen wird SX-Adresse 1 gesendet, eine Sekunde gewartet und SX-Adresse 2 gelesen.", "Beim Schreiben wird SX-Adresse 1 gesendet, eine Sekunde gewartet und anschließend SX-Adresse 2 geschrieben. Während des Ablaufs sind Eingaben gesperrt."]),

        new("5. SX-Bus-Monitor und SX2",
            "Der Monitor liest alle 112 SX-Adressen des gewählten Busses automatisch ein.",
            ["Geänderte Werte werden eine Sekunde gelb hervorgehoben. Ein Klick auf eine Adressnummer öffnet den Editor für Dezimalwert und einzelne Bits.", "„Alle Bits 0“ setzt den Dezimalwert auf 0. „Alle Bits 1“ setzt alle acht Bits und damit den Dezimalwert auf 255.", "„Sofort schreiben“ ist beim Öffnen inaktiv. Aktiviert werden nur geänderte Bits übertragen. „Schreiben“ überträgt dagegen den vollständigen Bytewert, sofern das Interface dies unterstützt; andernfalls nur die geänderten Bits.", "Schnelle Interfaces verwenden eine Pause von 0,1 Sekunden zwischen vollständigen Monitorabfragen.", "Bei FCC und ZS2 werden – soweit vom Interface geliefert – zusätzlich dekodierte SX2-, DCC- und Motorola-Slots angezeigt."]),

        new("6. Debug-Log",
            "Über das Menü „Debug-Log“ kann die tägliche Protokollierung ein- oder ausgeschaltet werden.",
            ["Die Logdatei enthält System-, Verbindungs-, Kommunikations- und Fehlerinformationen im CSV-Stil.", "Bei aktivem Debug-Log werden gesendete und empfangene Schnittstellenbytes als TX beziehungsweise RX mit Länge und Hexwert aufgezeichnet.", "„Debug-Log im Explorer anzeigen“ öffnet den Speicherort der aktuellen Logdatei."]),

        new("7. Sprache und Programminformationen",
            "Die Sprache kann im Kopfband jederzeit zwischen Deutsch und Englisch umgeschaltet werden.",
            ["Links neben der Sprache stehen fünf Farbschemata zur Wahl. Interface, COM-Port, Baudrate, Sprache und Farbschema werden in settings.xml neben der EXE gespeichert und beim nächsten Start wiederhergestellt.", "Die Farbschemata stehen in der Reihenfolge Standard, DB AG, DR, DB und DRG. Ohne gespeicherte Auswahl gilt Standard. Für die übrigen Einstellungen gelten beim ersten Start die alphabetisch beziehungsweise numerisch ersten Auswahlwerte. Ein nicht mehr vorhandener COM-Port wird durch den ersten verfügbaren ersetzt. Der Programmordner muss für settings.xml beschreibbar sein.",
            "„Rautenhaus SLX852+SLX850“ bezeichnet die Kombination mit Zentrale. „Rautenhaus SLX852 Bus-Interface ohne Zentrale“ unterstützt SX0/SX1, aber keine Gleisspannungsschaltung oder -abfrage.", "„Hilfe → Über / Info“ zeigt Programmversion, Autor, Website und E-Mail-Adresse.", "Website und E-Mail-Adresse öffnen die unter Windows eingestellten Standardprogramme."]),

        new("8. WLAN-Fernbedienung",
            "Über „WLAN → Server und Android-App“ kann die mobile Bedienung im lokalen Netzwerk gestartet werden.",
            ["Der Standardport ist 53142. Im Serverdialog kann zwischen dem App-QR-Code und einem Browser-QR-Code für die mobile Webseite umgeschaltet werden.", "Alle verbundenen Geräte erhalten den Zustand automatisch per WebSocket. Schreib- und Programmiervorgänge werden serverseitig gegeneinander gesperrt.", "Der Server besitzt gemäß Anforderung keine Anmeldung. Verwenden Sie ihn ausschließlich in einem vertrauenswürdigen privaten WLAN und schalten Sie ihn anschließend wieder aus."]),

        new("9. Sicher arbeiten",
            "Prüfen Sie vor Schreib- und Testvorgängen, ob Programmierbus und Decodertyp korrekt gewählt sind.",
            ["Trennen Sie während einer laufenden Programmieroperation weder Interface noch Decoder.", "Nutzen Sie Rücklesewert und Prüfergebnis, um eine erfolgreiche Übertragung zu bestätigen."])
    ];

    /// <summary>
    /// English sections in the same order as the German list, so index i is the same topic in both.
    /// Each section has the same number of steps in both lists, for example eight in section 3 and
    /// five in section 7. The wording is not a literal translation. A step added or changed in one
    /// list needs the matching edit in the other, or the two languages give different instructions.
    /// Figures such as SX address 106 bit 5, the 112 monitor addresses, the value range 0 to 255
    /// and the default port appear in both lists and must change together. UI labels appear here
    /// without quote marks, as in Read decoder.
    /// </summary>
    private static readonly IReadOnlyList<HelpSection> EnglishSections =
    [
        new("1. Establishing a connection",
            "First select the interface protocol, COM port and a baud rate supported by the interface.",
            ["Connect opens the port and initializes the selected protocol. The three work tabs become available after a successful connection.", "Disconnect closes the connection. If an error occurs, check the COM port, baud rate, interface mode or DIP switches, and cabling.", "The status bar shows the program version, interface, COM port, baud rate and connection state."]),

        new("2. Track power",
            "The button in both programming views shows the state reported by the command station and is refreshed automatically.",
            ["Green means track power off, red means track power on, and grey means the state is not yet known.", "Click the button to change the state; Refresh status requests it immediately.", "A change made directly at the command station is reflected by background polling.", "ZS2 monitoring is enabled once. Ongoing change events update the display; Refresh status requests a new snapshot when needed."]),

        new("3. Decoder-specific programming",
            "Select the programming bus and decoder. The parameter list and test options are provided by the bundled decoder definition.",
            ["Editing is enabled only when SX address 106, bit 5 reports that decoder programming mode is active.", "Read decoder reads all parameters in ascending order. The value read is shown separately from the editable value.", "Write decoder writes all displayed user values. Write decoder changes writes only modified values after a complete read.", "Written values are read back and verified. The progress window shows the current operation and remaining time.", "Load decoder parameter file and Save decoder parameter file next to the decoder selector use XML files containing all current input values. Windows dialogs start in the current working directory and suggest DecoderName-YYMMDD_HHMMSS.xml.", "A file must match the selected decoder and contain each of its parameters exactly once, with values from 0 to 255. Loading changes inputs only, without writing to the SX bus or modifying hardware readbacks. Use Write decoder to transfer values. Write changes still requires a previous real hardware read.", "File operations require a connection and selected decoder, but not programming mode, and are unavailable during running operations. Mobile files are selected from or saved to the smartphone. PC and Android files are interchangeable.", "For supported decoders, test buttons send a test value via SX address 0; the detected state is highlighted in green."]),

        new("4. General programming",
            "This view provides direct access to SX addresses 0, 1 and 2 on the selected programming bus.",
            ["Values can be entered as decimals or individual bits.", "Send test transmits SX address 0. Reading sends SX address 1, waits one second and reads SX address 2.", "Writing sends SX address 1, waits one second and then writes SX address 2. Inputs are locked during the operation."]),

        new("5. SX bus monitor and SX2",
            "The monitor automatically reads all 112 SX addresses of the selected bus.",
            ["Changed values are highlighted in yellow for one second. Click an address number to edit its decimal value or individual bits.", "All bits 0 sets the decimal value to 0. All bits 1 sets all eight bits and therefore the decimal value to 255.", "Immediate write starts disabled and transmits only changed bits. Manual Write sends the complete byte if supported by the interface, otherwise only changed bits.", "Fast interfaces pause for 0.1 seconds between complete monitor scans.", "For FCC and ZS2, decoded SX2, DCC and Motorola slots are also shown when supplied by the interface."]),

        new("6. Debug log",
            "Use the Debug log menu to enable or disable daily logging.",
            ["The log contains system, connection, communication and error information in CSV style.", "When debug logging is enabled, transmitted and received interface bytes are recorded as TX or RX with their length and hexadecimal value.", "Show debug log in Explorer opens the folder containing the current log file."]),

        new("7. Language and program information",
            "The header lets you switch between German and English at any time.",
            ["Choose one of five colour schemes to the left of the language selector. Interface, COM port, baud rate, language and colour scheme are saved in settings.xml next to the EXE and restored at startup.", "Colour schemes are ordered Standard, DB AG, DR, DB and DRG. Without a saved choice, Standard is used. Other first-run defaults use the alphabetically or numerically first choices. Missing COM ports fall back to the first available port. The program folder must be writable.",
                "Rautenhaus SLX852+SLX850 selects the command-station combination. Rautenhaus SLX852 Bus-Interface ohne Zentrale supports SX0/SX1 without track-power commands or polling.", "Help → About shows the program version, author, website and email address.", "The website and email address open the Windows default applications."]),

        new("8. Wi-Fi remote control",
            "Use Wi-Fi → Server and Android app to start mobile operation on the local network.",
            ["The default port is 53142. The server dialog can switch between an app QR code and a browser QR code for the mobile web page.", "All connected devices receive state updates automatically via WebSocket. The server prevents simultaneous write and programming operations.", "As specified, the server has no sign-in. Use it only on a trusted private Wi-Fi network and stop it afterwards."]),

        new("9. Working safely",
            "Before writing or testing, verify that the programming bus and decoder type are correct.",
            ["Do not disconnect the interface or decoder while a programming operation is running.", "Use the read-back value and verification result to confirm successful transmission."])
    ];
}
