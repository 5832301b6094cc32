/*
 * Writes and reads a versioned XML snapshot of one decoder's parameter values, keyed by parameter
 * number. Serialize and Parse both pass the numbers through ValidateNumbers, so the set of numbers
 * must match the decoder's catalog parameters exactly. Parse caps the input size, checks the
 * format version and the decoder id, and then rebuilds the byte dictionary. SuggestFileName builds
 * a file name from a decoder name and a timestamp.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace SxKonfigTool.Core.Decoders;

/// <summary>
/// Exakte, versionierte XML-Parameterdatei eines Decoderprofils.
/// </summary>
public static class DecoderParameterFile
{
    /// <summary>
    /// The limit applies both to the string length before parsing and to the XmlReader's document
    /// character count.
    /// </summary>
    public const int MaximumCharacters = 65_536;

    public static string Serialize(
        DecoderDefinition decoder,
        IReadOnlyDictionary<byte, byte> values,
        DateTimeOffset savedAt)
    {
        // Validation runs before any XML is built, so a mismatched dictionary throws without
        // producing output.
        ValidateNumbers(decoder, values.Keys);
        var document = new XDocument(
            new XElement("decoderParameters",
                new XAttribute("version", "1"),
                new XAttribute("decoderId", decoder.Id),
                new XAttribute("decoderName", decoder.NameDe),
                new XAttribute("savedAt", savedAt.ToString("O")),
                values.OrderBy(pair => pair.Key).Select(pair => new XElement("parameter",
                    new XAttribute("number", pair.Key),
                    new XAttribute("value", pair.Value)))));
        return document.ToString();
    }

    public static IReadOnlyDictionary<byte, byte> Parse(string xml, DecoderDefinition decoder)
    {
        ArgumentNullException.ThrowIfNull(xml);
        if (xml.Length > MaximumCharacters)
        {
            throw new InvalidDataException("Die Parameterdatei ist zu groß. / Parameter file is too large.");
        }
        using var reader = new StringReader(xml);
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaximumCharacters,
        };
        using var xmlReader = XmlReader.Create(reader, settings);
        var root = XDocument.Load(xmlReader).Root;
        // The root name must be "decoderParameters" with no namespace, and the version must be
        // exactly the string "1".
        if (root?.Name != "decoderParameters" || (string?)root.Attribute("version") != "1")
        {
            throw new InvalidDataException("Unbekanntes Parameterdateiformat. / Unknown parameter file format.");
        }
        // The decoder id is compared ordinally and case-sensitively here.
        if ((string?)root.Attribute("decoderId") != decoder.Id)
        {
            throw new InvalidDataException("Die Datei gehört nicht zum ausgewählten Decoder. / File does not match the selected decoder.");
        }

        var parsed = new Dictionary<byte, byte>();
        foreach (var element in root.Elements())
        {
            // Parsing aborts on any child that is not a childless parameter, on a number or value
            // that is not plain digits, or on a repeated number. NumberStyles.None rejects signs
            // and whitespace.
            if (element.Name != "parameter" || element.HasElements ||
                !byte.TryParse((string?)element.Attribute("number"), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ||
                !byte.TryParse((string?)element.Attribute("value"), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || !parsed.TryAdd(number, value))
            {
                throw new InvalidDataException("Ungültiger oder doppelter Parameter; Werte müssen 0–255 sein. / Invalid or duplicate parameter; values must be 0–255.");
            }
        }
        ValidateNumbers(decoder, parsed.Keys);
        return parsed;
    }

    private static void ValidateNumbers(DecoderDefinition decoder, IEnumerable<byte> numbers)
    {
        // Both sides are sorted and compared in sequence: values {1,3,5} against catalog {1,3,5}
        // pass, while {1,3} or {1,3,7} throw.
        var expected = decoder.Parameters.Select(parameter => parameter.Number).OrderBy(number => number);
        if (!numbers.OrderBy(number => number).SequenceEqual(expected))
        {
            throw new InvalidDataException("Parameter fehlen oder sind für diesen Decoder unbekannt. / Missing or unknown parameters for this decoder.");
        }
    }

    public static string SuggestFileName(string decoderName, DateTimeOffset timestamp)
    {
        // The Windows-reserved characters are added explicitly, in case the platform list lacks
        // them.
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*".ToCharArray()).ToHashSet();
        // Reserved and control characters become underscores, then spaces and trailing dots are
        // removed, so "A/B." becomes "A_B".
        var safe = new string(decoderName.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(safe)) safe = "Decoder";
        // The invariant culture keeps the timestamp digits in the same format on every system.
        return safe + "-" + timestamp.ToString("yyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".xml";
    }
}
