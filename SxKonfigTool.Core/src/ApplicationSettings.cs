/*
 * Stores the application settings as a small XML file with a "settings" root and one child element
 * per field. Load returns null when no file exists and fills absent elements with defaults. Save
 * rewrites the whole file through a temporary copy.
 */
using System.Xml.Linq;

namespace SxKonfigTool.Core;

public sealed record ApplicationSettings(string InterfaceId, string Port, int BaudRate, string Language, string ColorScheme);

public sealed class ApplicationSettingsStore(string path)
{
    public ApplicationSettings? Load()
    {
        if (!File.Exists(path)) return null;
        var root = XDocument.Load(path).Root ?? throw new InvalidDataException("settings.xml ist leer.");
        if (root.Name != "settings") throw new InvalidDataException("settings.xml hat ein ungültiges Format.");
        // Absent elements default to interface "", language "de", colorScheme "standard" (the
        // first catalog Id) and baudRate 0. Port has no default and stays null. A non-numeric
        // baudRate makes the int? conversion throw FormatException.
        return new ApplicationSettings(
            (string?)root.Element("interface") ?? "",
            (string?)root.Element("port"),
            (int?)root.Element("baudRate") ?? 0,
            (string?)root.Element("language") ?? "de",
            (string?)root.Element("colorScheme") ?? "standard");
    }

    public void Save(ApplicationSettings settings)
    {
        var document = new XDocument(new XElement("settings",
            new XElement("interface", settings.InterfaceId),
            new XElement("port", settings.Port ?? ""),
            new XElement("baudRate", settings.BaudRate),
            new XElement("language", settings.Language),
            new XElement("colorScheme", settings.ColorScheme)));

        // Schreibt zuerst in eine Zwischendatei und ersetzt danach die Zieldatei.
        var temp = path + ".tmp";
        document.Save(temp);
        // Overwrite must be true, because the target exists after the first save.
        File.Move(temp, path, true);
    }
}
