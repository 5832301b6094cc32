/*
 * Checks the protocol builders and parsers byte for byte, with no port involved. Each
 * SelectrixCommand builder must give the listed request bytes and expected answer length, and
 * out-of-range buses, addresses and bits must be refused. The read-answer decoder, the three-byte
 * report parser and the SX2 slot decoder must turn raw bytes into values or reject them.
 */
using SxKonfigTool.Core;
using SxKonfigTool.Core.Protocols;

namespace SxKonfigTool.Tests;

public class ProtocolTests
{
    /// <summary>
    /// Each row gives the builder, its exact request bytes and the number of answer bytes it
    /// expects, 0 for none. Writes set the top bit of the address, so 0x80 | 5 = 0x85 in both write
    /// rows.
    /// </summary>
    public static TheoryData<SelectrixCommand, byte[], int> Frames => new()
    {
        { ClassicTrixProtocol.Read(127), [0x7F, 0x00], 1 },
        { ClassicTrixProtocol.Write(5, 7), [0x85, 0x07], 0 },
        { ClassicTrixProtocol.SelectSlx852Bus(1), [0xFE, 0x01], 0 },
        { RautenhausSxProtocol.ConfigureMonitoring(true, true), [0xFE, 0xA0], 0 },
        { MuetProtocol.Read(106), [106], 2 },
        { MuetProtocol.SelectBus(1), [0xF1], 0 },
        { MuetProtocol.SelectBus(12), [0xFE, 12], 0 },
        { MuetProtocol.ModifyBit(10, 3, MuetBitOperation.Toggle), [0x70, 10, 19], 0 },
        { FccProtocol.Read(1, 5), [1, 5, 0], 1 },
        { FccProtocol.Write(1, 5, 9), [1, 0x85, 9], 1 },
        { FccProtocol.QueryTrackPower(), [0, 0x7F, 0], 1 },
        { FccProtocol.SetTrackPower(true), [0, 0xFF, 0x80], 1 },
        { FccProtocol.ReadSxBusSnapshot(), [0x78, 0x03], 226 },
        { FccProtocol.ReadSx2Snapshot(), [0x78, 0xC0], 192 },
        { Zs2Protocol.SetTrackPower(false), [0xFF, 0x00], 0 },
        { Zs2Protocol.SelectBus(2), [0xFE, 2], 0 },
    };

    [Theory]
    [MemberData(nameof(Frames))]
    public void BuildersSendTheProtocolFrames(SelectrixCommand command, byte[] request, int responseLength)
    {
        Assert.Equal(request, command.Request.ToArray());
        Assert.Equal(responseLength, command.ExpectedResponseLength);
    }

