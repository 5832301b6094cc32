/*
 * Serves a browser page and an HTTP/WebSocket API on every IPv4 interface, so devices on the
 * network can read application state and run commands through the backend, and answers UDP
 * discovery datagrams with the server's port. StartAsync builds and starts the web host and then
 * launches the discovery loop; StopAsync takes both down and raises StatusChanged. The command and
 * export endpoints share one semaphore, so only one backend call through them runs at a time and a
 * second request gets 409 Conflict at once instead of waiting. State reads and the WebSocket feed
 * don't take that lock.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.App.Remote;

public sealed class RemoteControlServer : IAsyncDisposable
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively; REST replies,
    /// WebSocket messages and discovery replies all use these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IRemoteControlBackend _backend;
    private readonly string _productVersion;
    /// <summary>
    /// A single slot, held for the whole backend call; callers try it with a zero timeout, so
    /// requests are never queued.
    /// </summary>
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private WebApplication? _application;
    private CancellationTokenSource? _discoveryCancellation;
    private Task? _discoveryTask;

    public RemoteControlServer(IRemoteControlBackend backend, string productVersion)
    {
        _backend = backend;
        _productVersion = productVersion;
    }

    /// <summary>
    /// Tells the compiler that _application is non-null wherever IsRunning has returned true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(_application))]
    public bool IsRunning => _application is not null;

    /// <summary>
    /// Keeps the default until a start succeeds; discovery replies report this value.
    /// </summary>
    public int Port { get; private set; } = RemoteProtocol.DefaultServerPort;

    /// <summary>
    /// Recomputed on every read, so it follows interfaces that come up or go down.
    /// </summary>
    public IReadOnlyList<string> Addresses => GetLocalIpv4Addresses();

    public string StatusText { get; private set; } = "Server ausgeschaltet";

    public event EventHandler? StatusChanged;

    /// <summary>
    /// A call while already running returns without checking the new port. The port is validated
    /// before anything is built, and no field changes until the host has started, so a failed start
    /// leaves IsRunning false.
    /// </summary>
    public async Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            return;
        }

        if (!RemoteProtocol.IsValidServerPort(port))
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Der TCP-Port muss zwischen 1024 und 65535 liegen und darf nicht der Suchport 53143 sein.");
        }

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
        var application = builder.Build();

        // Keep-alive pings every 20 seconds stop idle connections from being dropped between state
        // pushes.
        application.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        application.MapGet("/", () => Results.Redirect("/mobile/", permanent: false));
        application.MapGet("/mobile/", () => Results.Content(ReadMobilePage(), "text/html; charset=utf-8"));
        application.MapGet("/favicon.ico", () => Results.File(ReadEmbeddedResource("SxKonfigTool.App.Mobile.favicon.ico"), "image/x-icon"));
        application.MapGet("/api/v1/state", async (CancellationToken cancellation) => Results.Json(await _backend.GetStateAsync(cancellation), JsonOptions));
        application.MapPost("/api/v1/command", ExecuteCommandAsync);
        application.MapGet("/api/v1/decoder-parameters/export", ExportParameterFileAsync);
        // Map accepts any HTTP method; StreamStateAsync rejects requests that aren't WebSocket
        // upgrades itself.
        application.Map("/ws", StreamStateAsync);

        try
        {
            await application.StartAsync(cancellationToken);
        }
        catch
        {
            // Ein belegter Port lässt den Start scheitern; die gebaute Anwendung wird dann wieder freigegeben.
            await application.DisposeAsync();
            throw;
        }

        _application = application;
        Port = port;
        _discoveryCancellation = new CancellationTokenSource();
        // The task is not awaited here, so if the UDP port can't be bound, the web server keeps
        // running without discovery and the error only surfaces, and is swallowed, when StopAsync
        // awaits the task.
        _discoveryTask = RunDiscoveryAsync(_discoveryCancellation.Token);
        StatusText = $"Server aktiv auf Port {Port}";
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Also runs when already stopped; it then only clears the discovery fields and raises
    /// StatusChanged again. Clearing _application first makes IsRunning false before any await, and
    /// cancelling discovery first lets that loop end while the host shuts down.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        var application = _application;
        _application = null;
        _discoveryCancellation?.Cancel();

        if (application is not null)
        {
            await application.StopAsync(cancellationToken);
            await application.DisposeAsync();
        }

        if (_discoveryTask is not null)
        {
            try
            {
                await _discoveryTask;
            }
            catch (OperationCanceledException)
            {
                // Normales Beenden der Suchantwort.
            }
            catch (SocketException)
            {
                // Die Suchantwort war schon mit einem Socketfehler beendet, etwa weil der Suchport belegt war.
            }
        }

        _discoveryCancellation?.Dispose();
        _discoveryCancellation = null;
        _discoveryTask = null;
        StatusText = "Server ausgeschaltet";
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A failed backend result becomes 400 carrying that result; an exception becomes 400 carrying
    /// its message. The finally releases the lock only on the path where it was acquired.
    /// </summary>
    private async Task<IResult> ExecuteCommandAsync(RemoteCommandRequest command, CancellationToken cancellationToken)
    {
        if (!await _commandLock.WaitAsync(0, cancellationToken))
        {
            return Results.Conflict(new RemoteCommandResult(false, "Ein anderer Schreib- oder Programmiervorgang läuft bereits."));
        }

        try
        {
            var result = await _backend.ExecuteAsync(command, cancellationToken);
            return result.Success ? Results.Json(result, JsonOptions) : Results.BadRequest(result);
        }
        catch (Exception ex)
        {
            return Results.BadRequest(new RemoteCommandResult(false, ex.Message));
        }
        finally { _commandLock.Release(); }
    }

    /// <summary>
    /// decoderId comes from the query string. The export runs as a fixed backend command and must
    /// return a RemoteParameterFile in Data; anything else is 400. The XML is sent as a UTF-8
    /// download under the file name the backend chose.
    /// </summary>
    private async Task<IResult> ExportParameterFileAsync(string decoderId, CancellationToken cancellationToken)
    {
        if (!await _commandLock.WaitAsync(0, cancellationToken)) return Results.Conflict(new RemoteCommandResult(false, "Ein anderer Vorgang läuft / Another operation is running."));
        try
        {
            var result = await _backend.ExecuteAsync(new RemoteCommandRequest("exportDecoderParameters", DecoderId: decoderId), cancellationToken);
            if (!result.Success || result.Data is not RemoteParameterFile file) return Results.BadRequest(result);
            return Results.File(Encoding.UTF8.GetBytes(file.Xml), "application/xml", file.FileName);
        }
        catch (Exception ex) { return Results.BadRequest(new RemoteCommandResult(false, ex.Message)); }
        finally { _commandLock.Release(); }
    }

    /// <summary>
    /// Plain HTTP requests get 400. Otherwise every 500 ms a fresh snapshot is sent as one complete
    /// text message, until the socket leaves the Open state or the request is aborted.
    /// </summary>
    private async Task StreamStateAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        try
        {
            while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            {
                var state = await _backend.GetStateAsync(context.RequestAborted);
                var bytes = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, context.RequestAborted);
                await Task.Delay(TimeSpan.FromMilliseconds(500), context.RequestAborted);
            }
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // Server wird beendet oder die Seite wird geschlossen.
        }
        catch (WebSocketException)
        {
        }
    }

    private async Task RunDiscoveryAsync(CancellationToken cancellationToken)
    {
        // ReuseAddress must be set before Bind to take effect. A Bind failure faults the returned
        // task instead of throwing to StartAsync.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, RemoteProtocol.DiscoveryPort));

        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                // Cancellation while waiting ends the loop normally; cancellation during SendAsync
                // escapes as an exception, which StopAsync catches.
                datagram = await udp.ReceiveAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // The whole datagram must match exactly and case-sensitively, so trailing bytes such
            // as a newline make it ignored.
            if (!string.Equals(Encoding.UTF8.GetString(datagram.Buffer), RemoteProtocol.DiscoveryRequest, StringComparison.Ordinal))
            {
                continue;
            }

            // Replies go straight to the sender's endpoint and carry the current Port, so a client
            // can connect without knowing the port.
            var response = new RemoteDiscoveryResponse("SX-Konfig-Tool", RemoteProtocol.ApiVersion, _productVersion, Environment.MachineName, Port);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(response, JsonOptions);
            await udp.SendAsync(bytes, datagram.RemoteEndPoint, cancellationToken);
        }
    }

    /// <summary>
    /// Reloaded from the embedded resource on each request and decoded as UTF-8.
    /// </summary>
    private static string ReadMobilePage()
    {
        using var stream = new MemoryStream(ReadEmbeddedResource("SxKonfigTool.App.Mobile.index.html"));
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Throws InvalidOperationException if the resource isn't embedded; otherwise copies the whole
    /// stream into a new array.
    /// </summary>
    private static byte[] ReadEmbeddedResource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Die eingebettete Ressource '{name}' fehlt.");
        using var result = new MemoryStream();
        stream.CopyTo(result);
        return result.ToArray();
    }

    private static IReadOnlyList<string> GetLocalIpv4Addresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(network => network.GetIPProperties().UnicastAddresses)
        .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address.Address))
        .Select(address => address.Address.ToString())
        .Distinct(StringComparer.Ordinal)
        .OrderByDescending(address => IsPrivateIpv4(IPAddress.Parse(address)))
        .ThenBy(address => address, StringComparer.Ordinal)
        .ToArray();

    private static bool IsPrivateIpv4(IPAddress address)
    {
        var octets = address.GetAddressBytes();
        return octets[0] == 10 || (octets[0] == 192 && octets[1] == 168) || (octets[0] == 172 && octets[1] is >= 16 and <= 31);
    }

    /// <summary>
    /// Stops first so no handler is still using the semaphore when it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _commandLock.Dispose();
    }
}
