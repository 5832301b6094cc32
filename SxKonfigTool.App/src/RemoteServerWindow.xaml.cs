/*
 * A WPF window that starts and stops a shared remote-control server on a user-chosen TCP port and
 * shows its status, its local URLs and a QR code for connecting. The constructor shows the running
 * port or the saved one and subscribes to the server's status event. It unsubscribes when the
 * window closes. Every state-dependent control is set by RefreshStatus, which runs after start or
 * stop, on each status event and on the QR toggle. The port is saved only after a start succeeds.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QRCoder;
using SxKonfigTool.App.Remote;
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.App;

public partial class RemoteServerWindow : Window
{
    /// <summary>
    /// The window drives this server but does not own it: closing the window only unsubscribes, so
    /// a running server keeps running.
    /// </summary>
    private readonly RemoteControlServer _server;
    private readonly string _productVersion;
    /// <summary>
    /// Chosen once at construction; every text set in this window picks German or English from it.
    /// </summary>
    private readonly bool _isGerman;
    /// <summary>
    /// Selects which URI the QR code encodes; the window opens showing the app variant, and
    /// OnToggleQr flips it.
    /// </summary>
    private bool _showAppQr = true;

    public RemoteServerWindow(RemoteControlServer server, string productVersion, bool isGerman)
    {
        _server = server;
        _productVersion = productVersion;
        _isGerman = isGerman;
        InitializeComponent();
        var preferences = RemoteServerPreferences.Load();
        // When the window is reopened while the server runs, the live port is shown instead of the
        // stored preference.
        PortTextBox.Text = (_server.IsRunning ? _server.Port : preferences.Port).ToString();
        _server.StatusChanged += OnServerStatusChanged;
        // Without this unsubscription the server's event would keep referencing, and refreshing, a
        // window that is already closed.
        Closed += (_, _) =>
        {
            _server.StatusChanged -= OnServerStatusChanged;
        };
        ApplyLanguage();
        RefreshStatus();
    }

    private async void OnStart(object sender, RoutedEventArgs args)
    {
        ErrorText.Text = string.Empty;
        // Input is rejected before any button is disabled; RemoteProtocol.IsValidServerPort
        // decides the accepted range.
        if (!int.TryParse(PortTextBox.Text, out var port) || !RemoteProtocol.IsValidServerPort(port))
        {
            ErrorText.Text = _isGerman
                ? "Bitte einen TCP-Port zwischen 1024 und 65535 eingeben. Port 53143 ist für die automatische Suche reserviert."
                : "Enter a TCP port between 1024 and 65535. Port 53143 is reserved for automatic discovery.";
            return;
        }

        // Both buttons are disabled while the start is awaited so a second click cannot overlap
        // it; RefreshStatus in the finally block re-enables them from the real IsRunning state.
        SetButtonsEnabled(false);
        try
        {
            await _server.StartAsync(port);
            // Saving after StartAsync means a port that failed to open is never remembered.
            new RemoteServerPreferences(port).Save();
        }
        catch (Exception error)
        {
            ErrorText.Text = (_isGerman ? "Server konnte nicht gestartet werden: " : "Could not start server: ") + error.Message;
        }
        finally
        {
            RefreshStatus();
        }
    }

    private async void OnStop(object sender, RoutedEventArgs args)
    {
        ErrorText.Text = string.Empty;
        SetButtonsEnabled(false);
        try
        {
            await _server.StopAsync();
        }
        catch (Exception error)
        {
            ErrorText.Text = (_isGerman ? "Server konnte nicht beendet werden: " : "Could not stop server: ") + error.Message;
        }
        finally
        {
            RefreshStatus();
        }
    }

    /// <summary>
    /// Hands RefreshStatus to the window's dispatcher so it runs on the UI thread whichever thread
    /// raises the event; the returned operation is not awaited.
    /// </summary>
    private void OnServerStatusChanged(object? sender, EventArgs args) => _ = Dispatcher.InvokeAsync(RefreshStatus);

    private void RefreshStatus()
    {
        StatusText.Text = _server.IsRunning
            ? (_isGerman ? $"Server aktiv – Port {_server.Port}" : $"Server active – port {_server.Port}")
            : (_isGerman ? "Server ausgeschaltet" : "Server stopped");
        AddressList.ItemsSource = _server.IsRunning
            ? _server.Addresses.Select(address => $"http://{address}:{_server.Port}/mobile/").ToArray()
            : Array.Empty<string>();
        PortTextBox.IsEnabled = !_server.IsRunning;
        StartButton.IsEnabled = !_server.IsRunning;
        StopButton.IsEnabled = _server.IsRunning;
        // The QR panel needs a running server with at least one address, because the payload is
        // built from Addresses[0].
        QrPanel.Visibility = _server.IsRunning && _server.Addresses.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (QrPanel.Visibility == Visibility.Visible)
        {
            string payload = _showAppQr
                ? RemoteProtocol.CreateConnectionUri(_server.Addresses[0], _server.Port).AbsoluteUri
                : RemoteProtocol.CreateBrowserUri(_server.Addresses[0], _server.Port).AbsoluteUri;
            QrPayloadText.Text = payload;
            QrImage.Source = CreateQrImage(payload);
            QrHeading.Text = _showAppQr
                ? (_isGerman ? "Verbindung mit App" : "Connect with app")
                : (_isGerman ? "Verbindung mit Browser" : "Connect with browser");
            QrToggleButton.Content = _showAppQr
                ? (_isGerman ? "Browser-QR anzeigen" : "Show browser QR code")
                : (_isGerman ? "App-QR anzeigen" : "Show app QR code");
        }
        else
        {
            // Clearing here keeps a stale code from remaining when the panel is shown again before
            // a new payload exists.
            QrImage.Source = null;
            QrPayloadText.Text = string.Empty;
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        StartButton.IsEnabled = enabled;
        StopButton.IsEnabled = enabled;
    }

    private void ApplyLanguage()
    {
        Title = _isGerman ? "WLAN-Fernbedienung" : "Wi-Fi remote control";
        HeadingText.Text = Title;
        DescriptionText.Text = _isGerman
            ? "Der Server stellt die Bedienoberfläche ausschließlich im lokalen WLAN bereit. Alle verbundenen Geräte sehen denselben Zustand."
            : "The server provides the controls only on the local Wi-Fi network. All connected devices see the same state.";
        PortLabel.Text = _isGerman ? "TCP-Port:" : "TCP port:";
        StartButton.Content = _isGerman ? "Server einschalten" : "Start server";
        StopButton.Content = _isGerman ? "Server ausschalten" : "Stop server";
        AddressHeading.Text = _isGerman ? "Adressen im lokalen Netzwerk:" : "Addresses on the local network:";
        HintText.Text = _isGerman
            ? "Ohne Anmeldung: Starten Sie den Server nur in einem vertrauenswürdigen privaten WLAN. Windows kann beim ersten Start nach einer Firewallfreigabe fragen."
            : "No sign-in: start the server only on a trusted private Wi-Fi network. Windows may request firewall access on first start.";
        CloseButton.Content = _isGerman ? "Schließen" : "Close";
    }

    /// <summary>
    /// Encodes with error-correction level Q at 8 pixels per module. OnLoad caching reads the PNG
    /// fully during EndInit, so the using-disposed MemoryStream is not needed afterwards. Freeze
    /// makes the bitmap immutable.
    /// </summary>
    private static BitmapImage CreateQrImage(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
        var code = new PngByteQRCode(data);
        byte[] png = code.GetGraphic(8);
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private void OnClose(object sender, RoutedEventArgs args) => Close();

    private void OnToggleQr(object sender, RoutedEventArgs args)
    {
        _showAppQr = !_showAppQr;
        RefreshStatus();
    }
}
