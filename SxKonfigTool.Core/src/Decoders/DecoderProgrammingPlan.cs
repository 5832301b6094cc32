/*
 * Works out timing estimates, write step sequences and value comparisons for programming decoder
 * parameters. All of these work on parameter-number-to-value maps. Parameters are always handled
 * in ascending number order. SelectChangedValues narrows the user's values to those that differ
 * from a read-back, CreateWriteSteps turns such a map into four steps per parameter, and
 * CompareWrittenValues checks a later read-back against the values that were written.
 */
namespace SxKonfigTool.Core.Decoders;

public enum DecoderProgrammingStepType { SelectParameter, WaitForDecoder,
    ReadDecoderValue, WriteUserValue, WaitAfterWrite }

public static class DecoderProgrammingPlan
{
    public static TimeSpan SettleDelay { get; } = TimeSpan.FromMilliseconds(750);

    public static TimeSpan VerificationDelay { get; } = TimeSpan.FromSeconds(1);

    public static TimeSpan EstimateReadDuration(int parameterCount)
    {
        LegacyGuard.NonNegative(parameterCount, nameof(parameterCount));
        // One settle delay per parameter, so 4 parameters give 4 × 750 ms = 3000 ms, and 0 gives
        // zero.
        return TimeSpan.FromTicks(SettleDelay.Ticks * parameterCount);
    }

    public static TimeSpan EstimateWriteAndReadBackDuration(int parameterCount)
    {
        LegacyGuard.NonNegative(parameterCount, nameof(parameterCount));
        // Three settle delays per parameter plus one verification delay at the end, e.g. 2
        // parameters give 2 × 3 × 750 ms + 1000 ms = 5500 ms.
        return TimeSpan.FromTicks(SettleDelay.Ticks * parameterCount * 3L + VerificationDelay.Ticks);
    }

    public static IReadOnlyList<byte> OrderParameters(IEnumerable<byte> parameterNumbers)
    {
        ArgumentNullException.ThrowIfNull(parameterNumbers);
        // Duplicates are dropped and the rest is sorted ascending, so {5, 2, 5} becomes [2, 5] and
        // empty input gives an empty list.
        return parameterNumbers.Distinct().OrderBy(value => value).ToArray();
    }

    public static IReadOnlyList<DecoderProgrammingStep> CreateWriteSteps(
        IReadOnlyDictionary<byte, byte> parameterValues)
    {
        ArgumentNullException.ThrowIfNull(parameterValues);
        // Four steps are added per parameter, so the capacity is set to that.
        var steps = new List<DecoderProgrammingStep>(parameterValues.Count * 4);
        // Dictionary keys are already unique, so this call only sorts them. Each parameter gets
        // select, wait, write, wait in that order, and only the write step carries a value.
        foreach (byte parameter in OrderParameters(parameterValues.Keys))
        {
            steps.Add(new DecoderProgrammingStep(
                DecoderProgrammingStepType.SelectParameter, parameter, null));
            steps.Add(new DecoderProgrammingStep(
                DecoderProgrammingStepType.WaitForDecoder, parameter, null));
            steps.Add(new DecoderProgrammingStep(
                DecoderProgrammingStepType.WriteUserValue, parameter, parameterValues[parameter]));
            steps.Add(new DecoderProgrammingStep(
                DecoderProgrammingStepType.WaitAfterWrite, parameter, null));
        }
        return steps;
    }

    public static IReadOnlyDictionary<byte, byte> SelectChangedValues(
        IReadOnlyDictionary<byte, byte> currentValues,
        IReadOnlyDictionary<byte, byte> readValues)
    {
        ArgumentNullException.ThrowIfNull(currentValues);
        ArgumentNullException.ThrowIfNull(readValues);
        // Keys missing from readValues are left out rather than counted as changed, e.g. current
        // {1:3, 2:4} against read {1:3, 2:7} gives {2:4}.
        return currentValues
            .Where(pair => readValues.TryGetValue(pair.Key, out byte observed)
                && pair.Value != observed)
            .OrderBy(pair => pair.Key)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    public static IReadOnlyList<DecoderParameterMismatch> CompareWrittenValues(
        IReadOnlyDictionary<byte, byte> expectedValues,
        IReadOnlyDictionary<byte, byte> actualValues)
    {
        ArgumentNullException.ThrowIfNull(expectedValues);
        ArgumentNullException.ThrowIfNull(actualValues);
        var mismatches = new List<DecoderParameterMismatch>();
        // Unlike SelectChangedValues, a missing read-back throws here instead of being skipped.
        // Extra keys in actualValues are ignored, and mismatches are listed in ascending parameter
        // order.
        foreach (var entry in expectedValues.OrderBy(pair => pair.Key))
        {
            if (!actualValues.TryGetValue(entry.Key, out byte actual))
                throw new InvalidDataException(
                    $"Für Parameter {entry.Key} fehlt der zurückgelesene Wert.");
            if (entry.Value != actual)
                mismatches.Add(new DecoderParameterMismatch(entry.Key, entry.Value, actual));
        }
        return mismatches;
    }
}

public sealed record DecoderParameterMismatch(
    byte Parameter,
    byte Expected,
    byte Actual);

public enum DecoderProgrammingProgressAction
{
    SelectParameter,
    WaitForDecoder,
    ReadValue,
    WriteValue,
    WaitAfterWrite,
    WaitBeforeVerification
}

/// <summary>
/// Parameter and Value are nullable, so a progress report can leave either one out.
/// </summary>
public sealed record DecoderProgrammingProgress(
    DecoderProgrammingProgressAction Action,
    byte? Parameter,
    byte? Value,
    TimeSpan RemainingTime);
