using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SxKonfigTool.App;

/// <summary>
/// One address of the SX bus monitor. A value that changes from one known value to another is
/// highlighted for one second; the first value after an unknown one is not a change.
/// </summary>
public sealed class SxMonitorRow : INotifyPropertyChanged
{
    private static readonly TimeSpan HighlightDuration = TimeSpan.FromSeconds(1);
    private DateTimeOffset? _highlightUntil;

    public SxMonitorRow(int address)
    {
        Address = address;
    }

    public int Address { get; }
    public byte? Value { get; private set; }
    public bool IsHighlighted => _highlightUntil is not null;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(byte? value, DateTimeOffset time)
    {
        if (Value == value) return;
        var isChange = Value.HasValue && value.HasValue;
        Value = value;
        OnPropertyChanged(nameof(Value));
        if (isChange)
        {
            // A further change while highlighted restarts the second.
            var wasHighlighted = IsHighlighted;
            _highlightUntil = time + HighlightDuration;
            if (!wasHighlighted) OnPropertyChanged(nameof(IsHighlighted));
        }
    }

    public void RefreshHighlight(DateTimeOffset now)
    {
        if (_highlightUntil is not { } until || now < until) return;
        _highlightUntil = null;
        OnPropertyChanged(nameof(IsHighlighted));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
