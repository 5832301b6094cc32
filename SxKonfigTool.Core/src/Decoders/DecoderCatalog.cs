/*
 * Reads an XML decoder catalog into immutable records. A root "decoders" element holds "decoder"
 * elements, each with an id, a German and an English name, and "parameter" children. Each
 * parameter carries a byte number, two names and an optional test action made of a bit and a
 * value. Load(string) opens the file and hands the stream to Load(Stream), which builds each
 * decoder through ParseDecoder, ParseParameter and ParseTestAction, with RequiredAttribute reading
 * the attributes. Any structural problem throws InvalidDataException, so a caller gets either a
 * fully validated list or an exception.
 */
using System.Xml.Linq;

namespace SxKonfigTool.Core.Decoders;

/// <summary>
/// Testaktion eines Decoderparameters: zu setzendes Bit (0–7) und sein Wert.
/// </summary>
public sealed record DecoderParameterTestAction(byte Bit, bool Value);

/// <summary>Ein Decoderparameter mit deutschem und englischem Namen.</summary>
public sealed record DecoderParameterDefinition(
    byte Number,
    string NameDe,
    string NameEn,
    DecoderParameterTestAction? TestAction = null);

/// <summary>Ein Decoderprofil mit deutschem und englischem Namen.</summary>
public sealed record DecoderDefinition(
    string Id,
    string NameDe,
    string NameEn,
    IReadOnlyList<DecoderParameterDefinition> Parameters);

/// <summary>
/// Lädt den Decoderkatalog aus einer XML-Datei oder einem Stream.
/// </summary>
public static class DecoderCatalog
{
    /// <summary>
    /// Lädt einen Katalog aus dem angegebenen Dateipfad.
    /// </summary>
    public static IReadOnlyList<DecoderDefinition> Load(string path)
    {
        LegacyGuard.NotNullOrWhiteSpace(path, nameof(path));
        // The stream is disposed when this method returns, after Load(Stream) has read the whole
        // document.
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    /// <summary>
    /// Liest einen XML-Decoderkatalog und validiert Pflichtattribute,
    /// Eindeutigkeit und Testaktionen.
    /// </summary>
    public static IReadOnlyList<DecoderDefinition> Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var document = XDocument.Load(stream, LoadOptions.SetLineInfo);
        var root = document.Root;

        if (root is null)
        {
            throw new InvalidDataException("Die Decoderdatei besitzt kein Wurzelelement.");
        }

        // Only the local name is compared.
        if (root.Name.LocalName is not "decoders")
        {
            throw new InvalidDataException("Das Wurzelelement der Decoderdatei muss 'decoders' heißen.");
        }

        // Decoders are parsed eagerly in document order, and the first invalid one aborts the
        // whole load. Child elements with other names are ignored.
        var decoders = root.Elements("decoder").Select(ParseDecoder).ToArray();
        if (decoders.Length == 0)
        {
            throw new InvalidDataException("Die Decoderdatei enthält keinen Decoder.");
        }

        // IDs are compared case-insensitively, so "abc" and "ABC" count as duplicates and the load
        // fails.
        if (decoders.Select(decoder => decoder.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != decoders.Length)
        {
            throw new InvalidDataException("Decoder-IDs müssen eindeutig sein.");
        }

        return decoders;
    }

    private static DecoderDefinition ParseDecoder(XElement element)
    {
        var id = RequiredAttribute(element, "id");
        var nameDe = RequiredAttribute(element, "name-de");
        var nameEn = RequiredAttribute(element, "name-en");
        // Sorting makes Parameters ascending whatever the file order: numbers 5, 1, 3 are stored
        // as 1, 3, 5.
        var parameters = element.Elements("parameter")
            .Select(ParseParameter)
            .OrderBy(parameter => parameter.Number)
            .ToArray();

        if (parameters.Length == 0)
        {
            throw new InvalidDataException($"Decoder '{id}' enthält keine Parameterdefinitionen.");
        }

        // Two parameters with the same number, for example two numbered 3, reject the whole
        // decoder.
        if (parameters.Select(parameter => parameter.Number).Distinct().Count() != parameters.Length)
        {
            throw new InvalidDataException($"Decoder '{id}' enthält doppelte Parameternummern.");
        }

        return new DecoderDefinition(id, nameDe, nameEn, parameters);
    }

    private static DecoderParameterDefinition ParseParameter(XElement element)
    {
        var numberText = RequiredAttribute(element, "number");
        // Non-numeric text and values outside 0–255, such as "256", fail TryParse and are
        // rejected.
        if (!byte.TryParse(numberText, out var number))
        {
            throw new InvalidDataException($"Ungültige Decoder-Parameternummer '{numberText}'.");
        }

        return new DecoderParameterDefinition(
            number,
            RequiredAttribute(element, "name-de"),
            RequiredAttribute(element, "name-en"),
            ParseTestAction(element));
    }

    private static DecoderParameterTestAction? ParseTestAction(XElement element)
    {
        // A missing attribute yields null; a present one is trimmed before the checks below.
        var testBitText = element.Attribute("test-bit")?.Value.Trim();
        var testValueText = element.Attribute("test-value")?.Value.Trim();

        // When both attributes are absent or blank, the parameter has no test action.
        if (string.IsNullOrWhiteSpace(testBitText) && string.IsNullOrWhiteSpace(testValueText))
        {
            return null;
        }

        // Giving only one attribute of the pair is an error.
        if (string.IsNullOrWhiteSpace(testBitText) || string.IsNullOrWhiteSpace(testValueText))
        {
            throw new InvalidDataException("Testaktionen benötigen sowohl 'test-bit' als auch 'test-value'.");
        }

        // "8" parses as a byte but exceeds 7, so it is rejected just like non-numeric text.
        if (!byte.TryParse(testBitText, out var testBit) || testBit > 7)
        {
            throw new InvalidDataException($"Ungültiges Test-Bit '{testBitText}'. Erlaubt sind 0 bis 7.");
        }

        // Only the exact strings "0" and "1" are accepted after trimming; "true" or "01" throw.
        var testValue = testValueText switch
        {
            "0" => false,
            "1" => true,
            _ => throw new InvalidDataException($"Ungültiger Testwert '{testValueText}'. Erlaubt sind 0 und 1."),
        };

        return new DecoderParameterTestAction(testBit, testValue);
    }

    private static string RequiredAttribute(XElement element, string name)
    {
        // Surrounding whitespace is removed, and a whitespace-only attribute is treated as
        // missing.
        var value = element.Attribute(name)?.Value.Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new InvalidDataException($"Attribut '{name}' fehlt an Element '{element.Name.LocalName}'.");
    }
}
