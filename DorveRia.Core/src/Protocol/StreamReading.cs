/*
 * Reads fixed-size pieces from a stream by looping until each buffer is full. The byte, big-endian
 * ushort and length-prefixed string readers are built on that loop and match the layouts Wire
 * writes.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorveRia.Core.Protocol;

/// <summary>
/// Reading a stream one whole frame at a time. A frame arrives in pieces - the
/// packets underneath do not know where one frame ends and the next begins - so
/// this is where that bookkeeping lives, once, for the Windows car and for the
/// tools that prove it works.
/// </summary>
public static class StreamReading
{
    /// <summary>Read until the buffer is full, or <see cref="EndOfStreamException"/>.</summary>
    public static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancel)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            // ReadAsync can return fewer bytes than asked for, so each pass fills only the part of
            // the buffer still empty.
            var read = await stream.ReadAsync(buffer[done..], cancel).ConfigureAwait(false);
            // A zero-byte read means the stream has ended, and a partly filled buffer becomes an
            // exception instead of a short result.
            if (read <= 0) throw new EndOfStreamException("the car closed the connection");
            done += read;
        }
    }

    public static async Task<byte> ReadByteAsync(Stream stream, CancellationToken cancel)
    {
        var one = new byte[1];
        await ReadExactlyAsync(stream, one, cancel).ConfigureAwait(false);
        return one[0];
    }

    public static async Task<ushort> ReadU16Async(Stream stream, CancellationToken cancel)
    {
        var two = new byte[2];
        await ReadExactlyAsync(stream, two, cancel).ConfigureAwait(false);
        return BinaryPrimitives.ReadUInt16BigEndian(two);
    }

    public static async Task<string> ReadStr16Async(Stream stream, CancellationToken cancel)
    {
        // This is the layout Str16 writes: a two-byte big-endian length, then that many UTF-8
        // bytes. A length of zero reads nothing more.
        var len = await ReadU16Async(stream, cancel).ConfigureAwait(false);
        var buf = new byte[len];
        await ReadExactlyAsync(stream, buf, cancel).ConfigureAwait(false);
        return Encoding.UTF8.GetString(buf);
    }
}
