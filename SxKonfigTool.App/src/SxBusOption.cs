namespace SxKonfigTool.App;

/// <summary>
/// One selectable SX bus of the connected interface, e.g. bus 0 shown as "SX0". Record equality
/// lets an equal option count as the same selection.
/// </summary>
public sealed record SxBusOption(byte Bus, string DisplayName);
