/*
 * Turns one Sx2SlotInfo record into German display strings for a bound grid row. Every text
 * property is computed from _info on each read. Update replaces the record and raises
 * PropertyChanged for each of them, so the view re-reads all columns together.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SxKonfigTool.Core;

namespace SxKonfigTool.App;

public sealed class Sx2SlotRow : INotifyPropertyChanged
{
    /// <summary>
    /// This is the only state a row holds, so replacing it is enough to refresh every column.
    /// </summary>
    private Sx2SlotInfo _info;

    public Sx2SlotRow(int slot)
    {
        // The initial state is an empty, complete slot, so every column shows "–" and the state is
        // "Frei" until the first update.
        _info = new Sx2SlotInfo(slot, 0, Sx2DecoderFormat.Empty, null, 0, true, false, false, 0, 0, false);
    }

    public int Slot => _info.Slot;
    /// <summary>
    /// An unknown format shows the preamble byte in hex; a preamble of 0x3A gives "Unbekannt
    /// (0x3A)".
    /// </summary>
    public string FormatText => _info.Format switch
    {
        Sx2DecoderFormat.Empty => "–",
        Sx2DecoderFormat.Sx2 => "SX2 (127 FS)",
        Sx2DecoderFormat.DccShort14Or28 => "DCC kurz (14/28 FS)",
        Sx2DecoderFormat.DccShort126 => "DCC kurz (126 FS)",
        Sx2DecoderFormat.DccLong14Or28 => "DCC lang (14/28 FS)",
        Sx2DecoderFormat.DccLong126 => "DCC lang (126 FS)",
        Sx2DecoderFormat.Motorola => "Motorola",
        _ => $"Unbekannt (0x{_info.Preamble:X2})"
    };
    public string AddressText => _info.DecoderAddress?.ToString() ?? "–";
    /// <summary>
    /// For an occupied slot, an emergency stop is shown instead of the speed value.
    /// </summary>
    public string SpeedText => _info.Format == Sx2DecoderFormat.Empty ? "–" : (_info.IsEmergencyStop ? "Nothalt" : _info.Speed.ToString());
    public string DirectionText => _info.Format == Sx2DecoderFormat.Empty ? "–" : (_info.IsForward ? "Vorwärts" : "Rückwärts");
    public string LightText => _info.Format == Sx2DecoderFormat.Empty ? "–" : (_info.Light ? "Ein" : "Aus");
    public string FunctionsText => BuildFunctionsText(_info);
    /// <summary>
    /// An incomplete slot reads "Unvollständig" whatever its format; only complete slots are split
    /// into "Frei" and "Belegt".
    /// </summary>
    public string StateText => !_info.IsComplete ? "Unvollständig" : (_info.Format == Sx2DecoderFormat.Empty ? "Frei" : "Belegt");

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(Sx2SlotInfo info)
    {
        // Sx2SlotInfo is compared by value; an equal update raises no change events.
        if (_info == info) return;
        _info = info;
        // This list must match the display properties, or a missing one will not refresh. Slot is
        // included because a new record can carry a different slot number.
        foreach (var name in new[] { nameof(Slot), nameof(FormatText), nameof(AddressText), nameof(SpeedText), nameof(DirectionText), nameof(LightText), nameof(FunctionsText), nameof(StateText) })
            OnPropertyChanged(name);
    }

    private static string BuildFunctionsText(Sx2SlotInfo info)
    {
        if (info.Format == Sx2DecoderFormat.Empty) return "–";
        var names = new List<string>();
        if (info.Light) names.Add("F0");
        if (info.AuxiliaryLight) names.Add("Zusatzlicht");
        // Bit i of each mask stands for Fi+1 and Fi+9; e.g. Functions1To8 = 0x05 gives F1 and F3.
        for (int i = 0; i < 8; i++)
        {
            if ((info.Functions1To8 & (1 << i)) != 0) names.Add($"F{i + 1}");
            if ((info.Functions9To16 & (1 << i)) != 0) names.Add($"F{i + 9}");
        }
        // An occupied slot with light off, no auxiliary light and both masks zero shows "Keine",
        // not an empty cell.
        return names.Count == 0 ? "Keine" : string.Join(", ", names);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
