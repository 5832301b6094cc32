/*
 * Shows one SX address of the chosen bus as a decimal box and eight check boxes, and writes user
 * edits back through InterfaceConnection. A loop started in the constructor reads the address
 * every MonitorRefreshInterval and feeds the edit buffer, which the user handlers also feed.
 * ShowValue paints whatever the buffer holds. Writes send either the whole byte or the changed
 * bits, and the buffer is told which bits went out. Closing the window cancels _closing, whose
 * token every read and write call receives.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SxKonfigTool.App;

/// <summary>
/// Edits one SX address of the monitor bus as a decimal value and as eight bits. SxAddressEditBuffer
/// merges the bus value, read every MonitorRefreshInterval while the window is open, with the
/// user's edits.
/// </summary>
public partial class SxAddressEditorWindow : Window
{
    private readonly InterfaceConnection _connection;
    private readonly SxBusOption _bus;
    private readonly byte _address;
    private readonly bool _isGerman;
    private readonly SxAddressEditBuffer _buffer = new();
    /// <summary>
    /// Indexed by bit number, not by panel position, so OnBitClicked can turn a box back into its
    /// bit with IndexOf.
    /// </summary>
    private readonly CheckBox[] _bitBoxes = new CheckBox[8];
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// The value last put into the decimal box and the bits; the box is rewritten only when the
    /// value changes, so a bus read does not overwrite what the user is typing.
    /// </summary>
    private byte? _shownValue;
    /// <summary>
    /// Lets a successful read clear the error text only after a read failure, so the next periodic
    /// read does not wipe a write error.
    /// </summary>
    private bool _readFailed;

    public SxAddressEditorWindow(InterfaceConnection connection, SxBusOption bus, byte address, bool isGerman)
    {
        _connection = connection;
        _bus = bus;
        _address = address;
        _isGerman = isGerman;
        InitializeComponent();
        Title = isGerman
            ? $"SX-Adresse {address} – {bus.DisplayName}"
            : $"SX address {address} – {bus.DisplayName}";
        DecimalLabel.Text = isGerman ? "Dezimal" : "Decimal";
        ApplyDecimalButton.Content = isGerman ? "Übernehmen" : "Apply";
        BitsLabel.Text = "Bits";
        AllZeroButton.Content = isGerman ? "Alle Bits 0" : "All bits 0";
        AllOneButton.Content = isGerman ? "Alle Bits 1" : "All bits 1";
        ImmediateWriteCheckBox.Content = isGerman ? "Sofort schreiben" : "Immediate write";
        WriteButton.Content = isGerman ? "Schreiben" : "Write";
        CloseButton.Content = isGerman ? "Schließen" : "Close";
        // Bit 7 stands left, as in the binary notation of the value.
        for (var bit = 7; bit >= 0; bit--)
        {
            var box = new CheckBox { Content = bit.ToString(), Margin = new Thickness(0, 0, 8, 0) };
            box.Click += OnBitClicked;
            _bitBoxes[bit] = box;
            BitPanel.Children.Add(box);
        }

        Closed += (_, _) => _closing.Cancel();
        // Not awaited. Its awaits resume on the window's dispatcher, so it may set controls, and
        // it stops only when Closed cancels the token.
        _ = ReadBusValueAsync(_closing.Token);
    }

    private async Task ReadBusValueAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _buffer.ApplyBusValue(await _connection.ReadSxAddressAsync(_bus.Bus, _address, cancellationToken));
                ShowValue();
                if (_readFailed) { _readFailed = false; ErrorText.Text = string.Empty; }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return; }
            catch (Exception exception)
            {
                _readFailed = true;
                ErrorText.Text = (_isGerman ? "Lesen fehlgeschlagen: " : "Read failed: ") + exception.Message;
            }

            // A failed read does not end the loop; the next attempt still waits a full interval.
            try { await Task.Delay(_connection.MonitorRefreshInterval, cancellationToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void ShowValue()
    {
        if (_shownValue == _buffer.Value) return;
        _shownValue = _buffer.Value;
        DecimalTextBox.Text = _buffer.Value.ToString(CultureInfo.InvariantCulture);
        // Bit n is checked when 1 << n is set, e.g. 5 (binary 101) checks bits 0 and 2.
        for (var bit = 0; bit < 8; bit++) _bitBoxes[bit].IsChecked = (_buffer.Value & (1 << bit)) != 0;
    }

    private async void OnApplyDecimal(object sender, RoutedEventArgs args)
    {
        // NumberStyles.None allows digits only, so a sign or a separator fails, as does any value
        // above 255.
        if (!byte.TryParse(DecimalTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            MessageBox.Show(this,
                _isGerman ? "Bitte eine ganze Zahl von 0 bis 255 eingeben." : "Enter a whole number from 0 to 255.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Reset here because ShowValue would not redraw: _shownValue still equals the buffer
            // value.
            DecimalTextBox.Text = _buffer.Value.ToString(CultureInfo.InvariantCulture);
            return;
        }

        await ApplyUserValueAsync(value);
    }

    private async void OnBitClicked(object sender, RoutedEventArgs args)
    {
        var box = (CheckBox)sender;
        // WPF toggles IsChecked before raising Click, so the box already holds its new state. With
        // value 5, clearing bit 2 gives 5 & ~4 = 1.
        var mask = 1 << Array.IndexOf(_bitBoxes, box);
        await ApplyUserValueAsync((byte)(box.IsChecked == true ? _buffer.Value | mask : _buffer.Value & ~mask));
    }

    private async void OnAllZero(object sender, RoutedEventArgs args) => await ApplyUserValueAsync(0);

    private async void OnAllOne(object sender, RoutedEventArgs args) => await ApplyUserValueAsync(255);

    private async Task ApplyUserValueAsync(byte value)
    {
        _buffer.ApplyUserValue(value);
        ShowValue();
        // Immediate write always goes bit by bit, even where a whole-byte write is supported.
        if (ImmediateWriteCheckBox.IsChecked == true) await RunWriteAsync(WriteChangedBitsAsync);
    }

    /// <summary>
    /// Sends the whole byte where the interface can write one, otherwise only the changed bits.
    /// </summary>
    private async void OnWrite(object sender, RoutedEventArgs args) => await RunWriteAsync(async () =>
    {
        if (!_connection.SupportsWholeAddressWrite)
        {
            await WriteChangedBitsAsync();
            return;
        }

        await _connection.WriteSxAddressAsync(_bus.Bus, _address, _buffer.Value, _closing.Token);
        for (byte bit = 0; bit < 8; bit++) _buffer.MarkBitWritten(bit);
    });

    private async Task WriteChangedBitsAsync()
    {
        foreach (var (bit, value) in _buffer.GetChangedBits())
        {
            await _connection.SetSxBitAsync(_bus.Bus, _address, bit, value, _closing.Token);
            // Each bit is marked only after its own write returns; if one fails, earlier bits stay
            // marked and the rest stay unmarked.
            _buffer.MarkBitWritten(bit);
        }
    }

    /// <summary>
    /// Inputs stay locked while writing, so the bits marked as written are the ones that were sent.
    /// </summary>
    private async Task RunWriteAsync(Func<Task> write)
    {
        EditorPanel.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try { await write(); }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other failure is shown, including a cancellation not caused by closing; finally
            // unlocks the panel in every case.
            ErrorText.Text = (_isGerman ? "Schreiben fehlgeschlagen: " : "Write failed: ") + exception.Message;
        }
        finally { EditorPanel.IsEnabled = true; }
    }

    private void OnClose(object sender, RoutedEventArgs args) => Close();
}
