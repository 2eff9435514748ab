/*
 * Defines the byte values, ports and layouts that both ends of the car link share, and builds each
 * outgoing message as a new byte array. Frame is the common envelope: most builders compose a
 * payload and pass it to Frame, while VideoFrame writes the same five-byte header itself. Str16
 * supplies the length-prefixed UTF-8 strings used by notices, goodbyes, hello and PIN packets. The
 * query, hello and PIN packets are raw byte runs opened by a four-byte magic rather than framed
 * messages. ParseAnswer reads the discovery reply and returns null for anything it cannot read.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorveRia.Core.Protocol;

/// <summary>
/// Constants and byte builders for the car link, so the sender and the
/// receiver cannot quietly come out of step.
/// </summary>
public static class Wire
{
    /// <summary>The protocol version, carried by every frame.</summary>
    public const byte Version = 1;

    /// <summary>The port everything a call needs goes over.</summary>
    public const int TcpPort = 47840;

    /// <summary>The port the airplane notices go over.</summary>
    public const int UdpPort = 47841;

    /// <summary>What the Mac says it is.</summary>
    public const byte SystemMac = 2;

    /// <summary>What the Linux laptop says it is.</summary>
    public const byte SystemLinux = 3;

    /// <summary>The picture is about to begin; the bytes are the width and the height.</summary>
    public const byte VideoFormat = 1;

    /// <summary>One picture, as compressed at either end.</summary>
    public const byte Video = 2;

    /// <summary>The sound is about to begin; the bytes are the sample rate and the channel count.</summary>
    public const byte AudioFormat = 3;

    /// <summary>One burst of sound, as compressed at either end.</summary>
    public const byte Audio = 4;

    /// <summary>The measurement - the bytes are the sender's own mark.</summary>
    public const byte Ping = 5;

    /// <summary>Something to leave on the far screen.</summary>
    public const byte Notice = 7;

    /// <summary>The call is over - the bytes are the reason in words.</summary>
    public const byte Bye = 8;

    /// <summary>One finger landed or lifted - the bytes are the point and the flag.</summary>
    public const byte Touch = 65;

    /// <summary>One key went down or came up - the bytes are the codes and the flag.</summary>
    public const byte Key = 66;

    /// <summary>Some words, as the system composed them.</summary>
    public const byte Text = 67;

    /// <summary>The wheel turned - the bytes are the point and the turning.</summary>
    public const byte Scroll = 68;

    /// <summary>The next pictures have to be picked up where they stand.</summary>
    public const byte KeyFrame = 69;

    /// <summary>How big the place being controlled is, which it sends when it has settled on one.</summary>
    public const byte ViewSize = 70;

    /// <summary>
    /// The answer to a measurement, carrying back the mark and the sender's own
    /// clock from the moment it answered.  The sender's clock is every offset a
    /// car reads its call from reading against, so it has to travel with the
    /// answer it adjusts; a car keeps none of its own that has to agree with
    /// anyone's.
    /// </summary>
    public const byte Pong = 71;

    /// <summary>
    /// The car's box off - it goes, or it has seen the Mac go.  One word on the
    /// wire, and either box ends the call the instant it arrives: the Mac
    /// because it means it, the car because silence used to be the only way a
    /// call ended from its side and silence costs the car's battery a living
    /// link for as long as the driver sits in the car away from its phone.
    /// </summary>
    public const byte CarBye = 72;

    /// <summary>The picture is a key frame.</summary>
    public const byte FlagKey = 1 << 0;

    /// <summary>The picture carries the decoder's configuration.</summary>
    public const byte FlagConfig = 1 << 1;

    /// <summary>H.264.</summary>
    public const byte CodecH264 = 1;

    /// <summary>Uncompressed, in the racket's own format - the test pattern.</summary>
    public const byte CodecPcmS16 = 1;

    /// <summary>Writing on the dark strip.</summary>
    public const byte NoticeInfo = 0;

    /// <summary>A card that asks something of the car, good for 20 seconds.</summary>
    public const byte NoticeAction = 1;

    /// <summary>
    /// The most a frame may claim. The compressed streams have a ceiling well
    /// inside it; what sits above it is a received length nothing has checked,
    /// and the two ends agreeing has never been the same as the wire saying so.
    /// </summary>
    public const int MaxIncoming = 1 << 20; // 1 MiB

    /// <summary>"TPCQ" - asking what is here.</summary>
    public static ReadOnlySpan<byte> Query => "TPCQ"u8;

    /// <summary>"TPCA" - answering.</summary>
    public static ReadOnlySpan<byte> Answer => "TPCA"u8;

    /// <summary>"TPCH" - the first thing after the stream opens.</summary>
    public static ReadOnlySpan<byte> Hello => "TPCH"u8;

    /// <summary>"TPCP" - the code, when that is how the car is reached.</summary>
    public static ReadOnlySpan<byte> Pin => "TPCP"u8;

    // --- building ------------------------------------------------------

    /// <summary>A string made safe to put on the wire: at most 65535 bytes, UTF-8.</summary>
    public static byte[] Str16(string text)
    {
        // The whole string is encoded before its length is checked, and anything past 65535 bytes
        // is cut off by byte count so the two-byte prefix can always hold the length.
        var buf = Encoding.UTF8.GetBytes(text);
        if (buf.Length > ushort.MaxValue) buf = buf[..ushort.MaxValue];
        // The layout is a big-endian ushort length followed by the bytes, so "abc" becomes 00 03
        // 61 62 63, five bytes in all.
        var outBytes = new byte[2 + buf.Length];
        BinaryPrimitives.WriteUInt16BigEndian(outBytes, (ushort)buf.Length);
        buf.CopyTo(outBytes, 2);
        return outBytes;
    }

    /// <summary>One frame: type, payload length, payload - all big-endian.</summary>
    public static byte[] Frame(byte type, ReadOnlySpan<byte> data)
    {
        // The header is five bytes: the type at offset 0 and the payload length as a big-endian
        // uint32 at offsets 1-4. A Ping's 8-byte mark gives a 13-byte frame whose length field
        // reads 8.
        var outBytes = new byte[5 + data.Length];
        outBytes[0] = type;
        BinaryPrimitives.WriteUInt32BigEndian(outBytes.AsSpan(1), (uint)data.Length);
        data.CopyTo(outBytes.AsSpan(5));
        return outBytes;
    }

    /// <summary>The picture's size, which has to arrive before the first picture does.</summary>
    public static byte[] VideoFormatFrame(int width, int height)
    {
        // The payload is five bytes: the VideoFormat value first, then width and height as
        // big-endian ushorts. The casts keep only the low 16 bits, so 1920 by 720 goes out as 07
        // 80 02 D0 inside a 10-byte frame.
        Span<byte> body = stackalloc byte[5];
        body[0] = VideoFormat;
        BinaryPrimitives.WriteUInt16BigEndian(body[1..], (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(body[3..], (ushort)height);
        return Frame(VideoFormat, body);
    }

    /// <summary>One compressed picture, its flags, and when it was sent.</summary>
    public static byte[] VideoFrame(byte flags, ulong micros, ReadOnlySpan<byte> annexB)
    {
        // This writes the frame header itself instead of calling Frame, so the picture bytes are
        // copied only once. The length field also counts the flags byte and the 8-byte time, so a
        // 100-byte picture gives a length of 109 and a 114-byte array.
        var outBytes = new byte[5 + 1 + 8 + annexB.Length];
        outBytes[0] = Video;
        BinaryPrimitives.WriteUInt32BigEndian(outBytes.AsSpan(1), (uint)(1 + 8 + annexB.Length));
        outBytes[5] = flags;
        // The time occupies offsets 6-13, and the picture starts at offset 14.
        BinaryPrimitives.WriteUInt64BigEndian(outBytes.AsSpan(6), micros);
        annexB.CopyTo(outBytes.AsSpan(14));
        return outBytes;
    }

    /// <summary>The sound's shape, which has to arrive before the first sound does.</summary>
    public static byte[] AudioFormatFrame(int sampleRate, int channels)
    {
        // The payload is six bytes: the codec byte, the sample rate as a big-endian uint32, and
        // the channel count cut to one byte. At 48000 Hz in stereo this is 01 00 00 BB 80 02.
        Span<byte> body = stackalloc byte[6];
        body[0] = CodecPcmS16;
        BinaryPrimitives.WriteUInt32BigEndian(body[1..], (uint)sampleRate);
        body[5] = (byte)channels;
        return Frame(AudioFormat, body);
    }

    /// <summary>The sender's mark.</summary>
    public static byte[] PingFrame(ulong mark)
    {
        // The mark is written as 8 big-endian bytes, and the Pong carries this same mark back to
        // the sender.
        Span<byte> body = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(body, mark);
        return Frame(Ping, body);
    }

    /// <summary>A line of writing for the far screen.</summary>
    public static byte[] NoticeFrame(byte kind, string text)
    {
        // The payload is the kind byte followed by the Str16 text, so kind 0 with "Hi" gives 00 00
        // 02 48 69 inside a 10-byte frame.
        var msg = Str16(text);
        var outBytes = new byte[1 + msg.Length];
        outBytes[0] = kind;
        msg.CopyTo(outBytes, 1);
        return Frame(Notice, outBytes);
    }

    /// <summary>A box off, with the reason in words.</summary>
    public static byte[] ByeFrame(string reason)
    {
        // The whole payload is the Str16 reason, with no kind byte in front of it.
        return Frame(Bye, Str16(reason));
    }

    // --- hello-back ----------------------------------------------------

    /// <summary>The questioning datagram: "TPCQ" then version 1.</summary>
    public static byte[] QueryPacket()
    {
        // The packet is five bytes: the four magic bytes at 0-3 and the version at index 4.
        var outBytes = new byte[5];
        var i = 0;
        Query.CopyTo(outBytes.AsSpan(i, Query.Length));
        i += Query.Length;
        outBytes[i] = Version;
        return outBytes;
    }

    /// <summary>
    /// Read an answer datagram. Null means the bytes are not one - and a car
    /// hears everything on the network, so that is ordinary, not an error.
    /// </summary>
    public static (int Port, string Name, string Id)? ParseAnswer(ReadOnlySpan<byte> packet)
    {
        try
        {
            // Nine bytes is the smallest readable answer: the magic, one byte at index 4 that is
            // stepped over, the port, the name length and the id length, with both strings empty.
            // Anything shorter, or with other magic, is not an answer.
            if (packet.Length < 4 + 1 + 2 + 1 + 1 || !packet[..4].SequenceEqual(Answer)) return null;
            // The port is read big-endian from offsets 5-6.
            var port = BinaryPrimitives.ReadUInt16BigEndian(packet[5..]);
            var i = 7;
            // Each string has a one-byte length in front of it, so a name or id holds at most 255
            // bytes. With a 3-byte name, the name occupies offsets 8-10 and the id length is read
            // at offset 11.
            var nameLength = packet[i++];
            var name = Encoding.UTF8.GetString(packet.Slice(i, nameLength));
            i += nameLength;
            var idLength = packet[i++];
            var id = Encoding.UTF8.GetString(packet.Slice(i, idLength));
            // A port of zero counts as no answer at all.
            return port == 0 ? null : (port, name, id);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Slice throws this when a length byte claims more bytes than the packet has left.
            return null;
        }
        catch (IndexOutOfRangeException)
        {
            // The indexer throws this when the packet ends before the id length byte.
            return null;
        }
    }

    /// <summary>The first frame to send on a new stream: what you are, who you are, and the token if you have one.</summary>
    public static byte[] HelloPacket(byte system, string computerName, string computerId, string token)
    {
        // The layout is the magic, the version, the system byte, then name, id and token as Str16
        // strings. There is no type or length header, so a reader has to take the fields in
        // exactly this order.
        var outBytes = new List<byte>();
        foreach (var b in Hello) outBytes.Add(b);
        outBytes.Add(Version);
        outBytes.Add(system);
        outBytes.AddRange(Str16(computerName));
        outBytes.AddRange(Str16(computerId));
        outBytes.AddRange(Str16(token));
        return [.. outBytes];
    }

    /// <summary>The code, as a reach's frame.</summary>
    public static byte[] PinPacket(string code)
    {
        // The packet is the magic followed directly by the Str16 code, so a four-digit code gives
        // 4 + 2 + 4 = 10 bytes.
        var body = Str16(code);
        var outBytes = new byte[Pin.Length + body.Length];
        var i = 0;
        Pin.CopyTo(outBytes.AsSpan(i, Pin.Length));
        i += Pin.Length;
        body.CopyTo(outBytes.AsSpan(i));
        return outBytes;
    }
}
