/*
 * Converts length-prefixed H.264 samples to start-code framing and inspects framed data. Every
 * unit written here gets the 4-byte start code. UnitTypes searches for the 3-byte pattern, which
 * also matches the last three bytes of a 4-byte code. IsKeyFrame looks for type 5, an IDR slice.
 */
namespace DorveRia.Core.Video;

/// <summary>Wire helpers for H.264 video.</summary>
public static class H264
{
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    /// <summary>Convert one AVCC sample (length-prefixed NAL units) to Annex B.</summary>
    public static byte[] AvccToAnnexB(ReadOnlySpan<byte> avcc, int lengthSize = 4)
    {
        if (lengthSize is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(lengthSize));
        using var output = new MemoryStream(avcc.Length + 16);
        var offset = 0;
        while (offset + lengthSize <= avcc.Length)
        {
            var length = 0;
            // Prefixes are big-endian, so the bytes 00 00 01 2C read as 300.
            for (var i = 0; i < lengthSize; i++) length = (length << 8) | avcc[offset + i];
            offset += lengthSize;
            // A length that is zero, negative (a 4-byte prefix with its top bit set) or runs past
            // the end stops the loop and keeps the units copied so far. Trailing bytes too short
            // to hold a prefix are dropped too.
            if (length <= 0 || offset + length > avcc.Length) break;
            output.Write(StartCode);
            output.Write(avcc.Slice(offset, length));
            offset += length;
        }

        return output.ToArray();
    }

    /// <summary>Frame raw NAL units with 4-byte start codes.</summary>
    public static byte[] AnnexB(IEnumerable<byte[]> units)
    {
        using var output = new MemoryStream();
        foreach (var unit in units)
        {
            output.Write(StartCode);
            output.Write(unit);
        }

        return output.ToArray();
    }

    /// <summary>NAL unit types (low 5 bits) found at each start code.</summary>
    public static List<int> UnitTypes(ReadOnlySpan<byte> annexB)
    {
        var types = new List<int>();
        for (var i = 0; i + 3 < annexB.Length; i++)
        {
            if (annexB[i] == 0 && annexB[i + 1] == 0 && annexB[i + 2] == 1)
            {
                types.Add(annexB[i + 3] & 0x1F);
                // Together with the loop increment, the scan resumes at the type byte.
                i += 2;
            }
        }

        return types;
    }

    public static bool IsKeyFrame(ReadOnlySpan<byte> annexB) => UnitTypes(annexB).Contains(5);
}
