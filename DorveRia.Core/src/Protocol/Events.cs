/*
 * Decodes controller messages into typed event records. Parse picks a record from the message type
 * byte and reads big-endian fields from the payload. An unknown type, a payload shorter than its
 * type needs, or an out-of-range read gives null rather than an exception. The enums hold the wire
 * values for touch actions and modifier bits.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorveRia.Core.Protocol;

/// <summary>
/// Parse casts the first touch byte without checking it, so bytes above 3 give unnamed values.
/// </summary>
public enum TouchAction : byte { Down = 0, Up = 1, Move = 2, Cancel = 3 }

/// <summary>
/// These bits combine. Parse masks the key modifier byte with 0x0F, so only these four bits are
/// kept.
/// </summary>
[Flags]
public enum KeyMods : byte
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
    Cmd = 8
}

/// <summary>Events sent from the controller to the car.</summary>
public abstract record CarEvent
{
    public static CarEvent? Parse(byte type, ReadOnlySpan<byte> data)
    {
        try
        {
            // Bytes past the fields each type reads are ignored. Bye carries a 16-bit length
            // followed by UTF-8 text, cut to the bytes present, so 00 09 68 69 gives "hi".
            return type switch
            {
                Wire.Touch when data.Length >= 10 => new TouchEvent(
                    (TouchAction)data[0], data[1],
                    BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
                    BinaryPrimitives.ReadUInt16BigEndian(data[4..]),
                    BinaryPrimitives.ReadUInt16BigEndian(data[6..]),
                    BinaryPrimitives.ReadUInt16BigEndian(data[8..])),
                Wire.Key when data.Length >= 4 => new KeyEvent(
                    data[0] == 0, BinaryPrimitives.ReadUInt16BigEndian(data[1..]), (KeyMods)(data[3] & 0x0F)),
                Wire.Text => new TextEvent(Encoding.UTF8.GetString(data)),
                Wire.Scroll when data.Length >= 8 => new ScrollEvent(
                    BinaryPrimitives.ReadUInt16BigEndian(data),
                    BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
                    BinaryPrimitives.ReadInt16BigEndian(data[4..]),
                    BinaryPrimitives.ReadInt16BigEndian(data[6..])),
                Wire.KeyFrame => new KeyFrameRequest(),
                Wire.ViewSize when data.Length >= 6 => new ViewSizeEvent(
                    BinaryPrimitives.ReadUInt16BigEndian(data),
                    BinaryPrimitives.ReadUInt16BigEndian(data[2..]),
                    BinaryPrimitives.ReadUInt16BigEndian(data[4..])),
                Wire.Pong when data.Length >= 8 => new PongEvent(BinaryPrimitives.ReadUInt64BigEndian(data)),
                Wire.CarBye => new CarByeEvent(data.Length >= 2
                    ? Encoding.UTF8.GetString(data.Slice(2, Math.Min(data.Length - 2, BinaryPrimitives.ReadUInt16BigEndian(data))))
                    : string.Empty),
                _ => null
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
