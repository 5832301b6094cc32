/*
 * Tests the RMX packet layer and RmxClient without a port. It covers fixed frames from
 * RmxProtocol, the stream parser's reassembly and resynchronisation, and the client's handling of
 * an error answer and of a write that the interface does not report back. ScriptedTransport
 * answers each write by raising DataReceived with scripted bytes, so the client sees the answer
 * before WriteAsync returns.
 */
using SxKonfigTool.Core;
using SxKonfigTool.Core.Interfaces;
using SxKonfigTool.Core.Protocols;

namespace SxKonfigTool.Tests;

public class RmxTests
{
    /// <summary>
    /// Builds a complete packet for an opcode and payload, with header, length and checksum
    /// included.
    /// </summary>
    private static byte[] Packet(byte opcode, params byte[] payload) => RmxPacket.Create((RmxOpcode)opcode, payload).Bytes.ToArray();

    [Fact]
    public void TrackPowerIsSwitchedWithTheModeOpcode()
    {
        // Frame layout: start byte 0x7D, total length 6, opcode 0x03, payload 0x00 and the mode
        // byte, then the XOR of all earlier bytes. 0x7D ^ 0x06 ^ 0x03 ^ 0x00 ^ 0x80 = 0xF8, and
        // with 0x40 in place of 0x80 the checksum is 0x38.
        Assert.Equal(new byte[] { 0x7D, 0x06, 0x03, 0x00, 0x80, 0xF8 }, RmxProtocol.SetTrackPower(true).Bytes.ToArray());
        Assert.Equal(new byte[] { 0x7D, 0x06, 0x03, 0x00, 0x40, 0x38 }, RmxProtocol.SetTrackPower(false).Bytes.ToArray());
    }

    [Fact]
    public void ParserJoinsSplitPacketsAndResynchronises()
    {
        var parser = new RmxStreamParser();
        var packets = new List<RmxPacket>();
        var errors = new List<string>();
        parser.PacketReceived += (_, args) => packets.Add(args.Packet);
        parser.ParseError += (_, args) => errors.Add(args.Message);
        var status = Packet(0x04, 0x80);

        // Three bytes are only part of the packet, so nothing is emitted until the rest arrives.
        parser.Feed(status.AsSpan(0, 3));
        Assert.Empty(packets);
        parser.Feed(status.AsSpan(3));
        Assert.Single(packets);

        // Noise before a header is dropped, a packet with a bad checksum is dropped, and the valid
        // packet behind it is still found.
        var broken = Packet(0x06, 1, 2, 3);
        // Flipping every bit of the checksum byte makes the packet fail validation.
        broken[^1] ^= 0xFF;
        parser.Feed([0x11, 0x22, .. broken, .. Packet(0x06, 1, 4, 5)]);
        Assert.Equal(2, packets.Count);
        // packets[1] is the valid packet behind the broken one: bus 1, address 4, value 5.
        Assert.True(RmxProtocol.TryDecodeSxUpdate(packets[1], out var bus, out var address, out var value));
        Assert.Equal((1, 4, 5), (bus, address, value));
        Assert.Contains(errors, error => error.Contains("Prüfsumme"));
        Assert.Contains(errors, error => error.Contains("vor RMX-Startkennung"));
        Assert.Throws<RmxProtocolException>(() => RmxPacket.Parse(broken));
    }

    [Fact]
    public async Task ErrorPacketFailsTheRequestAndClosesTheConnection()
    {
        // Every request is answered with opcode 0x01 and code 0x08; connect must fail with that
        // code and leave the client disconnected.
        var transport = new ScriptedTransport(_ => Packet(0x01, 0x08));
        var client = new RmxClient(transport, TimeSpan.FromSeconds(1));
        var error = await Assert.ThrowsAsync<RmxProtocolException>(() => client.ConnectAsync("pts"));
        Assert.Equal((byte)0x08, error.ErrorCode);
        Assert.Contains("alle Kanäle belegt", error.Message);
        Assert.False(client.IsConnected);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UnconfirmedWriteInvalidatesTheCachedChannel(bool interfaceReportsTheWrite)
    {
        // The script answers by the opcode at index 2. 0x00 gets a bare reply, and 0x03 gets a
        // status plus a channel 4 value of 0x10. Any other request, here the write, gets the reply
        // with or without a channel 4 report of 0x11.
        var transport = new ScriptedTransport(request => request[2] switch
        {
            0x00 => Packet(0x00, 0x00),
            0x03 => [.. Packet(0x04, 0x80), .. Packet(0x06, 1, 4, 0x10)],
            _ => interfaceReportsTheWrite ? [.. Packet(0x06, 1, 4, 0x11), .. Packet(0x00, 0x00)] : Packet(0x00, 0x00)
        });
        var client = new RmxClient(transport, TimeSpan.FromSeconds(1));
        var changes = new List<RmxChannelChangedEventArgs>();
        client.ChannelChanged += (_, args) => changes.Add(args);
        await client.ConnectAsync("pts");
        Assert.True(client.IsTrackPowerEnabled);
        Assert.Equal((byte)0x10, client.ReadCachedChannel(4));

        // Setting bit 0 of the cached 0x10 gives 0x11; the frame sent is bus 1, channel 4, 0x11,
        // followed by its XOR checksum.
        Assert.True(await client.WriteBitAsync(4, 0, true));
        Assert.Equal(new byte[] { 0x7D, 0x07, 0x05, 1, 4, 0x11, 0x7D ^ 0x07 ^ 0x05 ^ 1 ^ 4 ^ 0x11 }, transport.Requests[^1]);
        if (interfaceReportsTheWrite)
        {
            Assert.Equal((byte)0x11, client.ReadCachedChannel(4));
            return;
        }

        // With no report back, the channel is no longer cached, a ChannelChanged event marks the
        // local write as not valid, and a further bit write on that channel throws.
        Assert.Null(client.ReadCachedChannel(4));
        Assert.True(changes[^1] is { Channel: 4, Value: 0x11, IsValid: false, IsLocalWrite: true });
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.WriteBitAsync(4, 1, true));
    }

    /// <summary>Answers every request at once with the bytes that the script gives for it.</summary>
    private sealed class ScriptedTransport(Func<byte[], byte[]> answer) : ISerialTransport
    {
        public List<byte[]> Requests { get; } = [];
        public bool IsOpen { get; private set; }
        public event EventHandler<SerialBytesReceivedEventArgs>? DataReceived;
        /// <summary>
        /// Never raised by this transport, so handlers are simply ignored.
        /// </summary>
        public event EventHandler<Exception>? TransportError { add { } remove { } }

        public Task OpenAsync(string portName, SerialLineConfiguration settings, CancellationToken cancellationToken = default)
        {
            IsOpen = true;
            return Task.CompletedTask;
        }

        public Task CloseAsync(CancellationToken cancellationToken = default)
        {
            IsOpen = false;
            return Task.CompletedTask;
        }

        public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        {
            Requests.Add(data.ToArray());
            // The scripted answer is raised synchronously inside WriteAsync, before it returns.
            DataReceived?.Invoke(this, new SerialBytesReceivedEventArgs(answer(data.ToArray())));
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
