/*
 * Defines a fixed catalog of color schemes, each a set of hex color strings keyed by an Id, and
 * resolves a stored Id to a scheme with a fallback. It also builds the website URI and a mailto
 * URI whose subject carries the product version.
 */
namespace SxKonfigTool.Core;

public sealed record AppearanceScheme(
    string Id,
    string Name,
    string Header,
    string Background,
    string Surface,
    string Alternate,
    string Accent,
    string Border);

public static class AppearanceCatalog
{
    public static IReadOnlyList<AppearanceScheme> All { get; } =
    [
        new("standard", "Standard", "#17365D", "#F4F6F8", "#FFFFFF", "#F4F7FA", "#2463A2", "#CBD5E1"),
        new("db-ag", "Deutsche Bahn AG (DB AG)", "#EC0016", "#F4F4F4", "#FFFFFF", "#FCECEF", "#B50011", "#D4BFC2"),
        new("dr", "Deutsche Reichsbahn (DR)", "#354C38", "#F7EEDD", "#FFFCF5", "#F5DEC0", "#944900", "#CABB9E"),
        new("db", "Deutsche Bahn (DB)", "#00414B", "#F3EBDD", "#FFFCF5", "#E4EAE7", "#7C243A", "#B8C8C6"),
        new("drg", "Deutsche Reichsbahn Gesellschaft (DRG)", "#3E4031", "#F2EFE5", "#FFFDF5", "#E8E7DC", "#67342A", "#BFBEAE")
    ];

    /// <summary>
    /// Matching is ordinal and case-sensitive, and null or an unknown Id falls back to All[0], so
    /// Get("DB") returns the "standard" scheme and not "db".
    /// </summary>
    public static AppearanceScheme Get(string? id) =>
        All.FirstOrDefault(x => x.Id == id) ?? All[0];
}

public static class ApplicationContact
{
    public const string Author = "Erik Beispiel „Musterbauer“";
    public const string Website = "https://www.sx-werkstatt.example";
    public const string EmailAddress = "kontakt@sx-werkstatt.example";
    public static Uri WebsiteUri { get; } = new(Website, UriKind.Absolute);

    public static Uri CreateEmailUri(string productVersion)
    {
        LegacyGuard.NotNullOrWhiteSpace(productVersion, nameof(productVersion));
        // Escaping keeps the query valid: version "1.2 beta" gives the subject
        // "SX-Konfig-Tool%201.2%20beta".
        var subject = Uri.EscapeDataString("SX-Konfig-Tool " + productVersion);
        return new Uri("mailto:" + EmailAddress + "?subject=" + subject, UriKind.Absolute);
    }
}
