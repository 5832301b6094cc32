/*
 * Runs RemoteControlServer on a free loopback port with TestBackend as its backend, and checks it
 * over HTTP, a WebSocket and UDP discovery. InitializeAsync finds the port and starts the server,
 * and _client's base address points at that port. TestBackend records each command it is asked to
 * run and answers state requests with a fixed snapshot. DisposeAsync disposes the client and then
 * the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SxKonfigTool.App.Remote;
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.Tests;

/// <summary>
/// RemoteControlServer on a free local port, with a test backend in place of MainWindow.
/// </summary>
public sealed class RemoteControlServerTests : IAsyncLifetime
{
    private readonly TestBackend _backend = new();
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before each test.
    /// </summary>
    private RemoteControlServer _server = null!;
    private HttpClient _client = null!;

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the system pick a free port; the listener is stopped again so that
        // the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new RemoteControlServer(_backend, "V-test");
        await _server.StartAsync(port);
        // Redirects are not followed, so a test sees the 302 itself.
        _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.DisposeAsync();
    }

    [Fact]
    public async Task ServesTheMobilePageAndIcon()
    {
        var redirect = await _client.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        // The root redirects to the mobile page, which must open a WebSocket and post to the
        // command endpoint.
        Assert.Equal("/mobile/", redirect.Headers.Location?.OriginalString);

        var page = await _client.GetAsync("/mobile/");
        Assert.Equal("text/html", page.Content.Headers.ContentType?.MediaType);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("new WebSocket", html);
        Assert.Contains("/api/v1/command", html);

        var icon = await _client.GetAsync("/favicon.ico");
        Assert.Equal("image/x-icon", icon.Content.Headers.ContentType?.MediaType);
        Assert.NotEmpty(await icon.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task StateComesFromTheBackendOverHttpAndWebSocket()
    {
        using var state = JsonDocument.Parse(await _client.GetStringAsync("/api/v1/state"));
        Assert.Equal("V-test", state.RootElement.GetProperty("productVersion").GetString());
        // colorScheme "dr" is set only on the backend's snapshot, so it shows that the state comes
        // from the backend.
        Assert.Equal("dr", state.RootElement.GetProperty("colorScheme").GetString());

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port}/ws"), CancellationToken.None);
        var buffer = new byte[64 * 1024];
        // The server pushes a state message as soon as the socket connects, with no request; the
        // test reads it with one receive into a 64 KiB buffer.
        var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
        using var pushed = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
        Assert.Equal(1, pushed.RootElement.GetProperty("apiVersion").GetInt32());
    }

    [Fact]
    public async Task CommandsReachTheBackendAndFailuresAnswer400()
    {
        // values is sent with string keys in JSON and must reach the backend as a numeric index,
        // so key "3" arrives as Values[3] = 1.
        var response = await _client.PostAsJsonAsync("/api/v1/command", new { command = "writeMonitorBits", bus = 1, address = 10, values = new Dictionary<string, int> { ["3"] = 1 } });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var request = _backend.Commands.Single();
        Assert.Equal(("writeMonitorBits", (byte?)1, (int?)10), (request.Command, request.Bus, request.Address));
        Assert.Equal((byte)1, request.Values![3]);

        // A failed result becomes a 400, with the backend's message in the body.
        var failed = await _client.PostAsJsonAsync("/api/v1/command", new { command = "fail" });
        Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        Assert.Contains("abgelehnt", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SecondCommandWhileOneRunsAnswers409()
    {
        // This call is not awaited yet: the first command stays inside the backend until Release
        // is set.
        var running = _client.PostAsJsonAsync("/api/v1/command", new { command = "block" });
        // Waits until the backend is really running the first command before the second one is
        // sent.
        await _backend.Blocking.Task.WaitAsync(TimeSpan.FromSeconds(5));
        // While one command runs, the next is refused with 409 rather than queued.
        var second = await _client.PostAsJsonAsync("/api/v1/command", new { command = "connect" });
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        // Releasing the backend lets the first request finish with 200.
        _backend.Release.SetResult();
        Assert.Equal(HttpStatusCode.OK, (await running).StatusCode);
    }

    [Fact]
    public async Task ExportAnswersTheParameterFile()
    {
        // The export endpoint runs exportDecoderParameters and answers with the file name and
        // content of the RemoteParameterFile as an XML download.
        var response = await _client.GetAsync("/api/v1/decoder-parameters/export?decoderId=loco-decoder");
        Assert.Equal("application/xml", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("Lok-240305_140709.xml", response.Content.Headers.ContentDisposition?.FileName);
        Assert.Equal("<decoderParameters />", await response.Content.ReadAsStringAsync());
        Assert.Equal(("exportDecoderParameters", "loco-decoder"), (_backend.Commands.Single().Command, _backend.Commands.Single().DecoderId));
        // A decoderId that the backend refuses gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/v1/decoder-parameters/export?decoderId=other")).StatusCode);
    }

    [Fact]
    public async Task DiscoveryAnswersWithTheServerPortAndStopFreesThePort()
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var request = Encoding.UTF8.GetBytes(RemoteProtocol.DiscoveryRequest);
        // Sends the discovery text to the discovery port on loopback. The answer is JSON with web
        // (camelCase) naming that carries the HTTP port and the version.
        await udp.SendAsync(request, new IPEndPoint(IPAddress.Loopback, RemoteProtocol.DiscoveryPort));
        var answer = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var discovery = JsonSerializer.Deserialize<RemoteDiscoveryResponse>(answer.Buffer, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal((_server.Port, "V-test"), (discovery.Port, discovery.ProductVersion));

        // After StopAsync the same TCP port must be bindable on all addresses, which shows that
        // the server has let go of it.
        await _server.StopAsync();
        Assert.False(_server.IsRunning);
        var listener = new TcpListener(IPAddress.Any, _server.Port);
        listener.Start();
        listener.Stop();

        // The discovery port is held by another program, so the search answer fails to bind;
        // stopping still switches the server off.
        using (var blocker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            // Holding the discovery port here makes the server's own UDP bind fail on the next
            // start.
            blocker.Bind(new IPEndPoint(IPAddress.Any, RemoteProtocol.DiscoveryPort));
            await _server.StartAsync(_server.Port);
            await _server.StopAsync();
        }
        // Even after the failed discovery bind, the server ends up switched off, with the matching
        // status text.
        Assert.Equal(("Server ausgeschaltet", false), (_server.StatusText, _server.IsRunning));
    }

    [Fact]
    public void ConnectionUrisAndPortRule()
    {
        // The host is percent-escaped, so the space becomes %20.
        var connection = RemoteProtocol.CreateConnectionUri("pc name", 53142);
        Assert.Equal(("sxkonfig", "connect", "?host=pc%20name&port=53142"), (connection.Scheme, connection.Host, connection.Query));
        Assert.Equal("http://pc.local:1024/mobile/", RemoteProtocol.CreateBrowserUri("pc.local", 1024).AbsoluteUri);
        // Ports below 1024 and the discovery port are refused as server ports; 65535 is allowed.
        Assert.False(RemoteProtocol.IsValidServerPort(1023));
        Assert.False(RemoteProtocol.IsValidServerPort(RemoteProtocol.DiscoveryPort));
        Assert.True(RemoteProtocol.IsValidServerPort(65535));
        Assert.Throws<ArgumentOutOfRangeException>(() => RemoteProtocol.CreateBrowserUri("pc", 53143));
        Assert.Throws<ArgumentException>(() => RemoteProtocol.CreateConnectionUri(" ", 53142));
    }

    /// <summary>
    /// Records each command and answers by its name: block holds until Release is set, while fail
    /// and any decoderId other than loco-decoder give a failed result. Any other command succeeds.
    /// </summary>
    private sealed class TestBackend : IRemoteControlBackend
    {
        public List<RemoteCommandRequest> Commands { get; } = [];
        /// <summary>
        /// Continuations run asynchronously, so SetResult does not run the awaiting test or request
        /// code inline on the caller's thread.
        /// </summary>
        public TaskCompletionSource Blocking { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// A fixed snapshot: version V-test, color scheme dr, one bus named SX0 and decoder id
        /// loco-decoder.
        /// </summary>
        public Task<RemoteStateSnapshot> GetStateAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new RemoteStateSnapshot(1, "V-test", "de", false, false, "Nicht verbunden", "", "trix-66842", "COM3", 9600,
                null, null, 0, 0, "loco-decoder", [], ["COM3"], [new RemoteBusInfo(0, "SX0")], [], [0, 0, 0], [], [], "", DateTimeOffset.Now) { ColorScheme = "dr" });

        public async Task<RemoteCommandResult> ExecuteAsync(RemoteCommandRequest command, CancellationToken cancellationToken = default)
        {
            // Locked so that concurrent requests, as in the 409 test, do not add to the list at
            // the same time.
            lock (Commands) Commands.Add(command);
            switch (command.Command)
            {
                case "block":
                    Blocking.SetResult();
                    await Release.Task;
                    break;
                case "fail":
                    return new RemoteCommandResult(false, "Befehl abgelehnt.");
                case "exportDecoderParameters":
                    return command.DecoderId == "loco-decoder"
                        ? new RemoteCommandResult(true, "OK", new RemoteParameterFile("Lok-240305_140709.xml", "<decoderParameters />"))
                        : new RemoteCommandResult(false, "Decoder-Auswahl wurde geändert.");
            }

            return new RemoteCommandResult(true, "OK");
        }
    }
}
