/*
 * Bindable row for one channel. It holds the channel's last byte and whether that byte is valid,
 * and presents it as hex and 8-bit binary text, or as dashes while invalid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SxKonfigTool.App;

public sealed class ChannelRow : INotifyPropertyChanged
{
    private bool _isValid;
    private byte _value;

    public ChannelRow(int channel)
    {
        Channel = channel;
    }

    public int Channel { get; }

    public bool IsValid
    {
        get => _isValid;
        private set => SetField(ref _isValid, value);
    }

    public byte Value
    {
        get => _value;
        private set
        {
            if (SetField(ref _value, value))
            {
                OnPropertyChanged(nameof(HexValue));
                OnPropertyChanged(nameof(BinaryValue));
            }
        }
    }

    public string HexValue => IsValid ? $"0x{Value:X2}" : "--";

    public string BinaryValue => IsValid
        ? Convert.ToString(Value, 2).PadLeft(8, '0')
        : "--------";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Value raises the text notifications only when the byte changes. They are raised again here
    /// because a change of validity alone, with the same byte, also changes both texts. For
    /// example, 5 shows as 0x05 and 00000101.
    /// </summary>
    public void Update(byte value)
    {
        Value = value;
        IsValid = true;
        OnPropertyChanged(nameof(HexValue));
        OnPropertyChanged(nameof(BinaryValue));
    }

    /// <summary>
    /// Keeps the old byte, but both texts switch to dashes.
    /// </summary>
    public void Invalidate()
    {
        IsValid = false;
        OnPropertyChanged(nameof(HexValue));
        OnPropertyChanged(nameof(BinaryValue));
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
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
