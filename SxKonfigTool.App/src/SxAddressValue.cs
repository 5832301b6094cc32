using System.ComponentModel;

namespace SxKonfigTool.App;

/// <summary>
/// One editable SX address byte. PropertyChanged is raised for Value only when SetValue changes it.
/// </summary>
public sealed class SxAddressValue : INotifyPropertyChanged
{
    public SxAddressValue(int address)
    {
        Address = address;
    }

    public int Address { get; }
    public byte Value { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetValue(byte value)
    {
        if (Value == value) return;
        Value = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
    }
}
