/*
 * Immutable description of one display: id, name, bounds, pixel size and main flag.
 */
namespace DorveRia.Core.Video;

public sealed record DisplayInfo(uint Id, string Name, double X, double Y, double Width, double Height, int PixelWidth, int PixelHeight, bool Main);
