/*
 * Argument and state checks that throw the matching standard exception for null, empty or
 * whitespace text, a negative number, or a flag marking the object as disposed.
 */
namespace SxKonfigTool.Core;

public static class LegacyGuard
{
    public static void NotNullOrWhiteSpace(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("The value cannot be null, empty, or whitespace.", parameterName);
        }
    }

    public static void NonNegative(int value, string parameterName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(parameterName, value, "The value cannot be negative.");
        }
    }

    /// <summary>
    /// The instance supplies only its type name for the exception message.
    /// </summary>
    public static void NotDisposed(bool isDisposed, object instance)
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }
}
