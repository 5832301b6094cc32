/*
 * Shared constants and URI builders for the remote link. Both builders check the host and port the
 * same way. One emits a custom-scheme connect URI with host and port as query values. The other
 * emits a plain HTTP address under /mobile/.
 */
namespace SxKonfigTool.Core.Remote;

/// <summary>
/// Gemeinsame Konstanten der Mobil-URL und Desktop-Discovery.
/// </summary>
public static class RemoteProtocol
{
    public const int ApiVersion = 1;
    public const int DefaultServerPort = 53142;
    public const int DiscoveryPort = 53143;
    public const string DiscoveryRequest = "SXKONFIG_DISCOVER_V1";
    public const string ConnectionScheme = "sxkonfig";

    /// <summary>
    /// Rejects ports below 1024 and the discovery port, so 80 and 53143 fail while 53142 passes.
    /// </summary>
    public static bool IsValidServerPort(int port) => port is >= 1024 and <= 65535 && port != DiscoveryPort;

    public static Uri CreateConnectionUri(string host, int port)
    {
        LegacyGuard.NotNullOrWhiteSpace(host, nameof(host));
        if (!IsValidServerPort(port))
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        // The host becomes a query value, so it is escaped: "pc 1" turns into "pc%201".
        var escapedHost = Uri.EscapeDataString(host);
        return new Uri($"{ConnectionScheme}://connect?host={escapedHost}&port={port}");
    }

    /// <summary>
    /// Erstellt die direkt im Browser oder WebView nutzbare Mobil-URL.
    /// </summary>
    public static Uri CreateBrowserUri(string host, int port)
    {
        LegacyGuard.NotNullOrWhiteSpace(host, nameof(host));
        if (!IsValidServerPort(port))
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        // Here the host is the URI authority rather than a query value, so it is passed unescaped.
        return new UriBuilder(Uri.UriSchemeHttp, host, port, "/mobile/").Uri;
    }
}
