/*
 * Defines how far screen capture has come and the interface a capturer implements. A caller picks
 * a display from Displays, calls Start with a CaptureRequest and later calls Stop. Results arrive
 * through events: format changes, encoded frames, sound format, sound data, state changes and log
 * lines.
 */
namespace DorveRia.Core.Video;

/// <summary>
/// How far the screen capture has come.
/// </summary>
public enum CaptureState { Off, Starting, Running, NotAllowed, Failed, Idle = Off, Capturing = Running, NoPermission = NotAllowed, TurnedOff = NotAllowed, Unsupported = Failed }

/// <summary>Captures the screen and hands out encoded pictures and sound.</summary>
public interface IScreenCapture : IDisposable
{
    CaptureState State { get; }
    string? Problem { get; }
    /// <summary>The size in pixels and the display being captured, if any.</summary>
    (int width, int height, DisplayInfo display)? Current { get; }
    IReadOnlyList<DisplayInfo> Displays();
    void Start(CaptureRequest request);
    void Stop();
    void RequestKeyFrame();
    void SetBitrate(int bitsPerSecond);

    event Action<int, int>? FormatChanged;
    event Action<EncodedFrame>? Encoded;
    event Action<int, int>? SoundFormat;
    event Action<byte[]>? Sound;
    event Action? Changed;
    event Action<string>? Log;
}
