/*
 * Merges user edits to one 8-bit value with updates from the bus. _changedMask marks bits the user
 * set that still differ from the bus. Bus updates overwrite only unmarked bits. MarkBitWritten
 * clears a bit once it has been written.
 */
namespace SxKonfigTool.App;

public sealed class SxAddressEditBuffer
{
    private byte _busValue;
    private byte _value;
    private byte _changedMask;
    private bool _isInitialized;

    public byte Value => _value;
    public byte ChangedMask => _changedMask;
    public bool HasChanges => _changedMask != 0;

    /// <summary>
    /// The first call seeds both values. Later, marks survive only where the value still differs
    /// from the new bus value. E.g. value 0x05, mask 0x04, bus 0x07: the bits now match, so the
    /// mask becomes 0 and the value 0x07.
    /// </summary>
    public void ApplyBusValue(byte value)
    {
        if (!_isInitialized) { _busValue = value; _value = value; _isInitialized = true; return; }
        _busValue = value;
        _changedMask = (byte)(_changedMask & (_value ^ _busValue));
        _value = (byte)((_busValue & ~_changedMask) | (_value & _changedMask));
    }

    public void ApplyUserValue(byte value)
    {
        // Before any bus value arrives, the current value counts as the bus value.
        if (!_isInitialized) { _busValue = _value; _isInitialized = true; }
        byte toggled = (byte)(_value ^ value);
        _value = value;
        // Toggled bits are marked, then bits equal to the bus are unmarked, so reverting an edit
        // clears it: bus 0x00, user 0x01 gives mask 0x01, and user 0x00 gives 0.
        _changedMask = (byte)((_changedMask | toggled) & (_value ^ _busValue));
    }

    /// <summary>
    /// Keys are bit indices 0 to 7, and each value is that bit's desired state.
    /// </summary>
    public IReadOnlyDictionary<byte, bool> GetChangedBits()
        => Enumerable.Range(0, 8)
            .Where(bit => (_changedMask & (1 << bit)) != 0)
            .ToDictionary(bit => (byte)bit, bit => (_value & (1 << bit)) != 0);

    /// <summary>
    /// Copies the bit into the bus value and unmarks it; indices above 7 are rejected.
    /// </summary>
    public void MarkBitWritten(byte bit)
    {
        if (bit > 7) throw new ArgumentOutOfRangeException(nameof(bit));
        byte mask = (byte)(1 << bit);
        _busValue = (_value & mask) != 0 ? (byte)(_busValue | mask) : (byte)(_busValue & ~mask);
        _changedMask = (byte)(_changedMask & ~mask);
    }
}
