/*
 * Progress dialog for reading or writing decoder parameters. Callers push progress reports through
 * UpdateProgress, which shows a localized description of the current step and resets a
 * remaining-time estimate. Between reports, a 100 ms timer counts that estimate down. Complete
 * stops the timer and closes the window, and any report after that is ignored. The window is its
 * own binding source, with change notifications for the two changing texts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using SxKonfigTool.Core.Decoders;

namespace SxKonfigTool.App;

public partial class DecoderProgrammingProgressWindow : Window, INotifyPropertyChanged
{
    private readonly DispatcherTimer _countdownTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    private readonly bool _isGerman;
    private string _remainingText = string.Empty;
    private string _activityText = string.Empty;
    /// <summary>
    /// Remaining time from the latest report and the moment it arrived; together they let the
    /// countdown run on without new reports.
    /// </summary>
    private TimeSpan _remainingAtUpdate;
    private DateTimeOffset _updatedAt;
    private bool _isComplete;

    /// <summary>
    /// WindowTitle and HeadingText have no change notification, so they are fixed here before the
    /// window becomes its own DataContext.
    /// </summary>
    public DecoderProgrammingProgressWindow(
        bool isGerman,
        bool isWriteOperation)
    {
        _isGerman = isGerman;
        WindowTitle = isGerman
            ? "Decoderprogrammierung"
            : "Decoder programming";
        HeadingText = isWriteOperation
            ? isGerman
                ? "Decoder wird geschrieben und geprüft"
                : "Writing and verifying decoder"
            : isGerman
                ? "Decoder wird gelesen"
                : "Reading decoder";
        InitializeComponent();
        DataContext = this;
        _countdownTimer.Tick += OnCountdownTick;
    }

    public string WindowTitle { get; }
    public string HeadingText { get; }

    public string RemainingText
    {
        get => _remainingText;
        private set => SetField(ref _remainingText, value);
    }

    public string ActivityText
    {
        get => _activityText;
        private set => SetField(ref _activityText, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void UpdateProgress(DecoderProgrammingProgress progress)
    {
        // Reports arriving after Complete must not restart the timer on a closed window.
        if (_isComplete)
        {
            return;
        }

        _remainingAtUpdate = progress.RemainingTime;
        _updatedAt = DateTimeOffset.UtcNow;
        ActivityText = FormatActivity(progress);
        UpdateRemainingText();
        // The timer starts with the first report only; later reports just move the base time and
        // estimate.
        if (!_countdownTimer.IsEnabled)
        {
            _countdownTimer.Start();
        }
    }

    public void Complete()
    {
        _isComplete = true;
        // Stopping the timer first means no tick updates the text after the window closes.
        _countdownTimer.Stop();
        Close();
    }

    private void OnCountdownTick(object? sender, EventArgs args)
    {
        UpdateRemainingText();
    }

    /// <summary>
    /// Subtracts the time since the last report from its estimate, rounds up to whole seconds and
    /// never goes below zero. For example, a 10 s report followed by 2.3 s elapsed gives 7.7 s,
    /// shown as 8. After more than 10 s it shows 0 until the next report.
    /// </summary>
    private void UpdateRemainingText()
    {
        var elapsed = DateTimeOffset.UtcNow - _updatedAt;
        var remaining = _remainingAtUpdate - elapsed;
        var seconds = Math.Max(
            0,
            (int)Math.Ceiling(remaining.TotalSeconds));
        RemainingText = _isGerman
            ? $"Voraussichtliche Restzeit: {seconds} Sekunden"
            : $"Estimated remaining time: {seconds} seconds";
    }

    private string FormatActivity(DecoderProgrammingProgress progress)
    {
        // A missing parameter number or value shows as a dash; an action without a case here
        // yields an empty text.
        var parameter = progress.Parameter?.ToString() ?? "–";
        var value = progress.Value?.ToString() ?? "–";
        return progress.Action switch
        {
            DecoderProgrammingProgressAction.SelectParameter =>
                _isGerman
                    ? $"Parameter {parameter} wird in SX-Adresse 1 geschrieben."
                    : $"Writing parameter {parameter} to SX address 1.",
            DecoderProgrammingProgressAction.WaitForDecoder =>
                _isGerman
                    ? $"Warten auf die Decoder-Rückmeldung für Parameter {parameter} über SX-Adresse 2."
                    : $"Waiting for the decoder response for parameter {parameter} on SX address 2.",
            DecoderProgrammingProgressAction.ReadValue =>
                _isGerman
                    ? $"Parameter {parameter} wird aus SX-Adresse 2 gelesen."
                    : $"Reading parameter {parameter} from SX address 2.",
            DecoderProgrammingProgressAction.WriteValue =>
                _isGerman
                    ? $"Wert {value} für Parameter {parameter} wird in SX-Adresse 2 geschrieben."
                    : $"Writing value {value} for parameter {parameter} to SX address 2.",
            DecoderProgrammingProgressAction.WaitAfterWrite =>
                _isGerman
                    ? $"Warten nach dem Schreiben von Parameter {parameter} auf SX-Adresse 2."
                    : $"Waiting after writing parameter {parameter} to SX address 2.",
            DecoderProgrammingProgressAction.WaitBeforeVerification =>
                _isGerman
                    ? "Warten vor dem Rücklesen und Prüfen der geschriebenen Werte."
                    : "Waiting before reading back and verifying the written values.",
            _ => string.Empty
        };
    }

    private bool SetField<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
