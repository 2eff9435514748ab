/*
 * The screen and sound of the demonstration, where there is no Mac to record: ffmpeg (Debian's
 * package) draws a moving test picture of the size the car asked for and encodes it as H.264
 * Annex B, with an access unit delimiter before each picture; a second ffmpeg makes a tone as
 * 16-bit PCM. Each Start, key-frame request or new bitrate starts the picture's ffmpeg again,
 * which is the simplest way to get a key frame or a rate at once: a new encoder begins with one.
 * A reader whose process is no longer the running one says nothing more.
 */
using System.ComponentModel;
using System.Diagnostics;
using DorveRia.Core;
using DorveRia.Core.Video;

namespace DorveRia.App.Demo;

internal sealed class FfmpegCapture : IScreenCapture
{
    private const int SoundRate = 48000, SoundChannels = 2;

    private static readonly DisplayInfo Screen = new(1, Lang.T("Основной дисплей"), 0, 0, 1440, 900, 2880, 1800, true);

    private readonly object _gate = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private CaptureRequest? _request;
    private volatile Process? _picture, _tone;
    private ulong _lastMicros;
    private volatile CaptureState _state;
    private volatile string? _problem;

    public CaptureState State => _state;
    public string? Problem => _problem;
    public (int width, int height, DisplayInfo display)? Current { get; private set; }

    public event Action<int, int>? FormatChanged;
    public event Action<EncodedFrame>? Encoded;
    public event Action<int, int>? SoundFormat;
    public event Action<byte[]>? Sound;
    public event Action? Changed;
    public event Action<string>? Log;

    public IReadOnlyList<DisplayInfo> Displays() => [Screen];

    public void Start(CaptureRequest request)
    {
        lock (_gate)
        {
            End();
            _request = request;
        }
        SetState(CaptureState.Starting, null);
        var (width, height) = VideoSize.Fit(Screen.PixelWidth, Screen.PixelHeight, request.MaxWidth, request.MaxHeight);
        Current = (width, height, Screen);
        Say($"picture {width}×{height} at {request.Fps} fps, {request.Bitrate / 1000} kbit/s{(request.Sound ? ", with a tone" : string.Empty)}");
        FormatChanged?.Invoke(width, height);
        lock (_gate)
        {
            // Stopped or started again meanwhile.
            if (!ReferenceEquals(_request, request)) return;
            if (!StartPicture()) return;
            if (request.Sound) StartTone();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            End();
            _request = null;
        }
        SetState(CaptureState.Off, null);
    }

    public void RequestKeyFrame() => Restart(_request);

    public void SetBitrate(int bitsPerSecond)
    {
        var request = _request;
        if (request is not null && request.Bitrate != bitsPerSecond) Restart(request with { Bitrate = bitsPerSecond });
    }

    public void Dispose() => Stop();

    /// <summary>Starts the picture again with the same size, so that it begins with a key frame.</summary>
    private void Restart(CaptureRequest? request)
    {
        lock (_gate)
        {
            if (request is null || _request is null || _picture is null) return;
            _request = request;
            Kill(_picture);
            StartPicture();
        }
    }

    /// <summary>Called under the gate.</summary>
    private bool StartPicture()
    {
        var request = _request!;
        var (width, height, _) = Current!.Value;
        var fps = Math.Max(1, request.Fps);
        var bitrate = Math.Max(100_000, request.Bitrate);
        var process = Run("-re -f lavfi -i testsrc2=size=" + width + "x" + height + ":rate=" + fps
            + " -c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p -g " + fps * 2
            + " -b:v " + bitrate + " -maxrate " + bitrate + " -bufsize " + bitrate / 2
            + " -bsf:v h264_metadata=aud=insert -f h264 -");
        if (process is null) return false;
        _picture = process;
        new Thread(() => ReadPicture(process)) { IsBackground = true, Name = "demo picture" }.Start();
        return true;
    }

    /// <summary>Called under the gate.</summary>
    private void StartTone()
    {
        var process = Run("-re -f lavfi -i sine=frequency=440:sample_rate=" + SoundRate + " -ac " + SoundChannels + " -f s16le -");
        if (process is null) return;
        _tone = process;
        new Thread(() => ReadTone(process)) { IsBackground = true, Name = "demo tone" }.Start();
    }

