/*
 * Pairs a host request with the number of reply bytes to wait for, and holds the shared range
 * checks that protocol builders call before they encode an address or bus.
 */
namespace SxKonfigTool.Core.Protocols;

/// <summary>Ein vollständiger Host-Befehl mit der erwarteten Antwortlänge.</summary>
public sealed record SelectrixCommand(ReadOnlyMemory<byte> Request, int ExpectedResponseLength)
{
    /// <summary>
    /// A response length of 0 is allowed and means no reply is awaited, as every ZS2 command uses
    /// it. The byte array is wrapped into ReadOnlyMemory without copying, so the caller must not
    /// change it afterwards.
    /// </summary>
    public static SelectrixCommand Create(int expectedResponseLength, params byte[] request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Length == 0) throw new ArgumentException("Ein Selectrix-Befehl darf nicht leer sein.", nameof(request));
        if (expectedResponseLength < 0) throw new ArgumentOutOfRangeException(nameof(expectedResponseLength));
        return new SelectrixCommand(request, expectedResponseLength);
    }
}

internal static class SelectrixValidation
{
    /// <summary>
    /// The default maximum 111 covers the regular SX addresses; callers can pass a different upper
    /// bound.
    /// </summary>
    public static void Address(byte address, byte maximum = 111)
    {
        if (address > maximum)
            throw new ArgumentOutOfRangeException(nameof(address), address, $"SX-Adresse muss zwischen 0 und {maximum} liegen.");
    }

    /// <summary>
    /// Addresses 112 to 125 throw, while 126 and 127 pass. For example, 125 is rejected here even
    /// though it is a valid ZS2 control address.
    /// </summary>
    public static void AddressIncludingSystemChannels(byte address)
    {
        if (address > 111 && address != 126 && address != 127)
            throw new ArgumentOutOfRangeException(nameof(address), address, "Erlaubt sind SX-Adressen 0 bis 111 sowie 126 und 127.");
    }

    public static void Bus(byte bus, byte maximum)
    {
        if (bus > maximum)
            throw new ArgumentOutOfRangeException(nameof(bus), bus, $"SX-Bus muss zwischen 0 und {maximum} liegen.");
    }
}
