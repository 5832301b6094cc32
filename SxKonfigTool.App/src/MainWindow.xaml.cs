/*
 * Serves as both the WPF window and its own view model for configuring SX bus decoders over a
 * serial interface, and as the backend that a remote-control server calls into. User selections
 * (interface profile, COM port, baud rate, programming and monitor bus, decoder, language, color
 * scheme) are bindable properties whose setters notify dependent availability flags and persist
 * settings once loading has finished. Connecting creates an InterfaceConnection, subscribes to its
 * events and starts a one-second loop that reads SX address 106 and address 0. A second loop
 * refreshes the 112 monitor rows and SX2 slots while the monitor tab is selected or the remote
 * server runs. Local buttons and remote commands share the busy flag, the selections and the
 * connection methods.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using SxKonfigTool.App.Remote;
using SxKonfigTool.Core;
using SxKonfigTool.Core.Decoders;
using SxKonfigTool.Core.Interfaces;
using SxKonfigTool.Core.Remote;

namespace SxKonfigTool.App;

/// <summary>
/// Main window of the first-level programming application. Platform-specific serial services are abstracted in Core.
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged, IRemoteControlBackend
{
    /// <summary>
    /// Read once from the entry assembly's informational version attribute; the literal after ?? is
    /// used when there is no entry assembly or no such attribute. The value feeds the window title,
    /// the status summary, the remote state snapshot and the help, about and remote dialogs.
    /// </summary>
    private static readonly string ApplicationVersion = System.Reflection.Assembly.GetEntryAssembly()
                                                          ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                                                          ?.InformationalVersion ?? "V0.9.3-Bugfix_01";
    /// <summary>
    /// Created in the constructor with this window as its backend and disposed in OnClosing.
    /// Whether it is running, together with the monitor tab selection, decides whether monitor
    /// polling is started or stopped.
    /// </summary>
    private readonly RemoteControlServer _remoteServer;
    /// <summary>
    /// Set only after ConnectAsync has succeeded, so a non-null value means a connection this
    /// window owns and must dispose. Most availability properties and both polling loops test it.
    /// Its three event handlers are attached before connecting and detached before every disposal.
    /// </summary>
    private InterfaceConnection? _connection;
    private InterfaceProfile? _selectedInterface;
    private string? _selectedPort;
    private int _selectedBaudRate;
    private SxBusOption? _selectedProgrammingBus;
    private SxBusOption? _selectedMonitorBus;
    private DecoderDefinitionViewModel? _selectedDecoder;
    /// <summary>
    /// Each polling loop keeps a token source and task pair that the Start methods set together and
    /// the Stop methods clear together; a non-null task is what prevents a second loop from being
    /// started.
    /// </summary>
    private CancellationTokenSource? _monitorCancellation;
    private Task? _monitorTask;
    private CancellationTokenSource? _programmingModeCancellation; // SX address 106 drives only the mode indicator.
    private Task? _programmingModeTask;
    /// <summary>
    /// Written only through SetBusy around modal bus work. While true, every command-availability
    /// property that checks it turns false, and RunRemoteOperationAsync and the remote
    /// connect/power commands refuse to start.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Null means unknown: before connecting, after disconnecting, or when a change event carries
    /// no state. The button color and text depend on it, and toggling needs a known value to
    /// invert.
    /// </summary>
    private bool? _trackPowerEnabled;
    /// <summary>
    /// Tri-state result of the last read of SX address 106: null before the first read, after a
    /// failed read, after disconnecting or after a bus change. General and decoder programming
    /// require exactly true, locally and remotely.
    /// </summary>
    private bool? _isDecoderProgrammingModeActive;
    /// <summary>
    /// Last byte read from SX address 0 of the programming bus, kept here so a decoder selected
    /// later can receive the same value in the SelectedDecoder setter and show matching test
    /// checkboxes at once.
    /// </summary>
    private byte? _decoderTestAddressValue;
    /// <summary>
    /// Read by every localized text property and by error formatting; changed only in
    /// OnLanguageChanged. Decoder view models get their own copy, which OnLanguageChanged updates
    /// through SetLanguage.
    /// </summary>
    private bool _isGerman = true;
    /// <summary>
    /// The settings file lives in the application's base directory, the same path OnLoaded checks
    /// for existence.
    /// </summary>
    private readonly ApplicationSettingsStore _settings = new Core.ApplicationSettingsStore(Path.Combine(AppContext.BaseDirectory, "settings.xml"));
    /// <summary>
    /// Stays false until OnLoaded has applied the saved values. Setters that fire during
    /// construction and restoration call SaveSettings, which returns early until then, so they
    /// cannot overwrite settings.xml with intermediate defaults.
    /// </summary>
    private bool _settingsReady;
    /// <summary>
    /// Together with the timestamp below, this throttles the debug log when the monitor loop keeps
    /// failing with the same message.
    /// </summary>
    private string? _lastMonitorLoggedError;
    private DateTimeOffset _lastMonitorErrorLogTime;
    /// <summary>
    /// Initial scheme; the constructor applies it before the XAML is loaded, and OnLoaded may
    /// replace it with the saved one.
    /// </summary>
    private AppearanceScheme _selectedScheme = AppearanceCatalog.Get("standard");
    /// <summary>The active visual scheme; switching it immediately refreshes all resources.</summary>
    public AppearanceScheme SelectedScheme
    {
        get => _selectedScheme;
        set
        {
            // A null value is ignored and an equal scheme makes SetField return false, so
            // resources are reapplied and settings saved only on a real change.
            if (value is null || !SetField(ref _selectedScheme, value)) return;
            AppearanceManager.Apply(value);
            SaveSettings();
        }
    }
    /// <summary>All predefined schemes.</summary>
    public IReadOnlyList<AppearanceScheme> ColorSchemes { get; } = AppearanceCatalog.All;
    /// <summary>
    /// These initial status strings are shown before any action; connecting, disconnecting and
    /// polling replace them with messages in the chosen language.
    /// </summary>
    private string _connectionStatus = "Nicht verbunden";
    private string _lastError = string.Empty;
    private string _monitorStatus = "Monitor inaktiv";
    private string _sx2StatusText = "SX2-Daten werden nach dem Verbinden angezeigt, sofern das Interface sie bereitstellt.";
    /// <summary>
    /// Filled by the progress reporter from CreateRemoteProgress during remote decoder reads and
    /// writes, cleared when RunRemoteOperationAsync ends, and only exposed through the remote state
    /// snapshot.
    /// </summary>
    private string _remoteProgressText = string.Empty;
    /// <summary>
    /// Runs at 100 ms intervals only while some monitor row is highlighted: PollMonitorAsync starts
    /// it after an update that highlights rows, and its tick handler stops it once no highlight is
    /// left.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _monitorHighlightTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };

    /// <summary>Available serial interface profiles.</summary>
    public ObservableCollection<InterfaceProfile> Interfaces { get; }
    /// <summary>COM ports detected by Windows.</summary>
    public ObservableCollection<string> Ports { get; } = [];
    /// <summary>Useful data-rate settings for the selected interface.</summary>
    public ObservableCollection<int> BaudRates { get; } = [];
    /// <summary>Available SX buses of the selected interface.</summary>
    public ObservableCollection<SxBusOption> ProgrammingBuses { get; } = [];
    /// <summary>SX addresses 0, 1 and 2 of the general programming mask.</summary>
    public ObservableCollection<SxAddressValue> GeneralAddresses { get; }
    /// <summary>SX bus monitor rows for addresses 0 to 111.</summary>
    public ObservableCollection<SxMonitorRow> MonitorRows { get; }
    /// <summary>SX2/DCC/MM 16-slot monitor rows.</summary>
    public ObservableCollection<Sx2SlotRow> Sx2Rows { get; }
    /// <summary>Decoder definitions loaded from XML.</summary>
    public ObservableCollection<DecoderDefinitionViewModel> Decoders { get; } = [];

    /// <summary>Creates the window and loads the decoder definitions.</summary>
    public MainWindow()
    {
        // The scheme's resources are applied before InitializeComponent, so they are already in
        // place when the window's XAML is loaded.
        AppearanceManager.Apply(_selectedScheme);
        InitializeComponent();
        // The server receives this window as its IRemoteControlBackend; its StatusChanged event
        // drives starting and stopping monitor polling while the monitor tab is not shown.
        _remoteServer = new RemoteControlServer(this, ProductVersion);
        _remoteServer.StatusChanged += OnRemoteServerStatusChanged;
        // The collections are built with fixed sizes: three general addresses (0 to 2), 112
        // monitor rows (0 to 111) and one row per SX2 slot. Polling and remote commands index into
        // them by position, so these counts must match the address ranges used elsewhere.
        Interfaces = new ObservableCollection<InterfaceProfile>(InterfaceCatalog.All);
        GeneralAddresses = new ObservableCollection<SxAddressValue>(Enumerable.Range(0, 3).Select(address => new SxAddressValue(address)));
        MonitorRows = new ObservableCollection<SxMonitorRow>(Enumerable.Range(0, 112).Select(address => new SxMonitorRow(address)));
        Sx2Rows = new ObservableCollection<Sx2SlotRow>(Enumerable.Range(0, Sx2SlotDecoder.SlotCount).Select(slot => new Sx2SlotRow(slot)));
        // The timer only clears expired highlights; highlights themselves are set by the row
        // updates in PollMonitorAsync.
        _monitorHighlightTimer.Tick += OnMonitorHighlightTimerTick;
        // Decoders are loaded before an interface is selected; the first decoder becomes
        // SelectedDecoder, and load errors end up in LastError instead of being thrown out of the
        // constructor.
        LoadDecoderDefinitions();
        // Selecting an interface fills baud rates and buses through the setter; SaveSettings does
        // nothing yet because _settingsReady is still false.
        SelectedInterface = Interfaces.FirstOrDefault();
        // DataContext is set after all collections and selections exist, so bindings see populated
        // values on their first evaluation.
        DataContext = this;
        Title = $"SX-Konfig-Tool {ProductVersion}";
    }

    /// <summary>SX-Konfig-Tool version shown in the window title and status display.</summary>
    public string ProductVersion => ApplicationVersion;
    /// <summary>Localized text for reading a decoder parameter file.</summary>
    public string ReadParameterFileText => _isGerman ? "Decoderparameter Datei lesen" : "Load decoder parameter file";
    /// <summary>Localized text for saving the visible decoder parameters.</summary>
    public string SaveParameterFileText => _isGerman ? "Decoderparameter Datei speichern" : "Save decoder parameter file";
    /// <summary>True when file operations cannot overwrite visible UI state.</summary>
    public bool CanUseParameterFiles => CanSelectProgrammingContext && SelectedDecoder is not null;

    /// <summary>
    /// The decoder instance and the timestamp are taken before the dialog opens; the same timestamp
    /// is used for the suggested file name and inside the serialized XML.
    /// </summary>
    private void OnSaveParameterFile(object sender, RoutedEventArgs args)
    {
        if (!CanUseParameterFiles || SelectedDecoder is not { } decoder) return;
        var savedAt = DateTimeOffset.Now;
        var dialog = new SaveFileDialog
        {
            InitialDirectory = Environment.CurrentDirectory,
            Filter = "XML (*.xml)|*.xml",
            DefaultExt = ".xml",
            FileName = DecoderParameterFile.SuggestFileName(decoder.DisplayName, savedAt),
            AddExtension = true,
            Title = SaveParameterFileText
        };
        // The window keeps processing events while the dialog is open, so the conditions are
        // checked again afterwards: saving is abandoned if a bus operation started, the connection
        // dropped or another decoder was selected meanwhile.
        if (dialog.ShowDialog(this) != true || !CanUseParameterFiles || !ReferenceEquals(SelectedDecoder, decoder)) return;
        try
        {
            var xml = DecoderParameterFile.Serialize(decoder.Definition, decoder.GetEditableValues(), savedAt);
            // Writing to a uniquely named temporary file beside the target and then moving it over
            // the target means an existing file is replaced only by a completely written one.
            var temporaryPath = dialog.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 is written without a byte order mark.
                File.WriteAllText(temporaryPath, xml, new UTF8Encoding(false));
                File.Move(temporaryPath, dialog.FileName, true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, so this only
                // removes leftovers when writing or moving failed.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
            WriteDebugLog("Parameterdatei", $"Gespeichert: {dialog.FileName}");
        }
        catch (Exception exception)
        {
            // File errors are shown in a message box rather than in LastError, so they do not
            // replace a bus-related error message.
            ShowParameterFileError(exception);
        }
    }
    private void OnReadParameterFile(object sender, RoutedEventArgs args)
    {
        if (!CanUseParameterFiles || SelectedDecoder is not { } decoder) return;
        var dialog = new OpenFileDialog
        {
            InitialDirectory = Environment.CurrentDirectory,
            Filter = "XML (*.xml)|*.xml",
            Title = ReadParameterFileText
        };
        // Same re-check as when saving: the dialog may stay open while polling or remote commands
        // change the state of the window.
        if (dialog.ShowDialog(this) != true || !CanUseParameterFiles || !ReferenceEquals(SelectedDecoder, decoder)) return;
        try
        {
            // Files larger than 256 KiB (262,144 bytes) are rejected before their content is read
            // into memory; the exception ends in the same error box as parse errors.
            if (new FileInfo(dialog.FileName).Length > 256 * 1024)
                throw new InvalidDataException("Parameterdatei zu groß / Parameter file too large.");
            // Only the connection methods write to the bus, and none is called here; the imported
            // values stay in the view model until the user starts a decoder write.
            decoder.ImportParameterFile(File.ReadAllText(dialog.FileName));
            WriteDebugLog("Parameterdatei", $"Geladen, kein Bus-Schreiben: {dialog.FileName}");
        }
        catch (Exception exception)
        {
            ShowParameterFileError(exception);
        }
    }
    private void ShowParameterFileError(Exception exception) => MessageBox.Show(
        this, exception.Message, _isGerman ? "Decoderparameter-Datei" : "Decoder parameter file",
        MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>The decoder currently selected for programming.</summary>
    public DecoderDefinitionViewModel? SelectedDecoder
    {
        get => _selectedDecoder;
        set
        {
            // On a real change, the new decoder receives the last SX address 0 value so its test
            // state matches the bus immediately, then every property derived from the selection is
            // re-notified. Null is allowed and clears the parameter list and test column.
            if (SetField(ref _selectedDecoder, value))
            {
                value?.SetTestAddressValue(_decoderTestAddressValue);
                OnPropertyChanged(nameof(SelectedDecoderParameters));
                OnPropertyChanged(nameof(HasSelectedDecoderTestActions));
                OnPropertyChanged(nameof(DecoderTestColumnWidth));
                OnPropertyChanged(nameof(CanUseDecoderProgramming));
                OnPropertyChanged(nameof(CanWriteDecoderChanges));
                OnPropertyChanged(nameof(CanUseParameterFiles));
            }
        }
    }
    /// <summary>Parameters of the selected decoder.</summary>
    public ObservableCollection<DecoderParameterValue>? SelectedDecoderParameters => SelectedDecoder?.Parameters;
    /// <summary>The test column is collapsed when the selected decoder does not define any test action.</summary>
    public bool HasSelectedDecoderTestActions => SelectedDecoder?.Parameters.Any(parameter => parameter.HasTestAction) == true;
    /// <summary>Reserve the complete right-hand column only while a test mask is visible.</summary>
    public GridLength DecoderTestColumnWidth => HasSelectedDecoderTestActions ? new GridLength(145) : new GridLength(0);

    /// <summary>Interface definition currently selected by the user.</summary>
    public InterfaceProfile? SelectedInterface
    {
        get => _selectedInterface;
        set
        {
            // Changing the interface rebuilds the baud rate and bus lists; their setters then
            // reset the chosen rate and both buses and restart the programming-mode and monitor
            // loops for the new bus.
            if (SetField(ref _selectedInterface, value))
            {
                RefreshBaudRates();
                RefreshProgrammingBuses();
                NotifyConnectionProperties();
                // Logging runs before SaveSettings, so a settings write error set afterwards is
                // what remains in LastError.
                WriteDebugLog("Auswahl", $"Interface gewählt: {value?.DisplayName ?? "–"}");
                OnPropertyChanged(nameof(PowerButtonText));
                OnPropertyChanged(nameof(PowerExplanationText));
                SaveSettings();
            }
        }
    }
    /// <summary>COM port currently selected by the user.</summary>
    public string? SelectedPort
    {
        get => _selectedPort;
        set
        {
            // A changed port only re-evaluates CanConnect and the status summary; an open
            // connection keeps using the port it was opened with.
            if (SetField(ref _selectedPort, value))
            {
                NotifyConnectionProperties();
                WriteDebugLog("Auswahl", $"COM-Port gewählt: {value ?? "–"}");
                SaveSettings();
            }
        }
    }
    /// <summary>Selected serial data rate.</summary>
    public int SelectedBaudRate { get => _selectedBaudRate; set { if (SetField(ref _selectedBaudRate, value)) { NotifyConnectionProperties(); WriteDebugLog("Auswahl", $"Baudrate gewählt: {value}"); SaveSettings(); } } }
    /// <summary>Selected bus for reading and writing SX0/SX1 addresses.</summary>
    public SxBusOption? SelectedProgrammingBus
    {
        get => _selectedProgrammingBus;
        set
        {
            // A bus change invalidates the mode and test value read from the old bus, so both are
            // reset to unknown before polling restarts on the new bus.
            if (SetField(ref _selectedProgrammingBus, value))
            {
                SetDecoderProgrammingMode(null);
                SetDecoderTestAddressValue(null);
                OnPropertyChanged(nameof(CanUseGeneralProgramming));
                OnPropertyChanged(nameof(CanUseDecoderProgramming));
                OnPropertyChanged(nameof(CanWriteDecoderChanges));
                // The restart is not awaited; it waits for the old loop to finish before starting
                // the new one, and errors inside the loop are handled there, so the discarded task
                // carries no unobserved failure from polling.
                _ = RestartProgrammingModePollingAsync();
            }
        }
    }
    /// <summary>Bus shown by the monitor. It is refreshed independently from the selected programming bus.</summary>
    public SxBusOption? SelectedMonitorBus
    {
        get => _selectedMonitorBus;
        // The monitor bus restarts only the monitor loop; the programming-mode loop keeps running
        // on the programming bus.
        set { if (SetField(ref _selectedMonitorBus, value)) { OnPropertyChanged(nameof(CanUseMonitor)); _ = RestartMonitorPollingAsync(); } }
    }
    /// <summary>Status text for the monitor poller.</summary>
    public string MonitorStatus { get => _monitorStatus; private set => SetField(ref _monitorStatus, value); }
    /// <summary>User-visible connection status or last status message.</summary>
    public string ConnectionStatus { get => _connectionStatus; private set => SetField(ref _connectionStatus, value); }
    /// <summary>Current actionable technical error.</summary>
    public string LastError { get => _lastError; private set => SetField(ref _lastError, value); }
    /// <summary>True while the application is not connected to a command station.</summary>
    public bool CanEditConnection => _connection is null && !_isBusy;
    /// <summary>True for a fully selected interface connection.</summary>
    public bool CanConnect => CanEditConnection && SelectedInterface is not null && !string.IsNullOrWhiteSpace(SelectedPort) && SelectedBaudRate > 0;
    /// <summary>True while a command station connection exists.</summary>
    public bool CanDisconnect => _connection is not null && !_isBusy;
    /// <summary>True when the active protocol can manipulate track power safely.</summary>
    public bool CanTogglePower => _connection is { IsConnected: true, SupportsTrackPower: true } && !_isBusy && _trackPowerEnabled is not null;
    /// <summary>Connected programming actions are allowed while no modal operation is active.</summary>
    public bool CanSelectProgrammingContext => _connection is { IsConnected: true } && !_isBusy;
    /// <summary>General SX0/SX1 reads and writes require a connected interface and selected bus.</summary>
    public bool CanUseGeneralProgramming => CanSelectProgrammingContext && SelectedProgrammingBus is not null && _isDecoderProgrammingModeActive == true;
    /// <summary>Decoder-specific reads and writes additionally require an XML-defined decoder.</summary>
    public bool CanUseDecoderProgramming => CanUseGeneralProgramming && SelectedDecoder is not null;
    /// <summary>Decoder write mode requires a prior complete reading.</summary>
    public bool CanWriteDecoderChanges => CanUseDecoderProgramming && SelectedDecoder?.HasReadSnapshot == true && SelectedDecoder.HasChanges;
    /// <summary>Bus monitor requires a connected interface and explicitly selected monitor bus.</summary>
    public bool CanUseMonitor => _connection is { IsConnected: true } && !_isBusy && SelectedMonitorBus is not null;
    /// <summary>Tab changes are disabled only while a modal operation owns the serial connection.</summary>
    public bool CanNavigateMasks => _connection is { IsConnected: true } && !_isBusy;
    /// <summary>Whether technical diagnostics are currently being written.</summary>
    public bool IsDebugLoggingEnabled => App.DebugLog.IsEnabled;
    /// <summary>The SX2 panel is shown only when the connection supports SX2 monitoring.</summary>
    public Visibility Sx2PanelVisibility => _connection?.SupportsSx2Monitoring == true ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>Click target: red power on, green power off, gray unknown.</summary>
    public Brush TrackPowerBrush => _trackPowerEnabled switch { true => new SolidColorBrush(Color.FromRgb(0xC0, 0x00, 0x00)), false => new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0x53)), _ => new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)) };
    /// <summary>Status lamp color: green active, orange inactive, gray unknown.</summary>
    public Brush ProgrammingModeBrush => _isDecoderProgrammingModeActive switch { true => new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0x53)), false => new SolidColorBrush(Color.FromRgb(0xC0, 0x53, 0x00)), _ => new SolidColorBrush(Color.FromRgb(0x75, 0x75, 0x75)) };
    /// <summary>Compact current connection summary.</summary>
    public string StatusSummary => $"{ProductVersion} | {SelectedInterface?.DisplayName ?? "–"} | {SelectedPort ?? "–"} | {SelectedBaudRate} Baud | {(_connection?.IsConnected == true ? ActiveText : InactiveText)} | Firmware: n/v";
    /// <summary>Localized menu title for application-level actions.</summary>
    public string FileMenuText => _isGerman ? "Datei" : "File";
    /// <summary>Localized exit menu item text.</summary>
    public string ExitText => _isGerman ? "Programm beenden" : "Exit";
    /// <summary>Stable German menu title requested for technical diagnostics.</summary>
    public string DebugMenuText => "Debug-Log";
    /// <summary>Localized checkbox/menu text for the persistent diagnostic log.</summary>
    public string DebugLogToggleText => IsDebugLoggingEnabled ? (_isGerman ? "Debug-Log deaktivieren" : "Disable debug log") : (_isGerman ? "Debug-Log aktivieren" : "Enable debug log");
    /// <summary>Localized menu text that opens the current log location in Explorer.</summary>
    public string OpenDebugLogText => _isGerman ? "Debug-Log im Explorer anzeigen" : "Show debug log in Explorer";
    /// <summary>Localized remote-control menu title.</summary>
    public string RemoteMenuText => _isGerman ? "WLAN" : "Wi-Fi";
    /// <summary>Localized remote-control settings text.</summary>
    public string RemoteSettingsText => _isGerman ? "Server und Android-App" : "Server and Android app";
    /// <summary>Localized help menu title.</summary>
    public string HelpMenuText => _isGerman ? "Hilfe" : "Help";
    /// <summary>Localized help menu text.</summary>
    public string ProgramHelpText => _isGerman ? "Programmhilfe" : "Program help";
    /// <summary>Localized About menu text.</summary>
    public string AboutText => _isGerman ? "Über / Info" : "About";
    /// <summary>Localized connection group title.</summary>
    public string ConnectionGroupText => _isGerman ? "Zentrale und PC-Interface" : "Command station and PC interface";
    /// <summary>Localized interface selection label.</summary>
    public string InterfaceLabelText => _isGerman ? "Interface-Protokoll" : "Interface protocol";
    /// <summary>Localized connect button text.</summary>
    public string ConnectText => _isGerman ? "Verbinden" : "Connect";
    /// <summary>Localized disconnect button text.</summary>
    public string DisconnectText => _isGerman ? "Trennen" : "Disconnect";
    /// <summary>Localized track power refresh button text.</summary>
    public string RefreshPowerText => _isGerman ? "Status neu abfragen" : "Refresh status";
    /// <summary>Localized decoder tab title.</summary>
    public string DecoderMaskText => _isGerman ? "Decoder-spezifische Programmiermaske" : "Decoder-specific programming";
    /// <summary>Localized general programming tab title.</summary>
    public string GeneralMaskText => _isGerman ? "Allgemeine Programmiermaske" : "General programming";
    /// <summary>Localized monitor tab title.</summary>
    public string MonitorTabText => _isGerman ? "SX-Bus-Monitor" : "SX bus monitor";
    /// <summary>Localized monitor bus label.</summary>
    public string MonitorBusText => _isGerman ? "Anzuzeigender Bus:" : "Displayed bus:";
    /// <summary>Localized monitor usage hint.</summary>
    public string MonitorHintText => _isGerman
        ? "Alle 112 SX-Adressen werden automatisch aktualisiert. Änderungen werden eine Sekunde gelb hervorgehoben. Auf die Adressnummer klicken, um Bits oder Dezimalwert direkt zu bearbeiten."
        : "All 112 SX addresses are refreshed automatically. Changes are highlighted in yellow for one second. Click an address number to edit its bits or decimal value.";
    /// <summary>Status text of the SX2 slot monitor.</summary>
    public string Sx2StatusText { get => _sx2StatusText; private set => SetField(ref _sx2StatusText, value); }
    /// <summary>Localized SX2 group title.</summary>
    public string Sx2GroupText => _isGerman ? "SX2-/DCC-/MM-Slots" : "SX2/DCC/MM slots";
    /// <summary>Localized decoder selection label.</summary>
    public string DecoderSelectionText => _isGerman ? "Decoder-Auswahl (XML-gesteuert)" : "Decoder selection (XML controlled)";
    /// <summary>Localized decoder parameter group title.</summary>
    public string ParametersText => _isGerman ? "Decoderparameter" : "Decoder parameters";
    /// <summary>Localized decoder read button text.</summary>
    public string DecoderReadText => _isGerman ? "Decoder lesen" : "Read decoder";
    /// <summary>Localized decoder write button text.</summary>
    public string DecoderWriteText => _isGerman ? "Decoder schreiben" : "Write decoder";
    /// <summary>Localized decoder change write button text.</summary>
    public string DecoderWriteChangesText => _isGerman ? "Decoder schreiben Änderungen" : "Write decoder changes";
    /// <summary>Localized parameter number column header.</summary>
    public string ParameterNumberText => _isGerman ? "Parameter" : "Parameter";
    /// <summary>Localized parameter name column header.</summary>
    public string ParameterNameText => _isGerman ? "Parameter-Name" : "Parameter name";
    /// <summary>Localized read value column header.</summary>
    public string ParameterReadText => _isGerman ? "Parameter ausgelesen" : "Parameter read";
    /// <summary>Localized test column header.</summary>
    public string TestText => _isGerman ? "Parameter-Test" : "Parameter test";
    /// <summary>Localized decoder programming mode state.</summary>
    public string ProgrammingModeText => _isDecoderProgrammingModeActive switch
    {
        true => _isGerman ? "Decoder-Programmiermodus aktiv (SX-Adresse 106, Bit 5 = 1)" : "Decoder programming mode active (SX address 106, bit 5 = 1)",
        false => _isGerman ? "Decoder-Programmiermodus nicht aktiv (SX-Adresse 106, Bit 5 = 0)" : "Decoder programming mode inactive (SX address 106, bit 5 = 0)",
        _ => _isGerman ? "Decoder-Programmiermodus wird ermittelt …" : "Detecting decoder programming mode …"
    };
    /// <summary>Localized decoder programming hint.</summary>
    public string DecoderProgrammingHintText => _isGerman
        ? "Die Parameter werden über SX-Adresse 1 aufsteigend gewählt. Lesen: nach 0,75 s SX-Adresse 2 auslesen. Schreiben: Benutzerwert auf SX-Adresse 2 schreiben, 0,75 s warten und nach Abschluss eine Sekunde später zur Prüfung zurücklesen. Änderungen können nach einem vollständigen Lesevorgang gezielt geschrieben werden."
        : "Parameters are selected in ascending order via SX address 1. Read: read SX address 2 after 0.75 s. Write: write the user value to SX address 2, wait 0.75 s, then read back for verification one second after completion. Changes can be written selectively after a complete read.";
    /// <summary>Localized general SX values group title.</summary>
    public string GeneralSxValuesText => _isGerman ? "SX-Adressen 0, 1 und 2" : "SX addresses 0, 1 and 2";
    /// <summary>Localized programming bus label.</summary>
    public string ProgrammingBusText => _isGerman ? "Programmierbus:" : "Programming bus:";
    /// <summary>Localized decimal value label.</summary>
    public string DecimalText => _isGerman ? "Dezimal" : "Decimal";
    /// <summary>Localized test send button text.</summary>
    public string TestSendText => _isGerman ? "Test senden" : "Send test";
    /// <summary>Localized module read button text.</summary>
    public string ReadParametersText => _isGerman ? "Parameter vom Modul lesen" : "Read parameters from module";
    /// <summary>Localized module write button text.</summary>
    public string WriteParametersText => _isGerman ? "Parameter ins Modul schreiben" : "Write parameters to module";
    /// <summary>Localized general programming hint.</summary>
    public string GeneralProgrammingHintText => _isGerman
        ? "Lesen: SX 1 senden, 1 s warten, SX 2 lesen. Schreiben: SX 1 senden, 1 s warten, SX 2 senden. Währenddessen sind alle Eingaben gesperrt."
        : "Read: send SX 1, wait 1 s, read SX 2. Write: send SX 1, wait 1 s, send SX 2. All inputs are locked during the operation.";
    /// <summary>Localized track power button text for the current state.</summary>
    public string PowerButtonText => SelectedInterface is not null && !SelectedInterface.Capabilities.HasFlag(InterfaceCapabilities.TrackPower)
        ? (_isGerman ? "Keine Gleisspannungsfunktion" : "No track power function")
        : _trackPowerEnabled switch
        {
            true => _isGerman ? "Gleisspannung ausschalten" : "Switch track power off",
            false => _isGerman ? "Gleisspannung einschalten" : "Switch track power on",
            _ => _isGerman ? "Gleisspannungsstatus unbekannt" : "Track power status unknown"
        };
    /// <summary>Localized explanation of the track power button colors.</summary>
    public string PowerExplanationText
    {
        get
        {
            // Interfaces without the TrackPower capability get a dedicated explanation; among the
            // rest, the 'zs2' protocol is described as reporting changes by events, all others as
            // polled every second.
            if (SelectedInterface is not null && !SelectedInterface.Capabilities.HasFlag(InterfaceCapabilities.TrackPower))
                return _isGerman ? "Bus-Interface ohne Zentrale: keine Gleisspannungsbefehle oder Statusabfragen." : "Bus interface without command station: no track power commands or status polling.";
            if (SelectedInterface?.ProtocolId == "zs2")
                return _isGerman ? "Grün = Gleisspannung aus · Rot = Gleisspannung an · automatische ZS2-Änderungsmeldungen" : "Green = track power off · Red = track power on · automatic ZS2 change events";
            return _isGerman ? "Grün = Gleisspannung aus · Rot = Gleisspannung an · automatische Abfrage jede Sekunde" : "Green = track power off · Red = track power on · automatically refreshed every second";
        }
    }
    private string ActiveText => _isGerman ? "Verbindung aktiv" : "connected";
    private string InactiveText => _isGerman ? "Verbindung inaktiv" : "disconnected";

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Ports are listed before the settings are restored, so the saved port can be checked against
    /// the ports that actually exist. A failed load leaves saved null and records the error, and
    /// the defaults below are used.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        RefreshPorts();
        ApplicationSettings? saved = null;
        try { saved = _settings.Load(); }
        catch (Exception exception) { LastError = "settings.xml: " + exception.Message; }

        // Apply the settings only when the saved values are still available on this PC.
        SelectedInterface = Interfaces.FirstOrDefault(item => item.Id == saved?.InterfaceId) ?? Interfaces.FirstOrDefault();
        // Example: a saved COM5 that no longer exists is replaced by the first listed port, or by
        // null when Windows reports none.
        var port = saved?.Port;
        SelectedPort = port is not null && Ports.Contains(port) ? port : Ports.FirstOrDefault();
        // A saved rate the restored interface does not list is replaced by the first entry of
        // BaudRates, which is the lowest because the list is sorted ascending; an empty list gives
        // 0, which keeps CanConnect false.
        SelectedBaudRate = saved is not null && BaudRates.Contains(saved.BaudRate) ? saved.BaudRate : BaudRates.FirstOrDefault();
        // Index 1 is English and 0 German; a change of index raises OnLanguageChanged, which sets
        // _isGerman and re-localizes the texts, while its SaveSettings call still does nothing.
        LanguageSelector.SelectedIndex = saved?.Language == "en" ? 1 : 0;
        // Unknown or missing scheme ids fall back to the first predefined scheme; the setter
        // applies it unless it equals the current scheme.
        SelectedScheme = ColorSchemes.FirstOrDefault(item => item.Id == saved?.ColorScheme) ?? ColorSchemes.First();

        // From here on setters persist their values. A successfully loaded file is rewritten with
        // the values actually applied, and a missing file is created; an existing file that could
        // not be loaded is left untouched so the user can repair it.
        _settingsReady = true;
        if (saved is not null || !File.Exists(Path.Combine(AppContext.BaseDirectory, "settings.xml"))) SaveSettings();
    }
    /// <summary>Stores language and interface selection next to the executable.</summary>
    private void SaveSettings()
    {
        // Called from many setters; before OnLoaded finishes or without an interface it does
        // nothing, and write errors only go to LastError instead of propagating into the setter.
        if (!_settingsReady || SelectedInterface is null) return;
        var settings = new ApplicationSettings(SelectedInterface.Id, SelectedPort, SelectedBaudRate, _isGerman ? "de" : "en", SelectedScheme.Id);
        try { _settings.Save(settings); }
        catch (Exception exception) { LastError = "settings.xml: " + exception.Message; }
    }

    /// <summary>
    /// Each definition gets a view model in the current language and a PropertyChanged
    /// subscription, so edits and completed reads re-evaluate CanWriteDecoderChanges.
    /// SelectedDecoder is set only after the loop; on an exception the error is shown and logged
    /// and no decoder is selected.
    /// </summary>
    private void LoadDecoderDefinitions()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "decoders.xml");
        try
        {
            foreach (var definition in DecoderCatalog.Load(path))
            {
                var viewModel = new DecoderDefinitionViewModel(definition, _isGerman);
                viewModel.PropertyChanged += OnDecoderViewModelPropertyChanged;
                Decoders.Add(viewModel);
            }
            SelectedDecoder = Decoders.FirstOrDefault();
        }
        catch (Exception exception)
        {
            LastError = (_isGerman ? "Decoderdefinitionen konnten nicht geladen werden: " : "Could not load decoder definitions: ") + exception.Message;
            WriteDebugLog("Decoderdefinition", "decoders.xml konnte nicht geladen werden", exception);
        }
    }
    private void RefreshPorts()
    {
        // The previous choice is remembered because clearing and refilling the list would
        // otherwise lose it.
        var previouslySelected = SelectedPort;
        Ports.Clear();
        // Natural COM port order avoids the incorrect string sorting result COM1, COM10, COM2.
        foreach (var port in SerialPort.GetPortNames().OrderBy(port => port, SerialPortNameComparer.Instance))
        {
            Ports.Add(port);
        }
        // The previous port is kept if it still exists; otherwise the first port, or null when
        // none is present, is selected, which saves settings through the setter.
        SelectedPort = previouslySelected is not null && Ports.Contains(previouslySelected)
            ? previouslySelected
            : Ports.FirstOrDefault();
        // An empty list puts a hint into LastError; a non-empty list does not clear an older
        // error.
        if (Ports.Count == 0)
        {
            LastError = _isGerman
                ? "Kein COM-Port gefunden. USB-Treiber und Geräte-Manager prüfen."
                : "No COM port found. Check the USB driver and Device Manager.";
        }
    }
    private void RefreshBaudRates()
    {
        // The list is cleared before the null check, so no interface means no rates;
        // SelectedBaudRate then becomes 0 through FirstOrDefault.
        BaudRates.Clear();
        if (SelectedInterface is null) return;
        // Example: a profile listing 19200 and 9600 shows 9600 first, and 9600 becomes the
        // selected rate.
        foreach (var value in SelectedInterface.SupportedBaudRates.OrderBy(value => value)) BaudRates.Add(value);
        SelectedBaudRate = BaudRates.FirstOrDefault();
    }

    /// <summary>
    /// Limits programming and monitor selections to the buses of the selected interface.
    /// </summary>
    private void RefreshProgrammingBuses()
    {
        ProgrammingBuses.Clear();
        // Without an interface both buses are cleared, which also resets the programming mode and
        // stops the loops through the setters.
        if (SelectedInterface is null) { SelectedProgrammingBus = null; SelectedMonitorBus = null; return; }
        // Interfaces with protocol 'rmx' offer only bus 1, shown as RMX1; every other interface
        // offers SX0 and adds SX1 when its profile has the MultipleBuses capability.
        if (SelectedInterface.ProtocolId == "rmx")
        {
            ProgrammingBuses.Add(new SxBusOption(1, "RMX1"));
        }
        else
        {
            ProgrammingBuses.Add(new SxBusOption(0, "SX0"));
            if (SelectedInterface.Capabilities.HasFlag(InterfaceCapabilities.MultipleBuses)) ProgrammingBuses.Add(new SxBusOption(1, "SX1"));
        }
        // Both selections start at the first bus of the new list; their setters restart the
        // programming-mode and monitor loops for it.
        SelectedProgrammingBus = ProgrammingBuses.FirstOrDefault();
        SelectedMonitorBus = ProgrammingBuses.FirstOrDefault();
    }

    /// <summary>
    /// The handler only awaits the connect method, which handles its own exceptions, so nothing
    /// escapes the async void method.
    /// </summary>
    private async void OnConnect(object sender, RoutedEventArgs args) => await ConnectSelectedAsync();
    private async Task ConnectSelectedAsync()
    {
        if (SelectedInterface is null || string.IsNullOrWhiteSpace(SelectedPort))
        {
            LastError = _isGerman ? "Bitte Interface und COM-Port auswählen." : "Select an interface and COM port.";
            return;
        }

        // Busy is set first so the connection controls are locked during the attempt; the finally
        // block releases it on every path.
        SetBusy(true);
        LastError = string.Empty;
        ConnectionStatus = _isGerman
            ? $"Verbinde {SelectedInterface.DisplayName} mit {SelectedPort} …"
            : $"Connecting {SelectedInterface.DisplayName} to {SelectedPort} …";
        WriteDebugLog("Verbindung", "Verbindungsaufbau gestartet");
        InterfaceConnection? candidate = null;

        try
        {
            // The profile and baud rate are fixed at construction; the callback hands serial
            // traffic with its direction to the debug log.
            candidate = new InterfaceConnection(
                SelectedInterface,
                SelectedBaudRate,
                (direction, bytes) => App.DebugLog.WriteSerialData(direction, bytes));
            // The handlers are attached before ConnectAsync so events raised while connecting
            // reach the window; each handler marshals itself to the dispatcher.
            candidate.TrackPowerChanged += OnTrackPowerChanged;
            candidate.CommunicationError += OnCommunicationError;
            candidate.StatusPollingChanged += OnStatusPollingChanged;
            await candidate.ConnectAsync(SelectedPort);
            // Ownership moves to _connection only after ConnectAsync has returned; clearing
            // candidate keeps the catch block from disposing the live connection if a later step
            // throws.
            _connection = candidate;
            candidate = null;
            // Publishes the track power state the connection holds after connecting, so the button
            // color and text are correct right away.
            SetTrackPower(_connection.IsTrackPowerEnabled);
            // Starts the one-second mode loop on the selected programming bus; it needs
            // _connection to be set, which is why it comes after the assignment.
            StartProgrammingModePolling();
            // The SX2 text and panel visibility depend on the capability of this connection and
            // are reset again on disconnect.
            Sx2StatusText = _connection.SupportsSx2Monitoring
                ? (_isGerman ? "SX2-Monitoring aktiv; warte auf ersten Snapshot." : "SX2 monitoring active; waiting for first snapshot.")
                : (_isGerman ? "Das gewählte Interface stellt keine vollständige SX2-Slotliste bereit." : "The selected interface does not provide a complete SX2 slot list.");
            OnPropertyChanged(nameof(Sx2PanelVisibility));
            ConnectionStatus = _connection.SupportsTrackPower
                ? (_isGerman ? "Verbunden; Gleisspannungsstatus wurde gelesen." : "Connected; track power state was read.")
                : (_isGerman ? "Verbunden; SX-Buskommunikation wurde geprüft." : "Connected; SX bus communication verified.");
            WriteDebugLog("Verbindung", _connection.SupportsTrackPower ? $"Verbindung hergestellt; Gleisspannung={_connection.IsTrackPowerEnabled}" : "Verbindung mit eigenständigem Businterface hergestellt");
            // Monitor polling only starts when the monitor tab is visible or the remote server
            // needs monitor data; otherwise the tab change or server start starts it later.
            if (MonitorTab.IsSelected || _remoteServer.IsRunning)
                StartMonitorPolling();
        }
        catch (Exception exception)
        {
            WriteDebugLog("Verbindung", "Verbindungsaufbau fehlgeschlagen", exception);
            LastError = CreateActionableError(exception, connecting: true);
            ConnectionStatus = _isGerman ? "Nicht verbunden" : "Disconnected";
            // A candidate that was never promoted is unsubscribed and disposed so no handler or
            // port stays open; _connection is not touched by the failure path.
            if (candidate is not null)
            {
                candidate.TrackPowerChanged -= OnTrackPowerChanged;
                candidate.CommunicationError -= OnCommunicationError;
                candidate.StatusPollingChanged -= OnStatusPollingChanged;
                await candidate.DisposeAsync();
            }
        }
        finally
        {
            SetBusy(false);
        }
    }
    private async void OnDisconnect(object sender, RoutedEventArgs args) => await DisconnectAsync();
    /// <summary>
    /// Both loops are stopped and awaited before disposal, so no poll uses the connection while it
    /// closes. Handlers are then detached, the connection disposed and all connection-derived state
    /// reset to unknown.
    /// </summary>
    private async Task DisconnectAsync()
    {
        WriteDebugLog("Verbindung", "Trennen gestartet");
        SetBusy(true);
        try
        {
            await StopMonitorPollingAsync();
            await StopProgrammingModePollingAsync();
            if (_connection is not null)
            {
                _connection.TrackPowerChanged -= OnTrackPowerChanged;
                _connection.CommunicationError -= OnCommunicationError;
                _connection.StatusPollingChanged -= OnStatusPollingChanged;
                await _connection.DisposeAsync();
                _connection = null;
            }
            // The power, mode and test values go back to null so the colors and texts show unknown
            // instead of stale bus values.
            SetTrackPower(null);
            SetDecoderProgrammingMode(null);
            SetDecoderTestAddressValue(null);
            Sx2StatusText = _isGerman ? "SX2-Daten werden nach dem Verbinden angezeigt, sofern das Interface sie bereitstellt." : "SX2 data will be shown after connecting if supported by the interface.";
            OnPropertyChanged(nameof(Sx2PanelVisibility));
            ConnectionStatus = _isGerman ? "Nicht verbunden" : "Disconnected";
            WriteDebugLog("Verbindung", "Verbindung getrennt");
        }
        finally
        {
            SetBusy(false);
        }
    }
    private async void OnTogglePower(object sender, RoutedEventArgs args)
    {
        // Toggling needs a known state to invert; with an unknown state nothing is sent. Keyboard
        // focus is cleared even when the command fails.
        try { if (_trackPowerEnabled is { } enabled) await SetTrackPowerStateAsync(!enabled); }
        finally { Keyboard.ClearFocus(); }
    }

    private async Task SetTrackPowerStateAsync(bool enabled)
    {
        if (_connection is null) return;
        SetBusy(true);
        LastError = string.Empty;
        try
        {
            // The displayed state changes only through the TrackPowerChanged event.
            await _connection.SetTrackPowerAsync(enabled);
            // This message confirms the command; the button color changes later, when
            // TrackPowerChanged reports the new state.
            ConnectionStatus = _isGerman ? "Gleisspannungsbefehl bestätigt." : "Track power command confirmed.";
            WriteDebugLog("Gleisspannung", "Schaltbefehl bestätigt: " + (enabled ? "ein" : "aus"));
        }
        catch (Exception exception)
        {
            WriteDebugLog("Gleisspannung", "Schaltbefehl fehlgeschlagen", exception);
            LastError = CreateActionableError(exception, connecting: false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The refreshed state is not applied here; as with switching, the TrackPowerChanged event is
    /// what updates the display.
    /// </summary>
    private async void OnRefreshPower(object sender, RoutedEventArgs args)
    {
        if (_connection is null) return;
        SetBusy(true);
        LastError = string.Empty;
        try
        {
            await _connection.RefreshTrackPowerAsync();
            ConnectionStatus = _isGerman ? "Gleisspannungsstatus aktualisiert." : "Track power state refreshed.";
        }
        catch (Exception exception)
        {
            WriteDebugLog("Gleisspannung", "Manuelle Statusabfrage fehlgeschlagen", exception);
            LastError = CreateActionableError(exception, connecting: false);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>Marshals asynchronous track power events back to the WPF dispatcher.</summary>
    private void OnTrackPowerChanged(object? sender, TrackPowerChangedEventArgs args)
    {
        // Connection events may be raised on other threads, so all UI-bound state changes are
        // queued to the dispatcher; the queued operation is not awaited by the connection.
        _ = Dispatcher.InvokeAsync(() =>
        {
            SetTrackPower(args.IsEnabled);
            WriteDebugLog("Gleisspannung", "Statusänderung empfangen: " + (args.IsEnabled.HasValue ? (args.IsEnabled.Value ? "ein" : "aus") : "unbekannt"));
            // The status line changes only while no operation runs, so a running operation's
            // message stays visible; a null state keeps the current text.
            if (_connection is not null && !_isBusy)
            {
                ConnectionStatus = args.IsEnabled switch
                {
                    true when _isGerman => "Automatisch erkannt: Gleisspannung ein.",
                    false when _isGerman => "Automatisch erkannt: Gleisspannung aus.",
                    true => "Automatically detected: track power on.",
                    false => "Automatically detected: track power off.",
                    _ => ConnectionStatus
                };
            }
        });
    }
    private void OnCommunicationError(object? sender, Exception error)
    {
        // The message is converted in the current language when the dispatcher runs it, not when
        // the error happened.
        _ = Dispatcher.InvokeAsync(() =>
        {
            WriteDebugLog("Kommunikation", "Asynchroner Kommunikationsfehler", error);
            LastError = CreateActionableError(error, connecting: false);
        });
    }

    private void OnStatusPollingChanged(object? sender, StatusPollingChangedEventArgs args)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // A recovered poll clears LastError as a whole, which also removes messages set from
            // other sources.
            if (args.IsHealthy)
            {
                WriteDebugLog("Statusabfrage", "Automatische Gleisspannungsabfrage wieder aktiv");
                LastError = string.Empty;
                ConnectionStatus = _isGerman
                    ? "Automatische Gleisspannungsabfrage wieder aktiv."
                    : "Automatic track power monitoring restored.";
            }
            else
            {
                WriteDebugLog("Statusabfrage", "Automatische Gleisspannungsabfrage unterbrochen", args.Error);
                // A failed poll keeps the connection; the message tells the user that monitoring
                // continues.
                LastError = _isGerman
                    ? "Automatische Statusabfrage unterbrochen: " + args.Error?.Message + " Die Verbindung wird weiter überwacht."
                    : "Automatic status query interrupted: " + args.Error?.Message + " Monitoring will continue.";
            }
        });
    }
    /// <summary>
    /// Track power has no SetField; the brush, button text, toggle availability and summary are
    /// notified explicitly because all of them derive from this field.
    /// </summary>
    private void SetTrackPower(bool? enabled)
    {
        _trackPowerEnabled = enabled;
        OnPropertyChanged(nameof(TrackPowerBrush));
        OnPropertyChanged(nameof(PowerButtonText));
        OnPropertyChanged(nameof(CanTogglePower));
        OnPropertyChanged(nameof(StatusSummary));
    }
    /// <summary>
    /// A single flag drives every lock, so setting it and notifying the dependent properties are
    /// kept together.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        NotifyConnectionProperties();
    }
    /// <summary>Refreshes all command-availability dependencies from one connection/busy state.</summary>
    private void NotifyConnectionProperties()
    {
        // All availability properties are computed on demand rather than stored, so each one
        // depending on the connection, the busy flag or the selections has to be re-notified here
        // for bindings to update.
        OnPropertyChanged(nameof(CanEditConnection));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(CanTogglePower));
        OnPropertyChanged(nameof(CanSelectProgrammingContext));
        OnPropertyChanged(nameof(CanUseGeneralProgramming));
        OnPropertyChanged(nameof(CanUseDecoderProgramming));
        OnPropertyChanged(nameof(CanUseParameterFiles));
        OnPropertyChanged(nameof(CanWriteDecoderChanges));
        OnPropertyChanged(nameof(CanUseMonitor));
        OnPropertyChanged(nameof(CanNavigateMasks));
        OnPropertyChanged(nameof(StatusSummary));
    }

    /// <summary>Updates status text, color and general programming availability together.</summary>
    private void SetDecoderProgrammingMode(bool? active)
    {
        // Equal values return early, so the one-second poll raises no notifications while the mode
        // stays the same.
        if (_isDecoderProgrammingModeActive == active) return;
        _isDecoderProgrammingModeActive = active;
        OnPropertyChanged(nameof(ProgrammingModeText));
        OnPropertyChanged(nameof(ProgrammingModeBrush));
        OnPropertyChanged(nameof(CanUseGeneralProgramming));
        OnPropertyChanged(nameof(CanUseDecoderProgramming));
        OnPropertyChanged(nameof(CanWriteDecoderChanges));
    }

    /// <summary>Makes the test checkbox follow the actual SX0 address and keeps newly selected decoders in sync.</summary>
    private void SetDecoderTestAddressValue(byte? value)
    {
        // The value is stored even without a selected decoder, so a decoder selected later
        // receives it in the SelectedDecoder setter.
        _decoderTestAddressValue = value;
        SelectedDecoder?.SetTestAddressValue(value);
    }

    private void OnDecoderViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the selected decoder's changes matter, because CanWriteDecoderChanges looks at that
        // decoder; events from other decoders are ignored.
        if (ReferenceEquals(sender, SelectedDecoder)
            && args.PropertyName is nameof(DecoderDefinitionViewModel.HasChanges)
                or nameof(DecoderDefinitionViewModel.HasReadSnapshot))
        {
            OnPropertyChanged(nameof(CanWriteDecoderChanges));
        }
    }

    private void OnAdjustGeneralValue(object sender, RoutedEventArgs args)
    {
        // The button's Tag holds a signed step as text. Example: value 250 with Tag "10" gives
        // 260, clamped to 255; value 3 with Tag "-10" gives -7, clamped to 0. A Tag that does not
        // parse does nothing.
        if (sender is not Button { DataContext: SxAddressValue row, Tag: string increment } || !int.TryParse(increment, out var delta)) return;
        row.SetValue((byte)Math.Clamp(row.Value + delta, byte.MinValue, byte.MaxValue));
    }

    private void OnMainTabSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // SelectionChanged is a routed event that also bubbles up from inner selectors, so only
        // events whose source is MainTabs count, and events before initialization are ignored.
        if (!IsInitialized || MonitorTab is null || !ReferenceEquals(args.Source, MainTabs)) return;
        // Leaving the monitor tab stops polling unless the remote server still needs the monitor
        // data.
        if (MonitorTab.IsSelected) StartMonitorPolling();
        else if (!_remoteServer.IsRunning) _ = StopMonitorPollingAsync();
    }

    private void StartProgrammingModePolling()
    {
        // At most one mode loop runs; nothing starts without a live connection or a programming
        // bus.
        if (_programmingModeTask is not null || _connection is not { IsConnected: true } || SelectedProgrammingBus is null) return;
        _programmingModeCancellation = new CancellationTokenSource();
        _programmingModeTask = PollProgrammingModeAsync(_programmingModeCancellation.Token);
    }
    private async Task RestartProgrammingModePollingAsync()
    {
        await StopProgrammingModePollingAsync();
        StartProgrammingModePolling();
    }
    private async Task StopProgrammingModePollingAsync()
    {
        // The fields are cleared before awaiting, so a Start call during the await can create a
        // new loop and a second Stop call returns immediately.
        var cancellation = _programmingModeCancellation;
        var pollingTask = _programmingModeTask;
        _programmingModeCancellation = null;
        _programmingModeTask = null;
        if (cancellation is null || pollingTask is null) return;
        cancellation.Cancel();
        // Cancellation during the delay at the end of the loop surfaces here as
        // OperationCanceledException.
        try { await pollingTask; }
        catch (OperationCanceledException) { /* Expected while disconnecting or changing buses. */ }
        finally { cancellation.Dispose(); }
    }

    /// <summary>Polls only decoder-programming state while idle; movement writes still use explicit buttons.</summary>
    private async Task PollProgrammingModeAsync(CancellationToken cancellationToken)
    {
        // The condition is checked before each cycle and reads the connection and bus fields
        // again, so disconnecting or clearing the bus ends the loop even without cancellation.
        while (!cancellationToken.IsCancellationRequested && _connection?.IsConnected == true && SelectedProgrammingBus is not null)
        {
            try
            {
                // Locals keep the connection and bus of this cycle stable across the awaits, even
                // if the fields change meanwhile.
                var connection = _connection;
                var bus = SelectedProgrammingBus;
                // The mode address is read first; if it fails, the outer catch skips the address 0
                // read for this cycle.
                var modeValue = await connection.ReadSxAddressAsync(bus.Bus, DecoderProgrammingMode.StatusAddress, cancellationToken);
                var active = DecoderProgrammingMode.IsActive(modeValue);
                // Only transitions are logged, so a steady mode does not fill the log once per
                // second.
                if (_isDecoderProgrammingModeActive != active)
                {
                    WriteDebugLog("Programmiermodus", $"{bus.DisplayName}: SX 106={modeValue}, Bit 5={(active ? 1 : 0)}, Programmiermodus={(active ? "aktiv" : "inaktiv")}");
                }
                SetDecoderProgrammingMode(active);

                // Address 0 contains the selected decoder's test bit and initial test checkbox state.
                try
                {
                    // The second read uses the same bus; its result updates the stored test value
                    // and the selected decoder's test state.
                    var testValue = await connection.ReadSxAddressAsync(bus.Bus, 0, cancellationToken);
                    SetDecoderTestAddressValue(testValue);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    if (_decoderTestAddressValue is not null)
                        WriteDebugLog("Parametertest", "Zyklische Abfrage von SX-Adresse 0 fehlgeschlagen", exception);
                    SetDecoderTestAddressValue(null);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Logged only on the transition to unknown, so a bus that stays unreadable is
                // logged once rather than every second.
                if (_isDecoderProgrammingModeActive is not null)
                    WriteDebugLog("Programmiermodus", "Zyklische Abfrage von SX-Adresse 106 fehlgeschlagen", exception);
                SetDecoderProgrammingMode(null);
            }

            // The delay sits outside the try blocks, so cancellation during it throws out of the
            // task; StopProgrammingModePollingAsync catches that.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    private void StartMonitorPolling()
    {
        // It can be called from event handlers before the window's XAML is initialized, when
        // MonitorTab does not exist yet.
        if (!IsInitialized || MonitorTab is null) return;
        var monitoringRequested = MonitorTab.IsSelected || _remoteServer.IsRunning;
        // At most one monitor loop runs, and only while connected, with a monitor bus and with
        // someone needing the data.
        if (_monitorTask is not null || _connection?.IsConnected != true || SelectedMonitorBus is null || !monitoringRequested) return;
        _monitorCancellation = new CancellationTokenSource();
        _monitorTask = PollMonitorAsync(_monitorCancellation.Token);
    }

    private async Task RestartMonitorPollingAsync()
    {
        await StopMonitorPollingAsync();
        StartMonitorPolling();
    }

    private async Task StopMonitorPollingAsync()
    {
        // Same swap-then-await pattern as the mode loop: the fields are cleared first so restarts
        // and repeated stops do not interfere.
        var cancellation = _monitorCancellation;
        var pollingTask = _monitorTask;
        _monitorCancellation = null;
        _monitorTask = null;
        if (cancellation is null || pollingTask is null) return;

        cancellation.Cancel();
        try { await pollingTask; }
        catch (OperationCanceledException) { /* Expected while switching buses or leaving the monitor tab. */ }
        finally
        {
            cancellation.Dispose();
            // The status reset runs after the loop has really ended, so a final status write from
            // the loop cannot override it.
            MonitorStatus = _isGerman ? "Monitor inaktiv" : "Monitor inactive";
        }
    }

    /// <summary>Continuously refreshes all addresses without interleaving other commands on the serial stream.</summary>
    private async Task PollMonitorAsync(CancellationToken cancellationToken)
    {
        // The loop re-reads the connection and bus fields before each cycle, just like the mode
        // loop.
        while (!cancellationToken.IsCancellationRequested && _connection?.IsConnected == true && SelectedMonitorBus is not null)
        {
            try
            {
                var connection = _connection;
                var bus = SelectedMonitorBus;
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // Rows are indexed by address 0 to 111, so the snapshot needs at least as many
                // values as rows; a shorter one makes the indexing below throw, which the error
                // branch reports.
                var values = await connection.ReadSxBusSnapshotAsync(bus.Bus, cancellationToken);
                // The SX2 read follows the snapshot within the same cycle, so the two requests
                // never overlap on the serial stream.
                var sx2Slots = connection.SupportsSx2Monitoring
                    ? await connection.ReadSx2SlotsAsync(bus.Bus, cancellationToken)
                    : Array.Empty<Sx2SlotInfo>();
                stopwatch.Stop();
                // One timestamp for all rows, so rows changed in the same cycle have highlights
                // that expire together.
                var updateTime = DateTimeOffset.Now;
                // Update every always-visible field before the next poll.
                for (var address = 0; address < MonitorRows.Count; address++)
                    MonitorRows[address].Update(values[address], updateTime);
                if (MonitorRows.Any(row => row.IsHighlighted)) _monitorHighlightTimer.Start();
                // Bounded by both counts, so a reply with fewer or more slots than rows never
                // indexes out of range.
                for (var slot = 0; slot < sx2Slots.Count && slot < Sx2Rows.Count; slot++)
                    Sx2Rows[slot].Update(sx2Slots[slot]);
                if (connection.SupportsSx2Monitoring)
                {
                    // Example: 16 slots with 3 not empty and 1 incomplete give "3 of 16 slots
                    // occupied · 1 still incomplete".
                    var occupiedSx2Slots = sx2Slots.Count(info => info.Format != Sx2DecoderFormat.Empty);
                    var incompleteSx2Slots = sx2Slots.Count(info => !info.IsComplete);
                    Sx2StatusText = _isGerman
                        ? $"{occupiedSx2Slots} von {sx2Slots.Count} Slots belegt" + (incompleteSx2Slots > 0 ? $" · {incompleteSx2Slots} noch unvollständig" : string.Empty)
                        : $"{occupiedSx2Slots} of {sx2Slots.Count} slots occupied" + (incompleteSx2Slots > 0 ? $" · {incompleteSx2Slots} still incomplete" : string.Empty);
                }
                // The status shows how long this cycle's reads took and the pause before the next
                // one.
                MonitorStatus = (_isGerman ? "Aktualisiert" : "Updated") + $" {DateTime.Now:HH:mm:ss} · " +
                                $"{(_isGerman ? "Lesedauer" : "read time")} {stopwatch.Elapsed.TotalSeconds:0.00} s · " +
                                $"{(_isGerman ? "Pause" : "pause")} {connection.MonitorRefreshInterval.TotalSeconds:0.00} s";
                // The pause comes from the connection, so each interface sets its own refresh
                // rate.
                await Task.Delay(connection.MonitorRefreshInterval, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                MonitorStatus = (_isGerman ? "Monitorfehler: " : "Monitor error: ") + exception.Message;
                // Log a new error message at once and a repeated one at most every ten seconds.
                if (!string.Equals(_lastMonitorLoggedError, exception.Message, StringComparison.Ordinal)
                    || DateTimeOffset.Now - _lastMonitorErrorLogTime >= TimeSpan.FromSeconds(10))
                {
                    // Example: the same message failing every 2 s is logged at 0 s and then by the
                    // first failure at least 10 s later; a different message is logged immediately
                    // and restarts the interval.
                    _lastMonitorLoggedError = exception.Message;
                    _lastMonitorErrorLogTime = DateTimeOffset.Now;
                    WriteDebugLog("SX-Monitor", "Zyklische Abfrage fehlgeschlagen", exception);
                }
                // The retry uses the connection's interval, or 2 s if the connection field is
                // already cleared; cancellation during this wait ends the loop.
                var retryDelay = _connection?.MonitorRefreshInterval ?? TimeSpan.FromSeconds(2);
                try { await Task.Delay(retryDelay, cancellationToken); }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            }
        }
    }

    private void OnOpenMonitorAddress(object sender, RoutedEventArgs args)
    {
        // The clicked button's Tag carries the monitor row; without a live connection or monitor
        // bus nothing opens.
        if (_connection is not { IsConnected: true } || SelectedMonitorBus is null || sender is not Button { Tag: SxMonitorRow row }) return;
        // The editor receives the live connection and bus directly and is shown non-modal, so the
        // main window and its polling continue while it is open.
        var editor = new SxAddressEditorWindow(_connection, SelectedMonitorBus, (byte)row.Address, _isGerman) { Owner = this };
        editor.Show();
        WriteDebugLog("SX-Monitor", $"Adresseditor geöffnet: {SelectedMonitorBus.DisplayName}, Adresse {row.Address}");
    }

    /// <summary>Clears expired update markers without restarting a whole-screen animation.</summary>
    private void OnMonitorHighlightTimerTick(object? sender, EventArgs args)
    {
        // One reference time for all rows, so rows updated in the same cycle clear their highlight
        // in the same tick.
        var referenceTime = DateTimeOffset.Now;
        foreach (var row in MonitorRows) row.RefreshHighlight(referenceTime);
        // Stopping the timer once nothing is highlighted avoids ticking while the monitor is
        // unchanged.
        if (!MonitorRows.Any(row => row.IsHighlighted)) _monitorHighlightTimer.Stop();
    }

    private async void OnSendTestValue(object sender, RoutedEventArgs args)
    {
        // The availability check already includes a connected interface, a bus, active programming
        // mode and not busy; the null checks let the compiler accept the lambda below.
        if (!CanUseGeneralProgramming || _connection is null || SelectedProgrammingBus is null) return;
        // The value currently shown for SX address 0 is sent; the connection and bus fields are
        // read when the operation runs, right after the busy flag is set.
        await RunProgrammingOperationAsync(() => _connection.SendTestValueAsync(SelectedProgrammingBus.Bus, GeneralAddresses[0].Value),
            _isGerman ? "Testwert aus SX-Adresse 0 wurde gesendet." : "Test value from SX address 0 was sent.");
    }

    /// <summary>Adjusts one decoder value through the shared byte setter.</summary>
    private void OnAdjustDecoderValue(object sender, RoutedEventArgs args)
    {
        // Same signed-step clamping as the general values, applied to the decoder parameter's
        // editable byte.
        if (sender is not Button { DataContext: DecoderParameterValue value, Tag: string increment } || !int.TryParse(increment, out var delta)) return;
        value.Value.SetValue((byte)Math.Clamp(value.Value.Value + delta, byte.MinValue, byte.MaxValue));
    }

    private async void OnReadDecoder(object sender, RoutedEventArgs args)
    {
        // The decoder is captured before awaiting, so results go to the decoder chosen at the
        // click even if the selection changes during the read.
        if (!CanUseDecoderProgramming || _connection is null || SelectedProgrammingBus is null || SelectedDecoder is not { } decoder) return;
        await RunDecoderProgrammingOperationAsync(
            async progress =>
            {
                // Parameter numbers are requested in the order the decoder definition lists them;
                // progress updates go to the progress window.
                var values = await _connection.ReadDecoderParametersAsync(
                    SelectedProgrammingBus.Bus,
                    decoder.Parameters.Select(parameter => parameter.Number),
                    progress);
                // A full read replaces the read snapshot and the editable values and marks the read
                // as complete, which is the basis for later change-only writes.
                decoder.ApplyReadValues(values, updateEditableValues: true, markCompleteRead: true);
            },
            _isGerman ? decoder.DisplayName + " wurde vollständig gelesen." : decoder.DisplayName + " was read completely.",
            isWriteOperation: false);
    }

    private async void OnWriteDecoder(object sender, RoutedEventArgs args)
    {
        if (!CanUseDecoderProgramming || _connection is null || SelectedProgrammingBus is null || SelectedDecoder is not { } decoder) return;
        // A full write takes every parameter's current editable value, keyed by parameter number,
        // at the moment of the click.
        var values = decoder.Parameters.ToDictionary(parameter => parameter.Number, parameter => parameter.Value.Value);
        IReadOnlyDictionary<byte, byte>? readBackValues = null;
        // Verification runs only if the operation succeeded and produced read-back values; the
        // read column is updated from the read-back, while the editable values keep what the user
        // entered.
        if (await RunDecoderProgrammingOperationAsync(
            async progress =>
            {
                readBackValues = await _connection.WriteAndReadBackDecoderParametersAsync(
                    SelectedProgrammingBus.Bus,
                    values,
                    progress);
            },
            _isGerman ? decoder.DisplayName + " wurde geschrieben und geprüft." : decoder.DisplayName + " was written and verified.",
            isWriteOperation: true)
            && readBackValues is not null)
        {
            decoder.ApplyReadValues(readBackValues, updateEditableValues: false, markCompleteRead: false);
            ShowDecoderWriteVerification(values, readBackValues);
        }
    }

    private async void OnWriteDecoderChanges(object sender, RoutedEventArgs args)
    {
        if (!CanWriteDecoderChanges || _connection is null || SelectedProgrammingBus is null || SelectedDecoder is not { } decoder) return;
        // Only values differing from the read snapshot are written; the button is available only
        // after a complete read with changes.
        var values = decoder.GetChangedValues();
        IReadOnlyDictionary<byte, byte>? readBackValues = null;
        // The success message includes the count of changed parameters, e.g. "3 changed parameters
        // were written and verified".
        if (await RunDecoderProgrammingOperationAsync(
            async progress =>
            {
                readBackValues = await _connection.WriteAndReadBackDecoderParametersAsync(
                    SelectedProgrammingBus.Bus,
                    values,
                    progress);
            },
            _isGerman ? $"{values.Count} geänderte Parameter wurden geschrieben und geprüft." : $"{values.Count} changed parameters were written and verified.",
            isWriteOperation: true)
            && readBackValues is not null)
        {
            decoder.ApplyReadValues(readBackValues, updateEditableValues: false, markCompleteRead: false);
            ShowDecoderWriteVerification(values, readBackValues);
        }
    }

    /// <summary>Sets the test bit of the clicked parameter in SX address 0.</summary>
    private async void OnTestDecoderParameter(object sender, RoutedEventArgs args)
    {
        // The clicked parameter's test action sets one bit of SX address 0; parameters without a
        // test action do nothing.
        if (!CanUseDecoderProgramming || _connection is null || SelectedProgrammingBus is null || sender is not Button { Tag: DecoderParameterValue { TestAction: { } action } }) return;
        await RunProgrammingOperationAsync(
            () => _connection.SetSxBitAsync(SelectedProgrammingBus.Bus, 0, action.Bit, action.Value),
            _isGerman ? $"Parametertest ausgeführt: SX-Adresse 0, Bit {action.Bit} = {(action.Value ? 1 : 0)}." : $"Parameter test executed: SX address 0, bit {action.Bit} = {(action.Value ? 1 : 0)}.");
    }

    /// <summary>Reads the parameter selected in address 1 from the module into address 2.</summary>
    private async void OnReadModuleParameters(object sender, RoutedEventArgs args)
    {
        if (!CanUseGeneralProgramming || _connection is null || SelectedProgrammingBus is null) return;
        await RunProgrammingOperationAsync(async () =>
        {
            // Address 1 holds the parameter number and the read value lands in the field for
            // address 2. Example: 5 in address 1 reads parameter 5 and shows its value as address
            // 2.
            var value = await _connection.ReadDecoderParameterAsync(SelectedProgrammingBus.Bus, GeneralAddresses[1].Value);
            GeneralAddresses[2].SetValue(value);
        }, _isGerman ? "Parameterwert wurde aus SX-Adresse 2 gelesen." : "Parameter value was read from SX address 2.");
    }

    /// <summary>Explicitly transfers address 2 to the module for the parameter selected in address 1.</summary>
    private async void OnWriteModuleParameters(object sender, RoutedEventArgs args)
    {
        if (!CanUseGeneralProgramming || _connection is null || SelectedProgrammingBus is null) return;
        // Address 1 selects the parameter and the value shown for address 2 is written to it.
        await RunProgrammingOperationAsync(() => _connection.WriteDecoderParameterAsync(
            SelectedProgrammingBus.Bus,
            GeneralAddresses[1].Value,
            GeneralAddresses[2].Value),
            _isGerman ? "Parameterwert aus SX-Adresse 2 wurde geschrieben." : "Parameter value from SX address 2 was written.");
    }

    /// <summary>
    /// Returns true on success so callers can follow up, for example with verification; failures
    /// are logged and turned into LastError instead of being thrown. It does not check the busy
    /// flag itself, because the local callers' availability checks already include it.
    /// </summary>
    private async Task<bool> RunProgrammingOperationAsync(Func<Task> operation, string successMessage)
    {
        WriteDebugLog("Programmierung", "Programmiervorgang gestartet");
        SetBusy(true);
        LastError = string.Empty;
        ConnectionStatus = _isGerman ? "Programmiervorgang läuft; Eingaben sind vorübergehend gesperrt …" : "Programming operation running; inputs are temporarily locked …";
        try
        {
            await operation();
            ConnectionStatus = successMessage;
            WriteDebugLog("Programmierung", successMessage);
            return true;
        }
        catch (Exception exception)
        {
            WriteDebugLog("Programmierung", "Programmiervorgang fehlgeschlagen", exception);
            LastError = CreateActionableError(exception, connecting: false);
            return false;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task<bool> RunDecoderProgrammingOperationAsync(Func<IProgress<DecoderProgrammingProgress>, Task> operation, string successMessage, bool isWriteOperation)
    {
        // The progress window is owned by the main window and shown non-modal; the Progress
        // instance is created on the UI thread, so its reports arrive on the UI thread too.
        var progressWindow = new DecoderProgrammingProgressWindow(_isGerman, isWriteOperation) { Owner = this };
        var progress = new Progress<DecoderProgrammingProgress>(progressWindow.UpdateProgress);
        progressWindow.Show();
        try
        {
            return await RunProgrammingOperationAsync(() => operation(progress), successMessage);
        }
        finally
        {
            // The progress window is completed on success and failure alike.
            progressWindow.Complete();
        }
    }

    /// <summary>Shows a modal write-back verification report without modifying the already updated decoder UI.</summary>
    private void ShowDecoderWriteVerification(
        IReadOnlyDictionary<byte, byte> expectedValues,
        IReadOnlyDictionary<byte, byte> actualValues)
    {
        // Expected values are compared with the read-back values by parameter; an empty list means
        // every written value came back unchanged.
        var mismatches = DecoderProgrammingPlan.CompareWrittenValues(expectedValues, actualValues);
        if (mismatches.Count == 0)
        {
            MessageBox.Show(
                _isGerman ? "Schreiben erfolgreich" : "Write successful",
                _isGerman ? "Decoder schreiben" : "Write decoder",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // One line per mismatch, e.g. "Parameter 7: expected 12, read back 10".
        var details = string.Join(Environment.NewLine, mismatches.Select(mismatch => _isGerman
            ? $"Parameter {mismatch.Parameter}: Soll-Wert {mismatch.Expected}, zurückgelesener Wert {mismatch.Actual}"
            : $"Parameter {mismatch.Parameter}: expected {mismatch.Expected}, read back {mismatch.Actual}"));
        MessageBox.Show(
            (_isGerman ? "Schreiben Fehler" : "Write error") + Environment.NewLine + Environment.NewLine + details,
            _isGerman ? "Decoder schreiben" : "Write decoder",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
    private void OnRefreshPorts(object sender, RoutedEventArgs args) => RefreshPorts();
    /// <summary>Enables or disables the persistent diagnostic log and reports the active file path.</summary>
    private void OnToggleDebugLog(object sender, RoutedEventArgs args)
    {
        try
        {
            // Enabling passes the context factory so the log can record the current hardware
            // selection; the reported path comes from the log after enabling.
            if (App.DebugLog.IsEnabled) { App.DebugLog.Disable(); ConnectionStatus = _isGerman ? "Debug-Log deaktiviert." : "Debug log disabled."; }
            else { App.DebugLog.Enable(CreateDebugLogContext); ConnectionStatus = (_isGerman ? "Debug-Log aktiviert: " : "Debug log enabled: ") + App.DebugLog.CurrentLogPath; }
            LastError = string.Empty;
        }
        catch (Exception exception) { LastError = (_isGerman ? "Debug-Log konnte nicht umgeschaltet werden: " : "Could not toggle debug log: ") + exception.Message; }
        finally
        {
            // Both notifications run in finally, so the menu text follows the log's real state
            // even after a failed toggle.
            OnPropertyChanged(nameof(IsDebugLoggingEnabled));
            OnPropertyChanged(nameof(DebugLogToggleText));
        }
    }

    /// <summary>Selects the current diagnostic file when it already exists, otherwise opens its folder.</summary>
    private void OnOpenDebugLog(object sender, RoutedEventArgs args)
    {
        try
        {
            var path = App.DebugLog.CurrentLogPath;
            // An existing file is selected in Explorer with "/select,"; otherwise its folder is
            // opened. Quotes keep paths with spaces as a single argument.
            var arguments = File.Exists(path)
                ? "/select,\"" + path + "\""
                : "\"" + Path.GetDirectoryName(path) + "\"";
            var startInfo = new ProcessStartInfo("explorer.exe", arguments)
            {
                UseShellExecute = true
            };
            Process.Start(startInfo);
            WriteDebugLog("Debug-Log", "Explorer geöffnet: " + path);
        }
        catch (Exception exception)
        {
            LastError = (_isGerman ? "Debug-Log-Pfad konnte nicht geöffnet werden: " : "Could not open debug log path: ") + exception.Message;
            WriteDebugLog("Debug-Log", "Explorer-Aufruf fehlgeschlagen", exception);
        }
    }
    private void OnExit(object sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// The dialog works on the shared server instance, so starting or stopping it raises
    /// StatusChanged here.
    /// </summary>
    private void OnOpenRemoteServer(object sender, RoutedEventArgs args)
    {
        var window = new RemoteServerWindow(_remoteServer, ProductVersion, _isGerman) { Owner = this };
        window.ShowDialog();
    }

    private void OnOpenHelp(object sender, RoutedEventArgs args)
    {
        var window = new HelpWindow(ProductVersion, _isGerman) { Owner = this };
        window.ShowDialog();
    }

    private void OnAbout(object sender, RoutedEventArgs args)
    {
        var window = new AboutWindow(ProductVersion, _isGerman) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>Applies the selected language to all localized texts and decoder definitions.</summary>
    private void OnLanguageChanged(object sender, SelectionChangedEventArgs args)
    {
        if (LanguageSelector.SelectedItem is ComboBoxItem item)
        {
            // Equals(object, object) compares the Tag to "de"; any other tag selects English.
            _isGerman = Equals(item.Tag, "de");
            // Every localized text property is re-notified so bindings re-read it in the new
            // language.
            foreach (var property in new[] { nameof(FileMenuText), nameof(ExitText), nameof(DebugMenuText), nameof(DebugLogToggleText), nameof(OpenDebugLogText), nameof(ReadParameterFileText), nameof(SaveParameterFileText), nameof(RemoteMenuText), nameof(RemoteSettingsText), nameof(HelpMenuText), nameof(ProgramHelpText), nameof(AboutText), nameof(ConnectionGroupText), nameof(InterfaceLabelText), nameof(ConnectText), nameof(DisconnectText), nameof(RefreshPowerText), nameof(DecoderMaskText), nameof(GeneralMaskText), nameof(DecoderSelectionText), nameof(ParametersText), nameof(DecoderReadText), nameof(DecoderWriteText), nameof(DecoderWriteChangesText), nameof(ParameterNumberText), nameof(ParameterNameText), nameof(ParameterReadText), nameof(TestText), nameof(ProgrammingModeText), nameof(DecoderProgrammingHintText), nameof(MonitorTabText), nameof(MonitorBusText), nameof(MonitorHintText), nameof(Sx2StatusText), nameof(Sx2GroupText), nameof(GeneralSxValuesText), nameof(ProgrammingBusText), nameof(DecimalText), nameof(TestSendText), nameof(ReadParametersText), nameof(WriteParametersText), nameof(GeneralProgrammingHintText), nameof(PowerButtonText), nameof(PowerExplanationText), nameof(StatusSummary) })
                OnPropertyChanged(property);
            // Decoder view models hold their own language, so they are switched separately.
            foreach (var decoder in Decoders) decoder.SetLanguage(_isGerman);
            SaveSettings();
        }
    }

    private async void OnClosing(object? sender, CancelEventArgs args)
    {
        // Shutdown order: the remote server first, then the highlight timer, both polling loops,
        // and finally the connection with its handlers detached before disposal.
        WriteDebugLog("Programm", "Anwendung wird beendet");
        _remoteServer.StatusChanged -= OnRemoteServerStatusChanged;
        await _remoteServer.DisposeAsync();
        _monitorHighlightTimer.Stop();
        await StopMonitorPollingAsync();
        await StopProgrammingModePollingAsync();
        if (_connection is not null)
        {
            _connection.TrackPowerChanged -= OnTrackPowerChanged;
            _connection.CommunicationError -= OnCommunicationError;
            _connection.StatusPollingChanged -= OnStatusPollingChanged;
            await _connection.DisposeAsync();
            _connection = null;
        }
    }

    private void OnRemoteServerStatusChanged(object? sender, EventArgs args)
    {
        // The server may raise StatusChanged on any thread, so the reaction runs on the
        // dispatcher; stopping only happens when the monitor tab does not need polling.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (_remoteServer.IsRunning)
            {
                StartMonitorPolling();
                WriteDebugLog("WLAN-Fernbedienung", $"Server gestartet: Port {_remoteServer.Port}");
            }
            else if (!MonitorTab.IsSelected)
            {
                await StopMonitorPollingAsync();
                WriteDebugLog("WLAN-Fernbedienung", "Server beendet");
            }
        });
    }

    public async Task<RemoteStateSnapshot> GetStateAsync(CancellationToken cancellationToken = default)
    {
        // A caller that already cancelled gets an exception before any dispatcher work is queued.
        cancellationToken.ThrowIfCancellationRequested();
        // Remote server threads get the snapshot built on the dispatcher at DataBind priority; on
        // the UI thread it is built directly.
        if (!Dispatcher.CheckAccess())
            return await Dispatcher.InvokeAsync(CreateRemoteState, System.Windows.Threading.DispatcherPriority.DataBind, cancellationToken);
        return CreateRemoteState();
    }

    public async Task<RemoteCommandResult> ExecuteAsync(RemoteCommandRequest command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // InvokeAsync yields the UI-side command task; the outer await obtains that task, and
        // WaitAsync lets the caller's token end the wait while the command itself may keep running
        // on the UI thread.
        if (!Dispatcher.CheckAccess())
            return await (await Dispatcher.InvokeAsync(() => ExecuteRemoteCommandOnUiAsync(command, cancellationToken), System.Windows.Threading.DispatcherPriority.Normal, cancellationToken)).WaitAsync(cancellationToken);
        return await ExecuteRemoteCommandOnUiAsync(command, cancellationToken);
    }

    private RemoteStateSnapshot CreateRemoteState()
    {
        // The snapshot copies every collection into arrays on the UI thread, so the remote side
        // receives values that polling cannot change afterwards.
        var interfaces = Interfaces.Select(profile => new RemoteInterfaceInfo(profile.Id, profile.DisplayName, profile.SupportedBaudRates)).ToArray();
        var buses = ProgrammingBuses.Select(bus => new RemoteBusInfo(bus.Bus, bus.DisplayName)).ToArray();
        var decoders = Decoders.Select(decoder => new RemoteDecoderInfo(decoder.Definition.Id, decoder.DisplayName, decoder.HasReadSnapshot, decoder.Parameters.Select(parameter => new RemoteDecoderParameter(
            parameter.Number, parameter.Name, parameter.Value.Value, parameter.ReadValue, parameter.IsChanged, parameter.TestAction?.Bit, parameter.TestAction?.Value, parameter.IsTestActionActive)).ToArray())).ToArray();
        var monitorRows = MonitorRows.Select(row => new RemoteMonitorValue(row.Address, row.Value, row.IsHighlighted)).ToArray();
        var sx2Slots = Sx2Rows.Select(row => new RemoteSx2Slot(row.Slot, row.FormatText, row.AddressText, row.SpeedText, row.DirectionText, row.LightText, row.FunctionsText, row.StateText)).ToArray();
        // The protocol version is sent to remote clients together with the full state.
        return new RemoteStateSnapshot(ApiVersion: RemoteProtocol.ApiVersion, ProductVersion, _isGerman ? "de" : "en", _connection?.IsConnected == true, _isBusy,
            ConnectionStatus, LastError, SelectedInterface?.Id, SelectedPort, SelectedBaudRate, _trackPowerEnabled, _isDecoderProgrammingModeActive, SelectedProgrammingBus?.Bus, SelectedMonitorBus?.Bus, SelectedDecoder?.Definition.Id,
            interfaces, Ports.ToArray(), buses, decoders, GeneralAddresses.Select(value => value.Value).ToArray(), monitorRows, sx2Slots, _remoteProgressText, DateTimeOffset.Now)
        {
            ColorScheme = SelectedScheme.Id,
            ColorSchemes = ColorSchemes,
            SupportsTrackPower = SelectedInterface?.Capabilities.HasFlag(InterfaceCapabilities.TrackPower) == true,
            SupportsWholeAddressWrite = _connection?.SupportsWholeAddressWrite == true
        };
    }

    /// <summary>
    /// Runs on the dispatcher thread. Argument and state errors thrown by the Require helpers or
    /// inside the cases are caught below and returned as failures carrying their message.
    /// </summary>
    private async Task<RemoteCommandResult> ExecuteRemoteCommandOnUiAsync(RemoteCommandRequest command, CancellationToken cancellationToken)
    {
        try
        {
            switch (command.Command)
            {
                case "exportDecoderParameters":
                case "importDecoderParameters":
                    // File actions need the same conditions as the local file buttons; the decoder
                    // id check makes sure the client acts on the decoder it displayed, not one
                    // selected meanwhile.
                    if (!CanUseParameterFiles || SelectedDecoder is null) return RemoteFailure("Dateiaktion derzeit nicht möglich / File operation currently unavailable.");
                    if (command.DecoderId != SelectedDecoder.Definition.Id) return RemoteFailure("Decoder-Auswahl wurde geändert / Decoder selection changed.");
                    if (command.Command == "importDecoderParameters")
                    {
                        SelectedDecoder.ImportParameterFile(command.ParameterXml
                            ?? throw new ArgumentException("XML fehlt / XML missing."));
                        // The import changes only the editable values; the message tells the
                        // client nothing went to the bus.
                        return RemoteSuccess(_isGerman ? "Parameterdatei geladen. Noch nicht auf den SX-Bus geschrieben." : "Parameter file loaded. Not written to the SX bus.");
                    }
                    var exportedAt = DateTimeOffset.Now;
                    // The result carries the suggested file name and the XML; export and file name
                    // share one timestamp.
                    return new RemoteCommandResult(true, "OK", new RemoteParameterFile(
                        DecoderParameterFile.SuggestFileName(SelectedDecoder.DisplayName, exportedAt),
                        DecoderParameterFile.Serialize(SelectedDecoder.Definition, SelectedDecoder.GetEditableValues(), exportedAt)));
                case "setAppearance":
                    // Unknown ids throw, and the outer catch reports the message to the client.
                    SelectedScheme = ColorSchemes.FirstOrDefault(item => item.Id == command.ColorScheme) ?? throw new ArgumentException("Unbekanntes Farbschema.");
                    return RemoteSuccess("Farbschema übernommen.");
                case "setLanguage":
                    if (command.Language is not ("de" or "en")) throw new ArgumentException("Unbekannte Sprache.");
                    // Changing the selector raises OnLanguageChanged, which re-localizes and saves
                    // exactly as a local selection would.
                    LanguageSelector.SelectedIndex = command.Language == "de" ? 0 : 1;
                    return RemoteSuccess("Sprache übernommen.");
                case "refreshPorts": RefreshPorts(); return RemoteSuccess("COM-Ports wurden aktualisiert.");
                case "selectConnection":
                    // Interface, port and rate can only change while disconnected, matching
                    // CanEditConnection for the local controls.
                    if (_connection is not null) return RemoteFailure("Interface und COM-Port können nur im getrennten Zustand geändert werden.");
                    SelectedInterface = Interfaces.FirstOrDefault(item => item.Id == command.InterfaceId) ?? throw new ArgumentException("Unbekanntes Interface.");
                    // The port name is taken as given; the baud rate only if the chosen interface
                    // lists it, otherwise the rate selected by the interface change stays.
                    if (!string.IsNullOrWhiteSpace(command.Port)) SelectedPort = command.Port!;
                    if (command.BaudRate is not null && SelectedInterface.SupportedBaudRates.Contains(command.BaudRate.Value)) SelectedBaudRate = command.BaudRate.Value;
                    return RemoteSuccess("Verbindungseinstellungen übernommen.");
                // Connecting, disconnecting and switching track power are refused too while an
                // operation runs, as the local buttons are locked then.
                case "connect" or "disconnect" or "toggleTrackPower" or "setTrackPower" when _isBusy: return RemoteFailure(RemoteBusyMessage);
                // Success is judged by the connection state afterwards; on failure the error text
                // set by the connect method is returned.
                case "connect": await ConnectSelectedAsync(); return _connection?.IsConnected == true ? RemoteSuccess("Interface verbunden.") : RemoteFailure(LastError);
                case "disconnect": await DisconnectAsync(); return RemoteSuccess("Interface getrennt.");
                case "toggleTrackPower":
                    if (_connection?.SupportsTrackPower != true) return RemoteFailure("Dieses Interface unterstützt keine Gleisspannungsfunktion.");
                    if (_trackPowerEnabled is null) return RemoteFailure("Gleisspannungsstatus ist unbekannt.");
                    // Inverts the known state; a null state was refused just above.
                    await SetTrackPowerStateAsync(!_trackPowerEnabled.Value);
                    // Success is judged by LastError, which SetTrackPowerStateAsync clears first
                    // and sets on failure.
                    return string.IsNullOrWhiteSpace(LastError) ? RemoteSuccess("Gleisspannung geschaltet.") : RemoteFailure(LastError);
                case "setTrackPower":
                    if (_connection?.SupportsTrackPower != true) return RemoteFailure("Dieses Interface unterstützt keine Gleisspannungsfunktion.");
                    // BitValue carries the requested state: true switches on, false switches off.
                    if (command.BitValue is null) throw new ArgumentException("Der gewünschte Gleisspannungszustand fehlt.");
                    await SetTrackPowerStateAsync(command.BitValue.Value);
                    return string.IsNullOrWhiteSpace(LastError) ? RemoteSuccess("Gleisspannung geschaltet.") : RemoteFailure(LastError);
                // RequireBus accepts only buses listed for the current interface; the setters then
                // restart the matching polling loop.
                case "selectProgrammingBus": SelectedProgrammingBus = RequireBus(command.Bus); return RemoteSuccess("Programmierbus gewählt.");
                case "selectMonitorBus": SelectedMonitorBus = RequireBus(command.Bus); return RemoteSuccess("Monitorbus gewählt.");
                case "selectDecoder": SelectedDecoder = Decoders.FirstOrDefault(item => item.Definition.Id == command.DecoderId) ?? throw new ArgumentException("Unbekannter Decoder."); return RemoteSuccess("Decoder gewählt.");
                case "setGeneralValue":
                    // Example: address 2 with value 200 sets the third general field to 200;
                    // address 3 or value 256 throws ArgumentOutOfRangeException, reported as a
                    // failure.
                    RequireByte(command.Address, "SX-Adresse", 0, 2, out var generalAddress);
                    RequireByte(command.Value, "Wert", 0, 255, out var generalValue);
                    GeneralAddresses[generalAddress].SetValue(generalValue);
                    return RemoteSuccess("Wert übernommen.");
                case "setDecoderValue":
                    // The parameter number is looked up in the selected decoder; the value goes to
                    // its editable byte without touching the bus.
                    var selectedParameter = RequireDecoderParameter(command.Address);
                    RequireByte(command.Value, "Wert", 0, 255, out var parameterValue);
                    selectedParameter.Value.SetValue(parameterValue);
                    return RemoteSuccess("Parameterwert übernommen.");
                case "sendTest":
                    // Throws when not connected, without a bus or without active programming mode;
                    // the outer catch returns that message.
                    EnsureRemoteProgrammingReady(decoderRequired: false);
                    // Unlike the local path, the caller's token is passed on, so a cancelled
                    // remote request can abort the bus operation.
                    return await RunRemoteOperationAsync(() => _connection!.SendTestValueAsync(SelectedProgrammingBus!.Bus, GeneralAddresses[0].Value, cancellationToken), "Testwert gesendet.");
                case "readGeneral":
                    EnsureRemoteProgrammingReady(decoderRequired: false);
                    return await RunRemoteOperationAsync(async () =>
                    {
                        // Same parameter read as the local button: address 1 selects, the result
                        // is shown as address 2.
                        var value = await _connection!.ReadDecoderParameterAsync(SelectedProgrammingBus!.Bus, GeneralAddresses[1].Value, cancellationToken);
                        GeneralAddresses[2].SetValue(value);
                    }, "Parameter gelesen.");
                case "writeGeneral":
                    EnsureRemoteProgrammingReady(decoderRequired: false);
                    return await RunRemoteOperationAsync(() => _connection!.WriteDecoderParameterAsync(SelectedProgrammingBus!.Bus, GeneralAddresses[1].Value, GeneralAddresses[2].Value, cancellationToken), "Parameter geschrieben.");
                case "testDecoderParameter":
                    EnsureRemoteProgrammingReady(decoderRequired: true);
                    var testParameter = RequireDecoderParameter(command.Address);
                    // A parameter without a test action is refused with an argument error rather
                    // than sending nothing.
                    var action = testParameter.TestAction ?? throw new ArgumentException("Dieser Parameter besitzt keine Testfunktion.");
                    return await RunRemoteOperationAsync(() => _connection!.SetSxBitAsync(SelectedProgrammingBus!.Bus, 0, action.Bit, action.Value, cancellationToken), "Parametertest gesendet.");
                case "readDecoder":
                    EnsureRemoteProgrammingReady(decoderRequired: true);
                    return await ReadDecoderRemoteAsync(cancellationToken);
                case "writeDecoder":
                    EnsureRemoteProgrammingReady(decoderRequired: true);
                    return await WriteDecoderRemoteAsync(false, cancellationToken);
                case "writeDecoderChanges":
                    EnsureRemoteProgrammingReady(decoderRequired: true);
                    return await WriteDecoderRemoteAsync(true, cancellationToken);
                case "writeMonitorAddress":
                    if (_connection?.IsConnected != true || SelectedMonitorBus is null) return RemoteFailure("Kein Monitorbus verbunden.");
                    // Monitor writes are limited to addresses 0 to 111, the range the monitor
                    // shows.
                    RequireByte(command.Address, "SX-Adresse", 0, 111, out var monitorAddress);
                    RequireByte(command.Value, "Wert", 0, 255, out var monitorValue);
                    // The bus is command.Bus when given, else the current monitor bus, and in both
                    // cases it must be among the listed buses.
                    return await RunRemoteOperationAsync(() => _connection.WriteSxAddressAsync(RequireBus(command.Bus ?? SelectedMonitorBus.Bus).Bus, monitorAddress, monitorValue, cancellationToken), $"SX-Adresse {monitorAddress} geschrieben.");
                case "writeMonitorBits":
                    if (_connection?.IsConnected != true) return RemoteFailure("Kein Interface verbunden.");
                    var monitorBus = RequireBus(command.Bus);
                    RequireByte(command.Address, "SX-Adresse", 0, 111, out var bitAddress);
                    if (command.Values is null || command.Values.Count == 0) return RemoteFailure("Es liegen keine geänderten Bits vor.");
                    // Keys are bit numbers and values bit states. Example: {3: 1, 5: 0} sets bit 3
                    // and clears bit 5; key 8 or value 2 rejects the whole request before anything
                    // is written.
                    if (command.Values.Any(item => item.Key > 7 || item.Value > 1)) return RemoteFailure("Bitnummern müssen zwischen 0 und 7, Bitwerte zwischen 0 und 1 liegen.");
                    return await RunRemoteOperationAsync(async () =>
                    {
                        // Configuration masks submit altered bits together, not one radio click per bit.
                        foreach (var bitChange in command.Values.OrderBy(item => item.Key))
                            await _connection.SetSxBitAsync(monitorBus.Bus, bitAddress, bitChange.Key, bitChange.Value == 1, cancellationToken);
                    }, $"{command.Values.Count} geänderte Bit(s) von SX-Adresse {bitAddress} geschrieben.");
                // Unknown commands are a failure result, not an exception.
                default: return RemoteFailure($"Unbekannter Befehl '{command.Command}'.");
            }
        }
        catch (Exception exception)
        {
            WriteDebugLog("WLAN-Fernbedienung", $"Befehl {command.Command} fehlgeschlagen", exception);
            return RemoteFailure(exception.Message);
        }
    }
    private async Task<RemoteCommandResult> ReadDecoderRemoteAsync(CancellationToken cancellationToken)
    {
        // The decoder is captured before the operation starts, so results go to the decoder
        // selected when the command arrived.
        var decoder = SelectedDecoder!;
        return await RunRemoteOperationAsync(async () =>
        {
            // The remote progress reporter fills _remoteProgressText, which clients see in the
            // next state snapshot.
            var values = await _connection!.ReadDecoderParametersAsync(SelectedProgrammingBus!.Bus, decoder.Parameters.Select(parameter => parameter.Number), CreateRemoteProgress(), cancellationToken);
            decoder.ApplyReadValues(values, updateEditableValues: true, markCompleteRead: true);
        }, $"{decoder.DisplayName} vollständig gelesen.");
    }
    private async Task<RemoteCommandResult> WriteDecoderRemoteAsync(bool changesOnly, CancellationToken cancellationToken)
    {
        var decoder = SelectedDecoder!;
        // The values are taken before the checks. Example: a changes-only write with no edits
        // gives zero values and is refused before any bus access, as is one without a prior
        // complete read.
        var values = changesOnly ? decoder.GetChangedValues() : decoder.Parameters.ToDictionary(parameter => parameter.Number, parameter => parameter.Value.Value);
        if (changesOnly && !decoder.HasReadSnapshot) return RemoteFailure("Vor dem Schreiben von Änderungen muss der Decoder vollständig gelesen werden.");
        if (values.Count == 0) return RemoteFailure("Es liegen keine geänderten Parameter vor.");
        IReadOnlyDictionary<byte, byte>? readBack = null;
        var result = await RunRemoteOperationAsync(async () =>
        {
            readBack = await _connection!.WriteAndReadBackDecoderParametersAsync(SelectedProgrammingBus!.Bus, values, CreateRemoteProgress(), cancellationToken);
            // The read-back updates the read column only, so the client's editable values stay as
            // sent.
            decoder.ApplyReadValues(readBack, updateEditableValues: false, markCompleteRead: false);
        }, $"{values.Count} Parameter geschrieben und geprüft.");
        // A failed operation is returned unchanged; otherwise the read-back is compared and any
        // mismatches are sent as result data.
        if (!result.Success || readBack is null) return result;
        var mismatches = DecoderProgrammingPlan.CompareWrittenValues(values, readBack);
        return mismatches.Count == 0 ? RemoteSuccess("Schreiben erfolgreich.") : new RemoteCommandResult(false, "Schreiben Fehler.", mismatches);
    }
    private async Task<RemoteCommandResult> RunRemoteOperationAsync(Func<Task> operation, string successMessage)
    {
        // Like the locked local buttons, a bus operation waits for no other one: it is refused, so
        // it neither interleaves with the running one nor clears that one's busy state early.
        if (_isBusy) return RemoteFailure(RemoteBusyMessage);
        // Failures here are returned to the client and put into LastError, but not written to the
        // debug log.
        SetBusy(true);
        LastError = string.Empty;
        try
        {
            await operation();
            ConnectionStatus = successMessage;
            return RemoteSuccess(successMessage);
        }
        catch (Exception exception)
        {
            LastError = CreateActionableError(exception, connecting: false);
            return RemoteFailure(LastError);
        }
        finally
        {
            // The progress text is cleared in finally, so a failed operation leaves no stale
            // progress in later snapshots.
            _remoteProgressText = string.Empty;
            SetBusy(false);
        }
    }
    /// <summary>
    /// Example: action "Lesen", parameter 5 and 2.3 s remaining give "Lesen · Parameter 5 ·
    /// Restzeit 3 s"; Math.Ceiling rounds the seconds up, and the parameter part is left out when
    /// it is null.
    /// </summary>
    private IProgress<DecoderProgrammingProgress> CreateRemoteProgress() => new Progress<DecoderProgrammingProgress>(progress => _remoteProgressText = $"{progress.Action}{(progress.Parameter is null ? string.Empty : $" · Parameter {progress.Parameter}")} · Restzeit {Math.Ceiling(progress.RemainingTime.TotalSeconds):0} s");
    /// <summary>
    /// A null or unlisted bus number throws, which the command handler reports as a failure.
    /// </summary>
    private SxBusOption RequireBus(byte? bus) => ProgrammingBuses.FirstOrDefault(item => item.Bus == bus) ?? throw new ArgumentException("Der gewählte SX-Bus ist nicht verfügbar.");
    private DecoderParameterValue RequireDecoderParameter(int? number)
    {
        // Both a decoder and a number are required; the number must match one of the selected
        // decoder's parameters.
        if (SelectedDecoder is null || number is null) throw new ArgumentException("Decoder oder Parameter fehlt.");
        return SelectedDecoder.Parameters.FirstOrDefault(parameter => parameter.Number == number.Value) ?? throw new ArgumentException("Unbekannter Decoderparameter.");
    }
    /// <summary>
    /// Mirrors the local availability checks for programming except the busy flag, which
    /// RunRemoteOperationAsync checks.
    /// </summary>
    private void EnsureRemoteProgrammingReady(bool decoderRequired)
    {
        if (_connection?.IsConnected != true || SelectedProgrammingBus is null) throw new InvalidOperationException("Kein Interface beziehungsweise Programmierbus verbunden.");
        if (_isDecoderProgrammingModeActive != true) throw new InvalidOperationException("Der Decoder-Programmiermodus ist nicht aktiv.");
        if (decoderRequired && SelectedDecoder is null) throw new InvalidOperationException("Kein Decoder ausgewählt.");
    }
    private static void RequireByte(int? value, string name, int minimum, int maximum, out byte result)
    {
        // Example: RequireByte(120, "SX-Adresse", 0, 111, …) throws; with 111 the result is the
        // byte 111. Null always throws.
        if (value is null || value.Value < minimum || value.Value > maximum) throw new ArgumentOutOfRangeException(name, $"{name} muss zwischen {minimum} und {maximum} liegen.");
        result = (byte)value.Value;
    }
    /// <summary>
    /// Remote results carry a success flag, a message and optional data such as an exported file.
    /// </summary>
    private static RemoteCommandResult RemoteSuccess(string message, object? data = null) => new(true, message, data);
    private static RemoteCommandResult RemoteFailure(string message) => new(false, message, null);
    /// <summary>
    /// German and English are combined in one text because it is returned without regard to the
    /// language setting.
    /// </summary>
    private const string RemoteBusyMessage = "Ein anderer Vorgang läuft bereits / Another operation is running.";

    /// <summary>Formats technical transport exceptions into an immediately actionable user message.</summary>
    private string CreateActionableError(Exception exception, bool connecting)
    {
        // The connecting flag only chooses the prefix; the hint about port, rate, switches and
        // wiring is the same for both cases.
        var action = connecting
            ? (_isGerman ? "Verbindung fehlgeschlagen" : "Connection failed")
            : (_isGerman ? "Kommunikation fehlgeschlagen" : "Communication failed");
        var hint = _isGerman
            ? "COM-Port, Baudrate, Interfacemodus/DIP-Schalter und Verkabelung prüfen; danach erneut verbinden."
            : "Check COM port, baud rate, interface mode/DIP switches and wiring, then reconnect.";
        return $"{action}: {exception.Message} {hint}";
    }

    /// <summary>Version, selected hardware context and runtime paths for a bounded diagnostic log.</summary>
    private DebugLogContext CreateDebugLogContext() => new(
        SelectedInterface?.DisplayName ?? string.Empty,
        SelectedPort ?? string.Empty,
        SelectedBaudRate is > 0 ? SelectedBaudRate.ToString() : string.Empty,
        _connection?.IsConnected == true);

    /// <summary>Writes a UI-level diagnostic without letting logging errors replace the primary status.</summary>
    private void WriteDebugLog(string category, string information, Exception? exception = null)
    {
        // A failing log write only sets LastError, so logging problems never break the operation
        // that called it.
        try { App.DebugLog.Write(category, information, exception); }
        catch (Exception writeException) { LastError = (_isGerman ? "Debug-Log-Schreibfehler: " : "Debug log write error: ") + writeException.Message; }
    }
    /// <summary>
    /// Returns whether the value changed, so callers run dependent notifications and saves only on
    /// real changes; propertyName defaults to the calling property's name.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
    /// <summary>
    /// Raises the event for the given name on the current thread; updates from other threads reach
    /// here through the dispatcher first.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