    private Process? Run(string arguments)
    {
        var info = new ProcessStartInfo("ffmpeg", "-hide_banner -nostdin -loglevel error " + arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        try
        {
            var process = Process.Start(info)!;
            process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Say("ffmpeg: " + e.Data); };
            process.BeginErrorReadLine();
            return process;
        }
        catch (Win32Exception ex)
        {
            Say("ffmpeg could not be started: " + ex.Message);
            SetState(CaptureState.Failed, Lang.F("{0} не найден", "ffmpeg"));
            return null;
        }
    }

    /// <summary>
    /// Splits the stream into access units at each delimiter (type 9), and hands each on: its
    /// parameter sets as a configuration frame, then the picture itself.
    /// </summary>
    private void ReadPicture(Process process)
    {
        var stream = process.StandardOutput.BaseStream;
        var buffer = new List<byte>();
        var units = new List<byte[]>();
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = Read(() => stream.Read(chunk, 0, chunk.Length))) > 0)
        {
            buffer.AddRange(chunk.AsSpan(0, read));
            // Every unit but the last is whole: the next start code has come.
            var starts = StartCodes(buffer);
            for (var i = 0; i + 1 < starts.Count; i++)
            {
                var unit = buffer.GetRange(starts[i], Trimmed(buffer, starts[i + 1]) - starts[i]).ToArray();
                if (unit.Length > 0 && (unit[0] & 0x1F) == 9) { Hand(units, process); continue; }
                units.Add(unit);
            }
            if (starts.Count > 1) buffer.RemoveRange(0, starts[^1] - 3);
        }
        Hand(units, process);
        if (_picture == process && _state != CaptureState.Off)
            SetState(CaptureState.Failed, "ffmpeg stopped");
    }

    private void Hand(List<byte[]> units, Process process)
    {
        if (units.Count == 0) return;
        var configuration = units.Where(u => (u[0] & 0x1F) is 7 or 8).ToList();
        var picture = units.Where(u => (u[0] & 0x1F) is not (7 or 8)).ToList();
        units.Clear();
        if (_picture != process) return;
        var micros = (ulong)(_clock.Elapsed.Ticks / 10);
        if (micros <= _lastMicros) micros = _lastMicros + 1;
        _lastMicros = micros;
        if (_state == CaptureState.Starting) SetState(CaptureState.Running, null);
        if (configuration.Count > 0)
            Encoded?.Invoke(new EncodedFrame(H264.AnnexB(configuration), false, true, micros));
        if (picture.Count > 0)
        {
            var annexB = H264.AnnexB(picture);
            Encoded?.Invoke(new EncodedFrame(annexB, H264.IsKeyFrame(annexB), false, micros));
        }
    }

    private void ReadTone(Process process)
    {
        var stream = process.StandardOutput.BaseStream;
        // 20 ms of sound at a time.
        var chunk = new byte[SoundRate / 50 * SoundChannels * 2];
        if (_tone == process) SoundFormat?.Invoke(SoundRate, SoundChannels);
        int read;
        while ((read = Read(() => stream.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false))) > 0)
        {
            if (_tone != process) break;
            Sound?.Invoke(chunk[..read]);
        }
    }

    /// <summary>A read from a process that may be ended and let go meanwhile: then it reads nothing.</summary>
    private static int Read(Func<int> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { return 0; }
    }

    /// <summary>Where each unit begins, just after its start code.</summary>
    private static List<int> StartCodes(List<byte> data)
    {
        var starts = new List<int>();
        for (var i = 0; i + 2 < data.Count; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1) { starts.Add(i + 3); i += 2; }
        return starts;
    }

    /// <summary>The end of the unit before a start code, without the start code and its leading zero.</summary>
    private static int Trimmed(List<byte> data, int nextStart)
    {
        var end = nextStart - 3;
        while (end > 0 && data[end - 1] == 0) end--;
        return end;
    }

    /// <summary>Called under the gate.</summary>
    private void End()
    {
        if (_picture is not null) Kill(_picture);
        if (_tone is not null) Kill(_tone);
        _picture = _tone = null;
    }

    private static void Kill(Process process)
    {
        try { process.Kill(); } catch (InvalidOperationException) { /* it has already ended */ }
        process.Dispose();
    }

    private void SetState(CaptureState state, string? problem)
    {
        if (_state == state && _problem == problem) return;
        _state = state;
        _problem = problem;
        Say($"{state}{(problem is null ? string.Empty : ": " + problem)}");
        Changed?.Invoke();
    }

    private void Say(string line) => Log?.Invoke("[cap  ] " + line);
}
