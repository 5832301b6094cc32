/*
 * Sorts port names so that COM ports follow their numeric order, with a case-insensitive ordinal
 * fallback. A single shared instance serves all sorts.
 */
namespace SxKonfigTool.Core.Interfaces;

/// <summary>
/// Ordnet verfügbare COM-Ports nach ihrer natürlichen Nummerierung.
/// </summary>
public sealed class SerialPortNameComparer : IComparer<string>
{
    /// <summary>Globale Stateless-Instanz, wiederverwendbar ohne Allokation pro Sort.</summary>
    public static SerialPortNameComparer Instance { get; } = new();

    private SerialPortNameComparer()
    {
    }

    public int Compare(string? left, string? right)
    {
        if (ReferenceEquals(left, right))
        {
            return 0;
        }

        // Null sorts before any string.
        if (left is null)
        {
            return -1;
        }

        if (right is null)
        {
            return 1;
        }

        // Numeric order applies only when both names start with COM and the rest parses as an int.
        // This puts COM3 before COM10, which plain ordinal order would reverse.
        if (TryGetComNumber(left, out var leftNumber) &&
            TryGetComNumber(right, out var rightNumber))
        {
            var numericComparison = leftNumber.CompareTo(rightNumber);
            if (numericComparison != 0)
            {
                return numericComparison;
            }
        }

        // This is reached for non-COM names or equal numbers; COM3 and com3 compare as equal.
        return StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }

    private static bool TryGetComNumber(string value, out int number)
    {
        number = 0;
        return value.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value.AsSpan(3), out number);
    }
}
