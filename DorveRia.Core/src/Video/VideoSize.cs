/*
 * Sizes and bitrates for the outgoing stream. Fit caps the box at 1920x1080, or at 1080x1920 when
 * the box is taller than wide, and never enlarges the source.
 */
namespace DorveRia.Core.Video;

public static class VideoSize
{
    // Output ceiling is 1080p; the bounds swap for portrait areas.
    public const int MaxWidth = 1920;
    public const int MaxHeight = 1080;

    /// <summary>Fit the source inside the requested box without upscaling, rounded down to multiples of 8.</summary>
    public static (int Width, int Height) Fit(int sourceWidth, int sourceHeight, int areaWidth, int areaHeight)
    {
        // A floor of 16 keeps the scale divisions finite when a size is zero or negative.
        sourceWidth = Math.Max(sourceWidth, 16);
        sourceHeight = Math.Max(sourceHeight, 16);
        var landscape = areaWidth >= areaHeight;
        var boxW = Math.Min(Math.Max(areaWidth, 16), landscape ? MaxWidth : MaxHeight);
        var boxH = Math.Min(Math.Max(areaHeight, 16), landscape ? MaxHeight : MaxWidth);
        var scale = Math.Min(1.0, Math.Min(boxW / (double)sourceWidth, boxH / (double)sourceHeight));
        // Example: 1366x768 fitted into 1000x600 gives a scale of 0.732, so the sides become 1000
        // and 562.2, and 562.2 rounds down to 560.
        var w = Math.Max(16, (int)Math.Floor(sourceWidth * scale / 8) * 8);
        var h = Math.Max(16, (int)Math.Floor(sourceHeight * scale / 8) * 8);
        return (w, h);
    }

    // Bits per second for a quality name; anything unknown gets the 6 Mbps default.
    public static int Bitrate(string quality) => quality switch
    {
        "low" => 3_000_000,
        "high" => 10_000_000,
        _ => 6_000_000,
    };
}
