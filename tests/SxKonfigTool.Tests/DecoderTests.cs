/*
 * Tests the decoder catalog loader, the parameter file reader and writer, the decoder view model's
 * change tracking and test indicator, and the programming plan. Two helpers load either
 * decoders.xml from the test's base directory or an XML string from memory. Most view-model tests
 * start from the first shipped decoder with German texts, so their expected values depend on that
 * file's contents.
 */
using System.Text;
using SxKonfigTool.App;
using SxKonfigTool.Core.Decoders;

namespace SxKonfigTool.Tests;

public class DecoderTests
{
    /// <summary>
    /// Index 0 is the loco decoder, whose parameters 1 to 4 sit at indexes 0 to 3; the tests below
    /// rely on that.
    /// </summary>
    private static DecoderDefinitionViewModel LoadShippedDecoder() =>
        new(DecoderCatalog.Load(Path.Combine(AppContext.BaseDirectory, "decoders.xml"))[0], isGerman: true);

    private static IReadOnlyList<DecoderDefinition> LoadXml(string xml) =>
        DecoderCatalog.Load(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

    [Fact]
    public void ShippedDecodersXmlLoadsWithItsTestActions()
    {
        var decoders = DecoderCatalog.Load(Path.Combine(AppContext.BaseDirectory, "decoders.xml"));
        Assert.Equal(["loco-decoder", "function-decoder"], decoders.Select(decoder => decoder.Id));
        Assert.All(decoders, decoder => Assert.Equal(4, decoder.Parameters.Count));
        Assert.Equal(new DecoderParameterTestAction(1, true), decoders[1].Parameters.Single(parameter => parameter.Number == 3).TestAction);
        // Exactly one of the three test actions is in the loco decoder, which the Single call in
        // the indicator test relies on.
        Assert.Equal(3, decoders.SelectMany(decoder => decoder.Parameters).Count(parameter => parameter.TestAction is not null));
    }

    /// <summary>
    /// Each case must fail with InvalidDataException: a wrong root, no decoders, ids 'a' and 'A'
    /// counting as duplicates, a decoder without parameters, a repeated parameter number, a blank
    /// name, number 256, test-bit without test-value, bit 8, and test-value 'true'.
    /// </summary>
    [Theory]
    [InlineData("<other />")]
    [InlineData("<decoders />")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='1' name-de='P' name-en='P' /></decoder><decoder id='A' name-de='B' name-en='B'><parameter number='1' name-de='P' name-en='P' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A' /></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='1' name-de='P' name-en='P' /><parameter number='1' name-de='Q' name-en='Q' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de=' ' name-en='A'><parameter number='1' name-de='P' name-en='P' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='256' name-de='P' name-en='P' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='1' name-de='P' name-en='P' test-bit='1' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='1' name-de='P' name-en='P' test-bit='8' test-value='1' /></decoder></decoders>")]
    [InlineData("<decoders><decoder id='a' name-de='A' name-en='A'><parameter number='1' name-de='P' name-en='P' test-bit='1' test-value='true' /></decoder></decoders>")]
    public void CatalogRefusesInvalidDefinitions(string xml)
    {
        Assert.Throws<InvalidDataException>(() => LoadXml(xml));
    }

    [Fact]
    public void CatalogSortsParametersAndReadsTestActions()
    {
        // Parameter 9 comes before 2 in the XML but second after loading. The spaces around
        // test-bit 7 are accepted, and test-value 0 reads as false.
        var decoder = LoadXml("<decoders><decoder id='a' name-de='A' name-en='B'><parameter number='9' name-de='P' name-en='P' test-bit=' 7 ' test-value='0' /><parameter number='2' name-de='Q' name-en='Q' /></decoder></decoders>").Single();
        Assert.Equal(new byte[] { 2, 9 }, decoder.Parameters.Select(parameter => parameter.Number));
        Assert.Equal(new DecoderParameterTestAction(7, false), decoder.Parameters[1].TestAction);
    }

    [Fact]
    public void SavedParameterFileLoadsBack()
    {
        var source = LoadShippedDecoder();
        // Edits at the first and last parameter, with 255 at the top of the byte range, must
        // survive a save and load.
        source.Parameters[0].Value.SetValue(17);
        source.Parameters[3].Value.SetValue(255);
        var xml = DecoderParameterFile.Serialize(source.Definition, source.GetEditableValues(), DateTimeOffset.Now);

        var target = LoadShippedDecoder();
        target.ImportParameterFile(xml);
        Assert.Equal(source.GetEditableValues(), target.GetEditableValues());
        // Loading a file changes the inputs only, not what was read from the decoder.
        Assert.All(target.Parameters, parameter => Assert.Null(parameter.ReadValue));
    }

    [Theory]
    [InlineData("<decoderParameters version='1' decoderId='function-decoder'><parameter number='1' value='1' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /></decoderParameters>")]
    [InlineData("<decoderParameters version='2' decoderId='loco-decoder'><parameter number='1' value='1' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /></decoderParameters>")]
    [InlineData("<decoderParameters version='1' decoderId='loco-decoder'><parameter number='1' value='1' /><parameter number='2' value='1' /><parameter number='3' value='1' /></decoderParameters>")]
    [InlineData("<decoderParameters version='1' decoderId='loco-decoder'><parameter number='1' value='1' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /><parameter number='4' value='2' /></decoderParameters>")]
    [InlineData("<decoderParameters version='1' decoderId='loco-decoder'><parameter number='1' value='1' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /><parameter number='5' value='1' /></decoderParameters>")]
    [InlineData("<decoderParameters version='1' decoderId='loco-decoder'><parameter number='1' value='256' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /></decoderParameters>")]
    [InlineData("<decoderParameters version='1' decoderId='loco-decoder'><parameter number='1' value='-1' /><parameter number='2' value='1' /><parameter number='3' value='1' /><parameter number='4' value='1' /></decoderParameters>")]
    [InlineData("<!DOCTYPE x [<!ENTITY e 'x'>]><decoderParameters version='1' decoderId='loco-decoder' />")]
    public void InvalidParameterFileIsRefusedWithoutChangingValues(string xml)
    {
        var decoder = LoadShippedDecoder();
        decoder.Parameters[1].Value.SetValue(42);
        var before = decoder.GetEditableValues();
        // The earlier edit of 42 must survive any refusal, so an import changes no value unless
        // the whole file is accepted.
        Assert.ThrowsAny<Exception>(() => decoder.ImportParameterFile(xml));
        Assert.Equal(before, decoder.GetEditableValues());
    }

    [Fact]
    public void SerializeRefusesValuesThatDoNotMatchTheDecoder()
    {
        var decoder = LoadShippedDecoder().Definition;
        // Values for only parameter 1 of the four are refused.
        Assert.Throws<InvalidDataException>(() => DecoderParameterFile.Serialize(decoder, new Dictionary<byte, byte> { [1] = 1 }, DateTimeOffset.Now));
        // The name drops the trailing dot and turns the slash into an underscore. It then adds the
        // time as two-digit year, month and day, an underscore, and hour, minute and second.
        Assert.Equal("A_B-240305_140709.xml", DecoderParameterFile.SuggestFileName("A/B.", new DateTimeOffset(2024, 3, 5, 14, 7, 9, TimeSpan.Zero)));
    }

    [Fact]
    public void ChangesCountOnlyAfterACompleteRead()
    {
        var decoder = LoadShippedDecoder();
        decoder.Parameters[0].Value.SetValue(5);
        // A partial read marks parameter 1 as changed (edit 5, read 3), yet the decoder reports no
        // changes until a read has covered every parameter.
        decoder.ApplyReadValues(new Dictionary<byte, byte> { [1] = 3 }, updateEditableValues: false, markCompleteRead: false);
        Assert.True(decoder.Parameters[0].IsChanged);
        Assert.False(decoder.HasChanges);
        Assert.Empty(decoder.GetChangedValues());

        // With updateEditableValues the read values replace the inputs, so the edit of 5 becomes 3
        // and nothing counts as changed.
        decoder.ApplyReadValues(new Dictionary<byte, byte> { [1] = 3, [2] = 7, [3] = 8, [4] = 9 }, updateEditableValues: true, markCompleteRead: true);
        Assert.False(decoder.HasChanges);
        Assert.Equal("7", decoder.Parameters[1].ReadValueText);

        var raised = new List<string?>();
        decoder.PropertyChanged += (_, args) => raised.Add(args.PropertyName);
        // Editing parameter 3 after the complete read must raise PropertyChanged for HasChanges
        // and yield only that parameter.
        decoder.Parameters[2].Value.SetValue(100);
        Assert.Contains(nameof(DecoderDefinitionViewModel.HasChanges), raised);
        Assert.True(decoder.HasChanges);
        Assert.Equal(new Dictionary<byte, byte> { [3] = 100 }, decoder.GetChangedValues());
    }

    [Fact]
    public void TestIndicatorFollowsTheTestBitOfAddressZero()
    {
        var parameter = LoadShippedDecoder().Parameters.Single(value => value.HasTestAction);
        Assert.Equal("Test: Bit 0 = 1", parameter.TestButtonText);
        // 0x01 has bit 0 set, so the action counts as active; 0x02 has it clear.
        parameter.SetTestAddressValue(0x01);
        Assert.True(parameter.IsTestActionActive);
        parameter.SetTestAddressValue(0x02);
        Assert.False(parameter.IsTestActionActive);
    }

    [Fact]
    public void WritePlanSelectsWritesAndWaitsPerParameterInOrder()
    {
        // The input order is 5 then 2, but the plan goes by parameter number, with four steps
        // each: select, wait, write, wait.
        var steps = DecoderProgrammingPlan.CreateWriteSteps(new Dictionary<byte, byte> { [5] = 50, [2] = 20 });
        Assert.Equal(
            [
                new DecoderProgrammingStep(DecoderProgrammingStepType.SelectParameter, 2),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WaitForDecoder, 2),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WriteUserValue, 2, 20),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WaitAfterWrite, 2),
                new DecoderProgrammingStep(DecoderProgrammingStepType.SelectParameter, 5),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WaitForDecoder, 5),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WriteUserValue, 5, 50),
                new DecoderProgrammingStep(DecoderProgrammingStepType.WaitAfterWrite, 5),
            ],
            steps);
        Assert.Equal(TimeSpan.FromSeconds(5.5), DecoderProgrammingPlan.EstimateWriteAndReadBackDuration(2));
    }

    [Fact]
    public void PlanSelectsChangesAndReportsMismatches()
    {
        var current = new Dictionary<byte, byte> { [1] = 1, [2] = 5, [3] = 9 };
        var read = new Dictionary<byte, byte> { [1] = 1, [2] = 4 };
        // Only parameter 2 differs from what was read. Parameter 3 is missing from the read and is
        // not selected.
        Assert.Equal(new Dictionary<byte, byte> { [2] = 5 }, DecoderProgrammingPlan.SelectChangedValues(current, read));

        var mismatches = DecoderProgrammingPlan.CompareWrittenValues(
            new Dictionary<byte, byte> { [1] = 1, [2] = 5 },
            new Dictionary<byte, byte> { [1] = 1, [2] = 6 });
        // The mismatch names parameter 2 with 5 expected and 6 read back.
        Assert.Equal([new DecoderParameterMismatch(2, 5, 6)], mismatches);
        // Dictionaries holding different parameter sets cannot be compared and are refused.
        Assert.Throws<InvalidDataException>(() => DecoderProgrammingPlan.CompareWrittenValues(current, read));
    }
}
