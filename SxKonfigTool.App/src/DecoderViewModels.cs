/*
 * View models for editing one decoder's parameter set. The definition model creates one parameter
 * model per defined parameter, each pairing an editable SxAddressValue with the value last read
 * from the decoder. Read results come in through ApplyReadValues. User edits raise IsChanged on a
 * parameter, and the definition model turns these into HasChanges and into the value dictionaries
 * to write. Language and test-address values are pushed down from the definition model to every
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using SxKonfigTool.Core.Decoders;

namespace SxKonfigTool.App;

public sealed class DecoderDefinitionViewModel : INotifyPropertyChanged
{
    private bool _isGerman;
    /// <summary>
    /// Set once a read marked as complete has been applied, and never cleared. Until then
    /// HasChanges is false and GetChangedValues is empty.
    /// </summary>
    private bool _hasReadSnapshot;

    public DecoderDefinitionViewModel(
        DecoderDefinition definition,
        bool isGerman)
    {
        Definition = definition;
        _isGerman = isGerman;
        Parameters = new ObservableCollection<DecoderParameterValue>(
            definition.Parameters.Select(
                parameter => new DecoderParameterValue(parameter, isGerman)));
        foreach (var parameter in Parameters)
        {
            parameter.PropertyChanged += OnParameterPropertyChanged;
        }
    }

    public DecoderDefinition Definition { get; }
    public string DisplayName => _isGerman ? Definition.NameDe : Definition.NameEn;
    public ObservableCollection<DecoderParameterValue> Parameters { get; }

    public bool HasReadSnapshot => _hasReadSnapshot;

    public bool HasChanges => _hasReadSnapshot &&
                              Parameters.Any(parameter => parameter.IsChanged);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only parameters present in values are updated, so a partial read leaves the others
    /// untouched. updateEditableValues also overwrites the user's edits with the read values.
    /// HasChanges is announced every time, because read values may now equal or differ from the
    /// edits.
    /// </summary>
    public void ApplyReadValues(
        IReadOnlyDictionary<byte, byte> values,
        bool updateEditableValues,
        bool markCompleteRead)
    {
        ArgumentNullException.ThrowIfNull(values);
        foreach (var parameter in Parameters)
        {
            if (values.TryGetValue(parameter.Number, out var value))
            {
                parameter.SetReadValue(value, updateEditableValues);
            }
        }

        if (markCompleteRead && !_hasReadSnapshot)
        {
            _hasReadSnapshot = true;
            OnPropertyChanged(nameof(HasReadSnapshot));
        }
        OnPropertyChanged(nameof(HasChanges));
    }

    public IReadOnlyDictionary<byte, byte> GetChangedValues()
    {
        if (!_hasReadSnapshot)
        {
            return new Dictionary<byte, byte>();
        }

        // Every parameter appears on the editable side, but only those with a read value appear on
        // the read side. DecoderProgrammingPlan decides which entries count as changed. Duplicate
        // parameter numbers would make ToDictionary throw.
        var editable = Parameters.ToDictionary(
            parameter => parameter.Number,
            parameter => parameter.Value.Value);
        var read = Parameters
            .Where(parameter => parameter.ReadValue.HasValue)
            .ToDictionary(
                parameter => parameter.Number,
                parameter => parameter.ReadValue!.Value);
        return DecoderProgrammingPlan.SelectChangedValues(editable, read);
    }

    public IReadOnlyDictionary<byte, byte> GetEditableValues()
    {
        return Parameters.ToDictionary(
            parameter => parameter.Number,
            parameter => parameter.Value.Value);
    }

    /// <summary>
    /// Replaces every editable value from the parsed file but leaves read values alone, so imported
    /// values that differ from the last read count as changes.
    /// </summary>
    public void ImportParameterFile(string xml)
    {
        var values = DecoderParameterFile.Parse(xml, Definition);
        foreach (var parameter in Parameters)
        {
            parameter.Value.SetValue(values[parameter.Number]);
        }
    }

    /// <summary>
    /// Each parameter compares the value with its own test bit; null switches every indicator off.
    /// </summary>
    public void SetTestAddressValue(byte? value)
    {
        foreach (var parameter in Parameters)
        {
            parameter.SetTestAddressValue(value);
        }
    }

    public void SetLanguage(bool isGerman)
    {
        if (_isGerman == isGerman)
        {
            return;
        }

        _isGerman = isGerman;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        foreach (var parameter in Parameters)
        {
            parameter.SetLanguage(isGerman);
        }
    }

    private void OnParameterPropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(DecoderParameterValue.IsChanged))
        {
            OnPropertyChanged(nameof(HasChanges));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// Pairs one parameter definition with its editable value and the value last read from the decoder.
/// IsChanged compares the two and stays false until a read has happened.
/// </summary>
public sealed class DecoderParameterValue : INotifyPropertyChanged
{
    private readonly DecoderParameterDefinition _definition;
    private bool _isGerman;
    private byte? _readValue;
    private bool _isTestActionActive;

    public DecoderParameterValue(
        DecoderParameterDefinition definition,
        bool isGerman)
    {
        _definition = definition;
        _isGerman = isGerman;
        Value = new SxAddressValue(definition.Number);
        Value.PropertyChanged += OnValuePropertyChanged;
    }

    public byte Number => _definition.Number;
    public string Name => _isGerman ? _definition.NameDe : _definition.NameEn;
    public SxKonfigTool.Core.Decoders.DecoderParameterTestAction? TestAction =>
        _definition.TestAction;
    public bool HasTestAction => TestAction is not null;
    public string TestButtonText => TestAction is null
        ? string.Empty
        : $"Test: Bit {TestAction.Bit} = {(TestAction.Value ? 1 : 0)}";
    public byte? ReadValue => _readValue;
    public string ReadValueText => _readValue?.ToString() ??
        (_isGerman ? "nicht ausgelesen" : "not read");
    public bool IsChanged => _readValue.HasValue && Value.Value != _readValue.Value;
    public bool IsTestActionActive => _isTestActionActive;
    public SxAddressValue Value { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the read value even when it is unchanged. IsChanged is announced last, after the
    /// editable value may also have been replaced.
    /// </summary>
    public void SetReadValue(byte value, bool updateEditableValue)
    {
        _readValue = value;
        OnPropertyChanged(nameof(ReadValue));
        OnPropertyChanged(nameof(ReadValueText));
        if (updateEditableValue)
        {
            Value.SetValue(value);
        }

        OnPropertyChanged(nameof(IsChanged));
    }

    /// <summary>
    /// Active when the address value has the definition's bit in the expected state. For example,
    /// with Bit 3 and Value true, 0x08 gives (8 &gt;&gt; 3) &amp; 1 = 1 and is active, while 0x00
    /// is not. Without a test action, or with null, it is off. It is announced only when it
    /// changes.
    /// </summary>
    public void SetTestAddressValue(byte? addressValue)
    {
        var isActive = TestAction is not null &&
                       addressValue is byte value &&
                       ((value >> TestAction.Bit) & 1) ==
                       (TestAction.Value ? 1 : 0);
        if (_isTestActionActive == isActive)
        {
            return;
        }
        _isTestActionActive = isActive;
        OnPropertyChanged(nameof(IsTestActionActive));
    }

    public void SetLanguage(bool isGerman)
    {
        if (_isGerman == isGerman)
        {
            return;
        }

        _isGerman = isGerman;
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(ReadValueText));
    }

    /// <summary>
    /// Forwards changes of the editable byte as IsChanged, which the definition model reports as
    /// HasChanges.
    /// </summary>
    private void OnValuePropertyChanged(
        object? sender,
        PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SxAddressValue.Value))
        {
            OnPropertyChanged(nameof(IsChanged));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
