/*
 * Holds CMTime values to pass by value to native calls, as ObjC.SendVoidTime does.
 */
using System.Runtime.InteropServices;

namespace DorveRia.App.Mac;

/// <summary>CoreMedia's CMTime, as it is laid out in memory.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct CMTime
{
    public long Value;
    public int Timescale;
    public uint Flags;
    public long Epoch;

    public const uint Valid = 1;

    /// <summary>
    /// Make(1, 30) is one thirtieth of a second, marked valid; Invalid is all zero, its flags
    /// included.
    /// </summary>
    public static CMTime Make(long value, int timescale)
    {
        return new CMTime { Value = value, Timescale = timescale, Flags = Valid, Epoch = 0 };
    }

    public static CMTime Invalid => default;
}
