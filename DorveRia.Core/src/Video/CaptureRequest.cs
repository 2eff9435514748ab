/*
 * Immutable capture settings: display, size limits, frame rate, bitrate, sound and cursor.
 */
namespace DorveRia.Core.Video;

public sealed record CaptureRequest(uint DisplayId, int MaxWidth, int MaxHeight, int Fps, int Bitrate, bool Sound, bool ShowCursor);
