/*
 * Splits a continuous byte stream into RMX packets. Feed appends bytes to a buffer, and
 * ProcessBuffer repeatedly aligns the buffer to a 0x7D header, checks the length byte and
 * checksum, and raises PacketReceived for each valid packet. Bytes that cannot belong to a packet
 * are dropped and reported through ParseError. Incomplete data stays buffered for the next Feed,
 * and Reset empties the buffer.
 */
using System.Runtime.InteropServices;

namespace SxKonfigTool.Core;

public sealed class RmxParserErrorEventArgs : EventArgs
{
    public RmxParserErrorEventArgs(string message) { Message = message; }
    public string Message { get; }
}

public sealed class RmxPacketEventArgs : EventArgs
{
    public RmxPacketEventArgs(RmxPacket packet) { Packet = packet; }
    public RmxPacket Packet { get; }
}

/// <summary>Incrementally isolates RMX packets and resynchronizes on the next 0x7D header.</summary>
public sealed class RmxStreamParser
{
    private readonly List<byte> _buffer = new();

    public event EventHandler<RmxPacketEventArgs>? PacketReceived;
    public event EventHandler<RmxParserErrorEventArgs>? ParseError;
    /// <summary>
    /// Derived only from the buffer size. After processing, the buffer is either empty or begins
    /// with a header byte, so 1 byte means only the length is missing.
    /// </summary>
    public RmxParserState State => _buffer.Count == 0 ? RmxParserState.WaitForHeader : _buffer.Count == 1 ? RmxParserState.ReadLength : RmxParserState.ReadPayload;

    public void Feed(ReadOnlySpan<byte> data)
    {
        foreach (var value in data) _buffer.Add(value);
        // Processing runs on every call, and events are raised synchronously from inside Feed.
        ProcessBuffer();
    }

    public void Reset() => _buffer.Clear();

    private void ProcessBuffer()
    {
        while (_buffer.Count > 0)
        {
            int start = _buffer.IndexOf(RmxPacket.Header);
            if (start < 0)
            {
                ParseError?.Invoke(this, new RmxParserErrorEventArgs($"{_buffer.Count} Byte(s) ohne RMX-Startkennung verworfen."));
                _buffer.Clear();
                return;
            }
            if (start > 0)
            {
                ParseError?.Invoke(this, new RmxParserErrorEventArgs($"{start} Byte(s) vor RMX-Startkennung verworfen."));
                _buffer.RemoveRange(0, start);
            }
            // Without the length byte nothing more can be decided, so the parser waits for more
            // data.
            if (_buffer.Count < 2) return;

            byte declaredLength = _buffer[1];
            if (declaredLength < RmxPacket.MinimumLength)
            {
                ParseError?.Invoke(this, new RmxParserErrorEventArgs($"Ungültiges RMX-Längenbyte {declaredLength}."));
                // Only the header byte is dropped, so a 0x7D later in the buffer can start the
                // next attempt.
                _buffer.RemoveAt(0);
                continue;
            }
            if (_buffer.Count < declaredLength)
            {
                // A corrupted length byte could make the parser wait for bytes that never come. If
                // a complete, checksum-valid packet already starts later in the buffer, everything
                // before it is dropped. Otherwise the parser keeps waiting.
                int recovery = FindCompleteValidPacketStart(1);
                if (recovery > 0)
                {
                    ParseError?.Invoke(this, new RmxParserErrorEventArgs($"Unvollständiges RMX-Paket verworfen; Resynchronisierung nach {recovery} Byte(s)."));
                    _buffer.RemoveRange(0, recovery);
                    continue;
                }
                return;
            }

            var packetBytes = _buffer.GetRange(0, declaredLength).ToArray();
            if (!RmxPacket.HasValidChecksum(packetBytes))
            {
                ParseError?.Invoke(this, new RmxParserErrorEventArgs("RMX-Paket mit ungültiger XOR-Prüfsumme verworfen."));
                // Dropping one byte, not the whole declared length, lets a real header inside the
                // rejected bytes be found.
                _buffer.RemoveAt(0);
                continue;
            }

            _buffer.RemoveRange(0, declaredLength);
            PacketReceived?.Invoke(this, new RmxPacketEventArgs(RmxPacket.Parse(packetBytes)));
        }
    }

    private int FindCompleteValidPacketStart(int startIndex)
    {
        // Stopping one byte short keeps index + 1 in range for reading the length.
        for (int index = startIndex; index < _buffer.Count - 1; index++)
        {
            if (_buffer[index] != RmxPacket.Header) continue;
            byte length = _buffer[index + 1];
            // Only candidates whose declared length is already fully buffered are checked. Returns
            // -1 if none qualifies.
            if (length < RmxPacket.MinimumLength || _buffer.Count - index < length) continue;
            if (RmxPacket.HasValidChecksum(CollectionsMarshal.AsSpan(_buffer).Slice(index, length))) return index;
        }
        return -1;
    }
}