    [Fact]
    public void BuildersRefuseAddressesAndBusesOutsideTheProtocol()
    {
        // Addresses end at 111, so 112 is refused. Bus 2 is refused for that bus select, bit 8
        // lies outside a byte's bits 0 to 7, and bus 3 and bus 2 are refused by the other
        // builders.
        Assert.Throws<ArgumentOutOfRangeException>(() => ClassicTrixProtocol.Read(112));
        Assert.Throws<ArgumentOutOfRangeException>(() => ClassicTrixProtocol.SelectSlx852Bus(2));
        Assert.Throws<ArgumentOutOfRangeException>(() => FccProtocol.Write(0, 109, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => MuetProtocol.ModifyBit(10, 8, MuetBitOperation.Set));
        Assert.Throws<ArgumentOutOfRangeException>(() => Zs2Protocol.SelectBus(3));
        Assert.Throws<ArgumentOutOfRangeException>(() => RmxProtocol.WriteSx(2, 0, 0));
        // WriteOnBus gives two commands: a bus select, then a write with the top bit set on the
        // address, 0x80 | 10 = 0x8A.
        Assert.Equal([[0xFE, 1], [0x8A, 5]], Zs2Protocol.WriteOnBus(1, 10, 5).Select(command => command.Request.ToArray()));
        Assert.Equal([[0xFE, 0], [0xFD, 0x40], [0xFD, 0x80]], Zs2Protocol.ResetAndEnableMonitoring().Select(command => command.Request.ToArray()));
    }

    [Fact]
    public void MuetReadAnswerMustCarryAValidAddress()
    {
        // A read answer is an address followed by a value; address 112 or a lone byte is rejected.
        Assert.True(MuetProtocol.TryDecodeReadResponse([127, 0x80], out var address, out var value));
        Assert.Equal((127, 0x80), (address, value));
        Assert.False(MuetProtocol.TryDecodeReadResponse([112, 0], out _, out _));
        Assert.False(MuetProtocol.TryDecodeReadResponse([5], out _, out _));
    }

    [Fact]
    public void Zs2ParserCutsThreeByteReportsAndRejectsInvalidOnes()
    {
        var parser = new Zs2StreamParser();
        var reports = new List<(byte, byte, byte)>();
        var errors = 0;
        parser.AddressChanged += (_, args) => reports.Add((args.Bus, args.Address, args.Value));
        parser.ParseError += (_, _) => errors++;
        // Two bytes are not a full report, so they stay buffered. The next feed completes (0, 127,
        // 0x80) and adds (2, 95, 7), (2, 96, 0) and (3, 1, 1); the last two raise ParseError, and
        // all twelve bytes are consumed.
        parser.Feed([0, 127]);
        Assert.Empty(reports);
        parser.Feed([0x80, 2, 95, 7, 2, 96, 0, 3, 1, 1]);
        Assert.Equal([((byte)0, (byte)127, (byte)0x80), ((byte)2, (byte)95, (byte)7)], reports);
        Assert.Equal(2, errors);
        Assert.Equal(0, parser.BufferedByteCount);
    }

    [Theory]
    [InlineData(0x00, Sx2DecoderFormat.Empty, null, 10)]
    [InlineData(0x04, Sx2DecoderFormat.Sx2, 275, 10)]
    [InlineData(0x01, Sx2DecoderFormat.DccShort14Or28, 202, 9)]
    [InlineData(0x03, Sx2DecoderFormat.DccLong14Or28, 202, 9)]
    [InlineData(0x05, Sx2DecoderFormat.DccShort126, 202, 9)]
    [InlineData(0x07, Sx2DecoderFormat.DccLong126, 202, 9)]
    [InlineData(0x02, Sx2DecoderFormat.Motorola, 202, 9)]
    [InlineData(0xF6, Sx2DecoderFormat.Unknown, 202, 10)]
    public void Sx2SlotFormatsAndAddresses(byte preamble, Sx2DecoderFormat format, int? address, int speed)
    {
        // Only the preamble changes the format: 5/0x2C gives address 275 for SX2 and 3/0x28 gives
        // 202 for the others. The same 0x8A byte is expected as speed 10 or 9 depending on format,
        // and Empty has no address.
        var high = format == Sx2DecoderFormat.Sx2 ? (byte)5 : (byte)3;
        var low = format == Sx2DecoderFormat.Sx2 ? (byte)0x2C : (byte)0x28;
        var image = new byte?[96];
        // Filling with 0 makes every slot complete; a slot left null counts as incomplete, as the
        // next test shows.
        Array.Fill(image, (byte)0);
        // Slots are six bytes long, so slot 1 starts at offset 6.
        new byte?[] { preamble, high, low, 0x8A, 0, 0 }.CopyTo(image, 6);
        var slot = Sx2SlotDecoder.DecodeZs2Bus(image)[1];
        Assert.Equal((format, address, speed, false), (slot.Format, slot.DecoderAddress, slot.Speed, slot.IsForward));
    }

    [Fact]
    public void Sx2DccEmergencyStopAndIncompleteSlots()
    {
        var image = new byte?[96];
        // Only slot 0 is written; slot 1 stays null and must report itself incomplete.
        new byte?[] { 0x01, 0, 4, 0x01, 0, 0 }.CopyTo(image, 0);
        var slots = Sx2SlotDecoder.DecodeZs2Bus(image);
        Assert.True(slots[0].IsEmergencyStop);
        Assert.True(slots[0].IsComplete);
        Assert.False(slots[1].IsComplete);
        // DecodeFccBus takes an image of fixed size and rejects one of 95 bytes.
        Assert.Throws<ArgumentException>(() => Sx2SlotDecoder.DecodeFccBus(new byte[95]));
    }
}
