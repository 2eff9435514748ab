/*
 * Records one display through ScreenCaptureKit and, when asked and supported, its system sound,
 * compresses the pictures to H.264 with a VideoToolbox session, and raises the results as events.
 * Start, Stop and Dispose post their work to a serial capture queue. There a generation counter
 * makes the capture ignore asynchronous results that arrive after a newer start or stop. Begin
 * checks permission and asks macOS for shareable content, then WithContent picks the display,
 * builds the encoder and starts the stream. Native callbacks are static and reach the live
 * instance through a static field. Pictures arrive on a frame queue that also owns the encoder
 * state, and sound arrives on a separate sound queue, where it is converted to interleaved 16-bit
 * samples.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using DorveRia.Core;
using DorveRia.Core.Video;

namespace DorveRia.App.Mac;

/// <summary>
/// Записывает экран (и звук) через ScreenCaptureKit + VideoToolbox —
/// всё то, что встроено в macOS начиная с версии 12.3 / 13.
///
/// Ничего дополнительно ставить не нужно: мы говорим с Objective-C напрямую.
/// </summary>
internal sealed partial class MacScreenCapture : IScreenCapture, IDisposable
{
    #region Libraries and constants

    /// <summary>
    /// Full framework paths are used as DllImport library names, so the loader opens the system
    /// binaries directly.
    /// </summary>
    private const string CoreMedia = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string VideoToolbox = "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox";

    /// <summary>'avc1'.</summary>
    private const uint H264Codec = 0x61766331;

    /// <summary>kCVPixelFormatType_420YpCbCr8BiPlanarVideoRange, '420v'.</summary>
    private const uint Format420v = 0x34323076;

    /// <summary>
    /// These two values are compared with the type argument of
    /// stream:didOutputSampleBuffer:ofType:, and passed as the type when outputs are added. This
    /// lets a single output object tell pictures from sound.
    /// </summary>
    private const nint ScreenOutput = 0;
    private const nint AudioOutput = 1;

    /// <summary>SCStreamError.userDeclined.</summary>
    private const int UserDeclined = -3801;

    /// <summary>kAudioFormatFlagIsFloat | kAudioFormatFlagIsNonInterleaved, 'lpcm'.</summary>
    private const uint AudioFlagFloat = 1u << 0;

    /// <summary>
    /// Checked against FormatFlags in OnSound to decide between one buffer per channel and a single
    /// interleaved buffer.
    /// </summary>
    private const uint AudioFlagNonInterleaved = 1u << 5;

    /// <summary>
    /// OnSound drops any audio sample whose FormatId differs from this value.
    /// </summary>
    private const uint LinearPcm = 0x6C70636D;

    #endregion

    #region Native

    /// <summary>
    /// Mirrors the 64-bit CoreGraphics rectangle, four doubles in order, so CGDisplayBounds can
    /// return it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CGRect
    {
        /// <summary>
        /// In CGDisplayBounds these are in points, not pixels. Describe uses them only as a
        /// fallback for the pixel size.
        /// </summary>
        public double X,
            Y,
            Width,
            Height;
    }

    [DllImport(CoreGraphics)]
    internal static extern uint CGMainDisplayID();

    [DllImport(CoreGraphics)]
    internal static extern CGRect CGDisplayBounds(uint display);

    /// <summary>
    /// Fills at most the given number of display IDs into the buffer and writes how many were
    /// stored. Displays passes a stack buffer of 16.
    /// </summary>
    [DllImport(CoreGraphics)]
    private static extern unsafe int CGGetActiveDisplayList(uint max, uint* displays, uint* count);

    /// <summary>
    /// Returns an owned display mode, so Describe must release it after reading the pixel size.
    /// </summary>
    [DllImport(CoreGraphics)]
    private static extern nint CGDisplayCopyDisplayMode(uint display);

    [DllImport(CoreGraphics)]
    private static extern nuint CGDisplayModeGetPixelWidth(nint mode);

    [DllImport(CoreGraphics)]
    private static extern nuint CGDisplayModeGetPixelHeight(nint mode);

    [DllImport(CoreGraphics)]
    private static extern void CGDisplayModeRelease(nint mode);

    [DllImport(CoreGraphics)]
    private static extern byte CGDisplayIsBuiltin(uint display);

    [DllImport(CoreGraphics)]
    internal static extern byte CGPreflightScreenCaptureAccess();

    [DllImport(CoreGraphics)]
    internal static extern byte CGRequestScreenCaptureAccess();

    [DllImport(CoreMedia)]
    private static extern nint CMSampleBufferGetImageBuffer(nint sample);

    /// <summary>
    /// Called with create = 0, so it returns zero when the sample has no attachments. FrameStatus
    /// treats that as a complete frame.
    /// </summary>
    [DllImport(CoreMedia)]
    private static extern nint CMSampleBufferGetSampleAttachmentsArray(nint sample, byte create);

    [DllImport(CoreMedia)]
    private static extern nint CMSampleBufferGetDataBuffer(nint sample);

    [DllImport(CoreMedia)]
    private static extern nint CMSampleBufferGetFormatDescription(nint sample);

    [DllImport(CoreMedia)]
    private static extern nint CMSampleBufferGetNumSamples(nint sample);

    [DllImport(CoreMedia)]
    private static extern nuint CMBlockBufferGetDataLength(nint block);

    /// <summary>
    /// Copies the possibly non-contiguous block buffer into a managed array. A non-zero result
    /// means failure and makes OnEncoded drop the frame.
    /// </summary>
    [DllImport(CoreMedia)]
    private static extern unsafe int CMBlockBufferCopyDataBytes(
        nint block,
        nuint offset,
        nuint length,
        void* destination
    );

    /// <summary>
    /// Used twice by ParameterSets. It is called once with null set and size to learn the count and
    /// the NAL length-prefix size, then once per index to read each set.
    /// </summary>
    [DllImport(CoreMedia)]
    private static extern unsafe int CMVideoFormatDescriptionGetH264ParameterSetAtIndex(
        nint description,
        nuint index,
        byte** set,
        nuint* size,
        nuint* count,
        int* nalHeaderLength
    );

    /// <summary>
    /// Field order and types must match the CoreAudio stream description exactly, because OnSound
    /// reads it through a pointer returned by CoreMedia.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioStreamBasicDescription
    {
        public double SampleRate;
        public uint FormatId;
        public uint FormatFlags;
        public uint BytesPerPacket;
        public uint FramesPerPacket;
        public uint BytesPerFrame;
        public uint ChannelsPerFrame;
        public uint BitsPerChannel;
        public uint Reserved;
    }

    [DllImport(CoreMedia)]
    private static extern unsafe AudioStreamBasicDescription* CMAudioFormatDescriptionGetStreamBasicDescription(
        nint description
    );

    /// <summary>
    /// One entry of the audio buffer list. On 64-bit it takes 16 bytes, which sets the size of the
    /// stack storage in OnSound.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioBuffer
    {
        public uint NumberChannels;
        public uint DataByteSize;
        public nint Data;
    }

    /// <summary>
    /// Fills a caller-supplied buffer list and hands back a retained block buffer that keeps the
    /// sample data alive. OnSound releases that block in its finally.
    /// </summary>
    [DllImport(CoreMedia)]
    private static extern unsafe int CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(
        nint sample,
        nuint* sizeNeeded,
        void* list,
        nuint listSize,
        nint structAllocator,
        nint memoryAllocator,
        uint flags,
        nint* blockBuffer
    );

    /// <summary>
    /// The CoreFoundation calls below are used only by FrameStatus, to read the status number from
    /// the first attachment dictionary.
    /// </summary>
    [DllImport(ObjC.CoreFoundation)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(ObjC.CoreFoundation)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(ObjC.CoreFoundation)]
    private static extern nint CFDictionaryGetValue(nint dictionary, nint key);

    /// <summary>
    /// Returns 0 when the number cannot be converted to the requested type. FrameStatus then treats
    /// the frame as complete.
    /// </summary>
    [DllImport(ObjC.CoreFoundation)]
    private static extern unsafe byte CFNumberGetValue(nint number, nint type, long* value);

    /// <summary>
    /// The callback must be an unmanaged Cdecl function matching VideoToolbox's output signature.
    /// EncoderOutput has that shape.
    /// </summary>
    [DllImport(VideoToolbox)]
    private static extern unsafe int VTCompressionSessionCreate(
        nint allocator,
        int width,
        int height,
        uint codec,
        nint encoderSpecification,
        nint sourceAttributes,
        nint dataAllocator,
        delegate* unmanaged[Cdecl]<nint, nint, int, uint, nint, void> callback,
        nint refcon,
        nint* session
    );

    [DllImport(VideoToolbox)]
    private static extern int VTSessionSetProperty(nint session, nint key, nint value);

    [DllImport(VideoToolbox)]
    private static extern int VTCompressionSessionPrepareToEncodeFrames(nint session);

    /// <summary>
    /// The frameRefcon argument carries the picture's microsecond timestamp. VideoToolbox hands it
    /// back to the output callback, which is how OnEncoded learns the time.
    /// </summary>
    [DllImport(VideoToolbox)]
    private static extern unsafe int VTCompressionSessionEncodeFrame(
        nint session,
        nint pixels,
        CMTime time,
        CMTime duration,
        nint properties,
        nint frameRefcon,
        uint* infoFlags
    );

    /// <summary>
    /// Given an invalid time, as in DropEncoder, this flushes every frame still pending before the
    /// session is invalidated.
    /// </summary>
    [DllImport(VideoToolbox)]
    private static extern int VTCompressionSessionCompleteFrames(nint session, CMTime until);

    [DllImport(VideoToolbox)]
    private static extern void VTCompressionSessionInvalidate(nint session);

    #endregion

    /// <summary>
    /// The single instance that receives static native callbacks. The constructor overwrites it, so
    /// only the most recently constructed capture gets pictures, sound and stream events.
    /// </summary>
    private static MacScreenCapture? _current;
    /// <summary>
    /// Block objects created once and reused for every start, since their functions are static and
    /// find the instance through _current.
    /// </summary>
    private static nint _contentBlock,
        _startBlock;

    /// <summary>
    /// Serial queue for Start, Stop, Dispose and content results. _frameQueue handles pictures and
    /// encoder work, and _soundQueue handles sound.
    /// </summary>
    private readonly nint _queue;
    private readonly nint _frameQueue,
        _soundQueue;
    /// <summary>
    /// The stream output and delegate object. It is created on the first start and reused by every
    /// later stream.
    /// </summary>
    private nint _output;
    /// <summary>
    /// Volatile because native callbacks on other queues read and write the state and problem text.
    /// </summary>
    private volatile CaptureState _state;
    private volatile string? _problem;
    /// <summary>
    /// Ensures the system permission prompt is requested at most once per instance. Later starts
    /// without permission only report NoPermission.
    /// </summary>
    private volatile bool _askedForPermission;
    /// <summary>
    /// Null means nothing should be captured. WithContent checks it again, because a stop may land
    /// between the content request and its answer.
    /// </summary>
    private CaptureRequest? _request;
    private nint _stream;
    /// <summary>
    /// Incremented by each Start, Stop and Dispose on the capture queue. A content result tagged
    /// with an older value is dropped.
    /// </summary>
    private int _generation;
    private nint _encoder;
    /// <summary>
    /// Retained copy of the latest picture, so RequestKeyFrame can re-encode it when the screen
    /// does not change. It is released when replaced or in DropEncoder.
    /// </summary>
    private nint _lastPixels;
    /// <summary>
    /// Last timestamp handed to the encoder, kept so timestamps strictly increase.
    /// </summary>
    private ulong _lastMicros;

    #region State

    /// <summary>
    /// Source of picture timestamps. It starts with the instance, so times count from construction
    /// rather than from each stream start.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// Fails fast with a localized message if any required framework cannot be loaded.
    /// ScreenCaptureKit itself is checked later by Available, so an old macOS can still construct
    /// the object and report Unsupported.
    /// </summary>
    public MacScreenCapture()
    {
        foreach (var framework in new[] { "CoreMedia", "CoreVideo", "CoreGraphics", "VideoToolbox" })
            if (!ObjC.LoadFramework(framework))
                throw new InvalidOperationException(Lang.F("{0} не найден", framework));

        _queue = Gcd.Queue("dorveria.capture");
        _frameQueue = Gcd.Queue("dorveria.frames");
        _soundQueue = Gcd.Queue("dorveria.sound");
        _current = this;
    }

    /// <summary>
    /// FormatChanged gives the encoded width and height. Encoded carries H.264 data. SoundFormat
    /// gives the rate and channel count before the first Sound payload of a new format. Changed
    /// follows any state or problem change, and Log receives diagnostic lines.
    /// </summary>
    public event Action<int, int>? FormatChanged;
    public event Action<EncodedFrame>? Encoded;
    public event Action<int, int>? SoundFormat;
    public event Action<byte[]>? Sound;
    public event Action? Changed;
    public event Action<string>? Log;

    public CaptureState State => _state;
    public string? Problem => _problem;

    /// <summary>Размер и дисплей текущей записи; null, пока ничто не пишется.</summary>
    private volatile Tuple<int, int, DisplayInfo>? _recording;

    /// <summary>
    /// Converts the volatile tuple into a value tuple. The field is read once, so a Stop clearing it
    /// on the capture queue meanwhile cannot leave a null between the check and the items.
    /// </summary>
    public (int width, int height, DisplayInfo display)? Current =>
        _recording is { } current ? (current.Item1, current.Item2, current.Item3) : null;
    /// <summary>
    /// One-shot flags that keep repeated encoder failures and the missing status key from flooding
    /// the log.
    /// </summary>
    private volatile bool _saidEncoderError,
        _saidNoStatus;
    /// <summary>
    /// Last announced sound format. Both are reset to 0 when a stream is built, so each new stream
    /// re-announces its format.
    /// </summary>
    private int _soundRate,
        _soundChannels;

    #endregion

    #region Diagnostics

    /// <summary>
    /// Всё, что пишется в журнал этой записи.
    /// </summary>
    private void Say(string line) => Log?.Invoke("[cap  ] " + line);

    /// <summary>
    /// Always stores both values, but logs and raises Changed only when one of them differs.
    /// Repeating a state with the same problem text is therefore silent.
    /// </summary>
    private void SetState(CaptureState state, string? problem)
    {
        var changed = _state != state || _problem != problem;
        _state = state;
        _problem = problem;
        if (changed)
        {
            Say($"{state}{(problem is null ? string.Empty : ": " + problem)}");
            Changed?.Invoke();
        }
    }

    #endregion

    #region Shared content

    /// <summary>Есть ли ScreenCaptureKit на этом компьютере.</summary>
    public static bool Available() =>
        ObjC.LoadFramework("ScreenCaptureKit") && ObjC.TryClass("SCStream") != nint.Zero && ObjC.TryClass("SCShareableContent") != nint.Zero;

    /// <summary>
    /// Returns the active displays, at most 16. If the list call fails or reports none, only the
    /// main display is returned. Any exception is logged, and whatever was collected so far is
    /// returned.
    /// </summary>
    public unsafe IReadOnlyList<DisplayInfo> Displays()
    {
        var result = new List<DisplayInfo>();
        try
        {
            var active = stackalloc uint[16];
            uint count = 0;
            // A non-zero result is an error, so the count is reset and the main-display fallback
            // below applies.
            if (CGGetActiveDisplayList(16, active, &count) != 0)
                count = 0;
            var main = CGMainDisplayID();
            if (count == 0)
            {
                active[0] = main;
                count = 1;
            }
            var extra = 0;
            for (var i = 0; i < count; i++)
            {
                // External displays are numbered from 2, so the built-in one reads as the first.
                // With one built-in display and two externals, the externals become "Дисплей 2"
                // and "Дисплей 3".
                var name = CGDisplayIsBuiltin(active[i]) != 0 ? Lang.T("Встроенный дисплей") : Lang.F("Дисплей {0}", ++extra + 1);
                result.Add(Describe(active[i], name, active[i] == main));
            }
        }
        catch (Exception ex)
        {
            Say("the list of displays: " + ex.GetType().Name + ": " + ex.Message);
        }
        return result;
    }

    /// <summary>Размер точки и размер пикселей — это разные числа на любом retina-дисплее.</summary>
    private static DisplayInfo Describe(uint id, string name, bool main)
    {
        // For a retina display the bounds might be 1512×982 points while the mode reports
        // 3024×1964 pixels. The pixel values win when the mode exists and both are positive.
        var bounds = CGDisplayBounds(id);
        var width = (int)bounds.Width;
        var height = (int)bounds.Height;
        var mode = CGDisplayCopyDisplayMode(id);
        if (mode != nint.Zero)
        {
            width = (int)CGDisplayModeGetPixelWidth(mode);
            height = (int)CGDisplayModeGetPixelHeight(mode);
            CGDisplayModeRelease(mode);
        }
        if (width <= 0 || height <= 0)
        {
            width = (int)bounds.Width;
            height = (int)bounds.Height;
        }
        return new DisplayInfo(id, name, bounds.X, bounds.Y, bounds.Width, bounds.Height, width, height, main);
    }

    #endregion

    #region Screen and sound

    /// <summary>
    /// Work happens on the capture queue in order. Bumping the generation before stopping makes any
    /// content answer still in flight for the previous start be ignored.
    /// </summary>
    public void Start(CaptureRequest request) =>
        Gcd.Async(_queue, () =>
        {
            _request = request;
            _generation++;
            StopStream("starting anew");
            Begin(_generation);
        });

    /// <summary>
    /// Clears the request and drops the stream and encoder, then reports Idle. FormatChanged is not
    /// raised, but Current becomes null.
    /// </summary>
    public void Stop() =>
        Gcd.Async(_queue, () =>
        {
            _request = null;
            _generation++;
            StopStream("stopped");
            SetState(CaptureState.Idle, null);
        });

    /// <summary>
    /// Uses a synchronous hop, so the stream and encoder are gone before Dispose returns. Failures
    /// are only logged. _current is cleared only if no newer instance has replaced it.
    /// </summary>
    public void Dispose()
    {
        try
        {
            Gcd.Sync(_queue, () =>
            {
                _request = null;
                _generation++;
                StopStream("the program is closing");
            });
        }
        catch (Exception ex)
        {
            Say("while stopping: " + ex.GetType().Name + ": " + ex.Message);
        }

        if (ReferenceEquals(_current, this))
            _current = null;
    }

    /// <summary>Проверяет разрешение на запись экрана и просит у macOS список дисплеев.</summary>
    private unsafe void Begin(int generation)
    {
        // A Stop may have run between Start and this call on the same queue.
        if (_request is null)
            return;
        if (!Available())
        {
            SetState(CaptureState.Unsupported, Lang.T("Нужна macOS 12.3 или новее."));
            return;
        }

        // Keys are looked up before the permission check so FrameStatus and the encoder setup find
        // them on any later start.
        LookUpKeys();
        // A zero result means screen capture is not allowed yet. The request call asks macOS to
        // show its prompt, and the start ends as NoPermission until the next Start.
        if (CGPreflightScreenCaptureAccess() == 0)
        {
            if (!_askedForPermission)
            {
                _askedForPermission = true;
                Say("asking for Screen Recording");
                CGRequestScreenCaptureAccess();
            }
            SetState(CaptureState.NoPermission, Lang.T("Нет разрешения «Запись экрана и системного звука»."));
            return;
        }

        SetState(CaptureState.Starting, null);
        // The block is created lazily and kept in a static field, so all instances share it. If
        // the block runtime gives nothing, capture cannot continue.
        if (_contentBlock == nint.Zero)
            _contentBlock = ObjC.MakeBlock((nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, void>)&ContentArrived, "v24@?0@8@16");
        if (_contentBlock == nint.Zero)
        {
            SetState(CaptureState.Unsupported, "no block runtime");
            return;
        }
        // The generation travels through a static field, because the completion block carries no
        // context of its own. ContentArrived reads it when the answer arrives.
        _pendingGeneration = generation;
        ObjC.SendVoid(ObjC.Class("SCShareableContent"), ObjC.Sel("getShareableContentWithCompletionHandler:"), _contentBlock);
    }

    /// <summary>Для отчёта результата в очередь записи; записи начинаются достаточно редко.</summary>
    private static int _pendingGeneration;

    /// <summary>
    /// Called by ScreenCaptureKit on a thread of its choosing. Exceptions are caught here because
    /// they cannot unwind into native code.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void ContentArrived(nint block, nint content, nint error)
    {
        try
        {
            var self = _current;
            if (self is null)
                return;
            // Both objects are retained so they stay alive while the work waits on the capture
            // queue. The finally below releases them after WithContent has run or been skipped.
            if (content != nint.Zero)
                ObjC.CFRetain(content);
            if (error != nint.Zero)
                ObjC.CFRetain(error);
            var generation = _pendingGeneration;
            Gcd.Async(
                self._queue,
                () =>
                {
                    try
                    {
                        // A Start or Stop since the request changed the generation, so the
                        // outdated answer is discarded.
                        if (generation == self._generation)
                            self.WithContent(content, error);
                    }
                    finally
                    {
                        if (content != nint.Zero)
                            ObjC.CFRelease(content);
                        if (error != nint.Zero)
                            ObjC.CFRelease(error);
                    }
                }
            );
        }
        catch (Exception ex)
        {
            Guarded.Report("content", ex);
        }
    }

    /// <summary>
    /// Runs on the capture queue. It picks the display, sizes the picture, builds the encoder on
    /// the frame queue, configures the stream and starts it. Any failure along the way ends in
    /// Unsupported or NoPermission, without a stream.
    /// </summary>
    private unsafe void WithContent(nint content, nint error)
    {
        var request = _request;
        if (request is null)
            return;
        if (content == nint.Zero)
        {
            // A missing error object gives code 0, which is reported as Unsupported.
            var code = error == nint.Zero ? 0 : (int)ObjC.SendInt(error, ObjC.Sel("code"));
            Say("no shareable content: " + ObjC.ErrorText(error));
            if (code == UserDeclined)
                SetState(CaptureState.NoPermission, Lang.T("Нет разрешения «Запись экрана и системного звука»."));
            else
                SetState(CaptureState.Unsupported, ObjC.ErrorText(error));
            return;
        }

        // DisplayId 0 means the main display.
        var requested = request.DisplayId == 0 ? CGMainDisplayID() : request.DisplayId;
        var displays = ObjC.Send(content, ObjC.Sel("displays"));
        nint picked = nint.Zero,
            primary = nint.Zero,
            first = nint.Zero;
        var mainId = CGMainDisplayID();
        // Records the requested, main and first display in one pass. The choice falls back in that
        // order, so a disconnected requested display silently becomes the main one.
        for (var i = 0; i < ObjC.Count(displays); i++)
        {
            var display = ObjC.At(displays, i);
            var id = ObjC.SendUInt32Result(display, ObjC.Sel("displayID"));
            if (first == nint.Zero)
                first = display;
            if (id == requested)
                picked = display;
            if (id == mainId)
                primary = display;
        }
        if (picked == nint.Zero)
            picked = primary != nint.Zero ? primary : first;
        if (picked == nint.Zero)
        {
            SetState(CaptureState.Unsupported, Lang.T("macOS не дала ни одного дисплея."));
            return;
        }

        var pickedId = ObjC.SendUInt32Result(picked, ObjC.Sel("displayID"));
        var info = Describe(pickedId, pickedId == mainId ? Lang.T("Основной дисплей") : Lang.T("Дисплей"), pickedId == mainId);
        // Scales the pixel size into the request's limits. The result is used both for the encoder
        // and for the stream's width and height, so ScreenCaptureKit delivers frames already at
        // encoder size.
        var size = VideoSize.Fit(info.PixelWidth, info.PixelHeight, request.MaxWidth, request.MaxHeight);
        var width = size.Width;
        var height = size.Height;
        Say($"display {pickedId}: {info.Width}×{info.Height} pt, {info.PixelWidth}×{info.PixelHeight} px → picture {width}×{height}");

        string? failure = null;
        // The encoder is built synchronously on the frame queue because every other encoder access
        // happens there. On failure, nothing about the new format is published.
        Gcd.Sync(_frameQueue, () => failure = MakeEncoder(width, height, request.Fps, request.Bitrate));
        if (failure is not null)
        {
            SetState(CaptureState.Unsupported, failure);
            return;
        }

        // Current and FormatChanged are published before the stream starts, so listeners know the
        // size before the first encoded frame.
        _recording = Tuple.Create(width, height, info);
        FormatChanged?.Invoke(width, height);

        var filter = ObjC.Send(
            ObjC.Alloc("SCContentFilter"),
            ObjC.Sel("initWithDisplay:excludingWindows:"),
            picked,
            ObjC.Array()
        );
        var configuration = ObjC.New(ObjC.Class("SCStreamConfiguration"));
        ObjC.SendVoidSize(configuration, ObjC.Sel("setWidth:"), (nuint)width);
        ObjC.SendVoidSize(configuration, ObjC.Sel("setHeight:"), (nuint)height);
        // The rate is clamped to 5..60 frames per second. A request of 120 becomes a minimum
        // interval of 1/60 s, and 2 becomes 1/5 s.
        ObjC.SendVoidTime(
            configuration,
            ObjC.Sel("setMinimumFrameInterval:"),
            CMTime.Make(1, Math.Clamp(request.Fps, 5, 60))
        );
        ObjC.SendVoidUInt32(configuration, ObjC.Sel("setPixelFormat:"), Format420v);
        ObjC.SendVoidBool(configuration, ObjC.Sel("setShowsCursor:"), (byte)(request.ShowCursor ? 1 : 0));
        ObjC.SendVoidInt(configuration, ObjC.Sel("setQueueDepth:"), 6);
        // Sound is configured only if the configuration object answers setCapturesAudio:.
        // Otherwise the stream is video only and a log line explains why.
        var withSound = request.Sound && ObjC.RespondsTo(configuration, "setCapturesAudio:");
        if (withSound)
        {
            ObjC.SendVoidBool(configuration, ObjC.Sel("setCapturesAudio:"), 1);
            ObjC.SendVoidInt(configuration, ObjC.Sel("setSampleRate:"), 48000);
            ObjC.SendVoidInt(configuration, ObjC.Sel("setChannelCount:"), 2);
            // Keeps this program's own audio out of the captured sound.
            ObjC.SendVoidBool(configuration, ObjC.Sel("setExcludesCurrentProcessAudio:"), 1);
        }
        else if (request.Sound)
            Say("this macOS cannot capture sound (needs macOS 13)");

        if (_output == nint.Zero)
            _output = ObjC.New(OutputClass());

        var stream = ObjC.Send(
            ObjC.Alloc("SCStream"),
            ObjC.Sel("initWithFilter:configuration:delegate:"),
            filter,
            configuration,
            _output
        );
        // The stream keeps what it needs from the filter and configuration, so the local
        // references are released whether or not the stream was made.
        ObjC.CFRelease(filter);
        ObjC.CFRelease(configuration);
        if (stream == nint.Zero)
        {
            SetState(CaptureState.Unsupported, "SCStream was not made");
            return;
        }

        var failed = nint.Zero;
        // Failing to add the screen output aborts the start and releases the stream. Failing to
        // add the sound output below only loses sound.
        if (ObjC.SendAddOutput(stream, ObjC.Sel("addStreamOutput:type:sampleHandlerQueue:error:"), _output, ScreenOutput, _frameQueue, &failed) == 0)
        {
            SetState(CaptureState.Unsupported, ObjC.ErrorText(failed));
            ObjC.CFRelease(stream);
            return;
        }
        if (withSound)
        {
            failed = nint.Zero;
            if (ObjC.SendAddOutput(stream, ObjC.Sel("addStreamOutput:type:sampleHandlerQueue:error:"), _output, AudioOutput, _soundQueue, &failed) == 0)
                Say("no sound: " + ObjC.ErrorText(failed));
        }

        // The stream is recorded before starting, so StopStream can stop it even if the start
        // completion has not arrived yet.
        _stream = stream;
        _soundRate = _soundChannels = 0;
        if (_startBlock == nint.Zero)
            _startBlock = ObjC.MakeBlock((nint)(delegate* unmanaged[Cdecl]<nint, nint, void>)&Started, "v16@?0@8");
        ObjC.SendVoid(stream, ObjC.Sel("startCaptureWithCompletionHandler:"), _startBlock);
    }

    /// <summary>
    /// Start completion. Success is only logged, since the move to Capturing happens when the first
    /// usable picture reaches OnPicture.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void Started(nint block, nint error)
    {
        try
        {
            var self = _current;
            if (self is null)
                return;
            if (error == nint.Zero)
            {
                self.Say("the stream has started");
                return;
            }
            var code = (int)ObjC.SendInt(error, ObjC.Sel("code"));
            var text = ObjC.ErrorText(error);
            self.Say("the stream did not start: " + text);
            // A refusal by the user maps to NoPermission with the localized hint. Any other error
            // becomes Unsupported with the system's text.
            self.SetState(code == UserDeclined ? CaptureState.NoPermission : CaptureState.Unsupported,
                code == UserDeclined ? Lang.T("Нет разрешения «Запись экрана и системного звука».") : text);
        }
        catch (Exception ex)
        {
            Guarded.Report("start", ex);
        }
    }

    /// <summary>Останавливает запись, если она идёт. На очереди записи.</summary>
    private void StopStream(string why)
    {
        // The field is cleared first so no later code on this queue sees a stream that is being
        // torn down.
        var stream = _stream;
        _stream = nint.Zero;
        if (stream != nint.Zero)
        {
            Say("stopping the stream (" + why + ")");
            ObjC.SendVoid(stream, ObjC.Sel("stopCaptureWithCompletionHandler:"), nint.Zero);
            ObjC.CFRelease(stream);
        }
        // The encoder lives on the frame queue, so it is dropped there synchronously before
        // Current is cleared.
        Gcd.Sync(_frameQueue, DropEncoder);
        _recording = null;
    }

    /// <summary>Выдача экрана и звука одного объекта — два разных вызова обратного вызова.</summary>
    private static unsafe nint OutputClass() =>
        ObjC.MakeClass(
            "DorveRiaStreamOutput",
            "SCStreamOutput,SCStreamDelegate",
            ("stream:didOutputSampleBuffer:ofType:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, void>)&DidOutput, "v@:@^{opaqueCMSampleBuffer=}q"),
            ("stream:didStopWithError:", (nint)(delegate* unmanaged[Cdecl]<nint, nint, nint, nint, void>)&DidStop, "v@:@@")
        );

    /// <summary>
    /// Runs on the frame or sound queue that was given when the output was added. Each call gets
    /// its own autorelease pool, so objects autoreleased during the sample are freed right away.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void DidOutput(nint self, nint sel, nint stream, nint sample, nint type)
    {
        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            var target = _current;
            if (target is null || sample == nint.Zero)
                return;
            // Pictures go to OnPicture on the frame queue, and sound goes to OnSound on the sound
            // queue.
            if (type == ScreenOutput)
                target.OnPicture(sample);
            else if (type == AudioOutput)
                target.OnSound(sample);
        }
        catch (Exception ex)
        {
            Guarded.Report("frame", ex);
        }
        finally
        {
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// ScreenCaptureKit calls this when the stream ends on its own. A user refusal becomes
    /// NoPermission, and any other cause becomes Unsupported with the system text.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void DidStop(nint self, nint sel, nint stream, nint error)
    {
        try
        {
            var target = _current;
            if (target is null)
                return;
            var text = ObjC.ErrorText(error);
            target.Say("macOS stopped the stream: " + text);
            var code = error == nint.Zero ? 0 : (int)ObjC.SendInt(error, ObjC.Sel("code"));
            target.SetState(code == UserDeclined ? CaptureState.NoPermission : CaptureState.Unsupported,
                code == UserDeclined ? Lang.T("Нет разрешения «Запись экрана и системного звука».") : Lang.F("macOS остановила запись экрана: {0}", text));
        }
        catch (Exception ex)
        {
            Guarded.Report("stop", ex);
        }
    }

    /// <summary>Состояние кадра — number в SCStreamFrameInfoStatus; 0 complete, 1 idle, 4 started.</summary>
    private unsafe long FrameStatus(nint sample)
    {
        // Without the status key every picture counts as complete, and the log notes this once.
        if (_kStatus == nint.Zero)
        {
            if (!_saidNoStatus)
            {
                _saidNoStatus = true;
                Say("SCStreamFrameInfoStatus is not known; every picture with pixels is taken");
            }
            return 0;
        }
        var attachments = CMSampleBufferGetSampleAttachmentsArray(sample, 0);
        if (attachments == nint.Zero || CFArrayGetCount(attachments) < 1)
            return 0;
        var first = CFArrayGetValueAtIndex(attachments, 0);
        if (first == nint.Zero)
            return 0;
        var value = CFDictionaryGetValue(first, _kStatus);
        if (value == nint.Zero)
            return 0;
        // CoreFoundation's identifier for a signed 64-bit number. The status is read into a long.
        const int kCFNumberSInt64Type = 4;
        long status = 0;
        return CFNumberGetValue(value, kCFNumberSInt64Type, &status) == 0 ? 0 : status;
    }

    #endregion

    #region Encoding (H.264)

    /// <summary>
    /// Runs on the frame queue. Idle and other statuses carry no new content and are skipped, while
    /// complete and started pictures are encoded.
    /// </summary>
    private void OnPicture(nint sample)
    {
        // только полные кадры и первый кадр записи
        var status = FrameStatus(sample);
        if (status != 0 /* complete */ && status != 4 /* started */)
            return;
        var pixels = CMSampleBufferGetImageBuffer(sample);
        if (pixels == nint.Zero)
            return;
        // The new picture is retained before the previous one is released, so _lastPixels always
        // holds a live buffer for RequestKeyFrame.
        ObjC.CFRetain(pixels);
        if (_lastPixels != nint.Zero)
            ObjC.CFRelease(_lastPixels);
        _lastPixels = pixels;
        EncodeOnFrameQueue(pixels);
        // The first picture that passes marks the capture as really running.
        if (_state == CaptureState.Starting)
            SetState(CaptureState.Capturing, null);
    }

    /// <summary>
    /// A refused property is logged, and encoding continues with the encoder's own default.
    /// </summary>
    private void SetProperty(nint key, nint value, string what)
    {
        var failure = VTSessionSetProperty(_encoder, key, value);
        if (failure != 0)
            Say($"the encoder did not take {what} (error {failure})");
    }

    private void ApplyBitrate()
    {
        if (_encoder == nint.Zero)
            return;
        SetProperty(_kAverage, ObjC.Number(_bitrate), "the bitrate");
        // Data rate limits are given in bytes per seconds. With 4,000,000 bps, 4,000,000 / 8 =
        // 500,000 bytes, times 3 / 2 = 750,000 bytes per 1 second, so bursts may reach 1.5 times
        // the average.
        SetProperty(_kLimits, ObjC.Array(ObjC.Number(_bitrate / 8 * 3 / 2), ObjC.Number(1)), "the bitrate limit");
    }

    /// <summary>
    /// Must run on the frame queue. Replaces the encoder with a real-time H.264 one of the given
    /// size, with no reordered frames and a key frame at least every two seconds; returns the
    /// problem when VideoToolbox refuses, or null.
    /// </summary>
    private unsafe string? MakeEncoder(int width, int height, int fps, int bitrate)
    {
        DropEncoder();
        var specification = ObjC.Dictionary((_kHardware, _kTrue));
        nint session;
        var failure = VTCompressionSessionCreate(nint.Zero, width, height, H264Codec, specification, nint.Zero, nint.Zero, &EncoderOutput, nint.Zero, &session);
        if (failure != 0 || session == nint.Zero)
            return Lang.F("Кодировщик H.264 не создан (ошибка {0}).", failure);
        _encoder = session;
        _saidEncoderError = false;
        SetProperty(_kRealTime, _kTrue, "real time");
        SetProperty(_kProfile, _kMainAuto, "the profile");
        SetProperty(_kReorder, _kFalse, "no reordering");
        SetProperty(_kFrameRate, ObjC.Number(fps), "the frame rate");
        SetProperty(_kMaxKey, ObjC.Number(fps * 2), "the key frame interval");
        SetProperty(_kMaxKeyDuration, ObjC.Number(2), "the key frame duration");
        _bitrate = bitrate;
        ApplyBitrate();
        failure = VTCompressionSessionPrepareToEncodeFrames(_encoder);
        if (failure != 0)
            Say($"the encoder did not prepare (error {failure})");
        return null;
    }

    /// <summary>
    /// Must run on the frame queue. Pending frames are flushed, so their output callbacks run
    /// before the session is invalidated and released, and the held picture is let go.
    /// </summary>
    private void DropEncoder()
    {
        if (_encoder != nint.Zero)
        {
            VTCompressionSessionCompleteFrames(_encoder, CMTime.Invalid);
            VTCompressionSessionInvalidate(_encoder);
            ObjC.CFRelease(_encoder);
            _encoder = nint.Zero;
        }
        if (_lastPixels != nint.Zero)
        {
            ObjC.CFRelease(_lastPixels);
            _lastPixels = nint.Zero;
        }
    }

    /// <summary>
    /// Runs on the frame queue. Without an encoder, pictures are silently ignored.
    /// </summary>
    private unsafe void EncodeOnFrameQueue(nint pixels)
    {
        if (_encoder == nint.Zero)
            return;
        // микросекунды монотонны
        var micros = (ulong)(_clock.Elapsed.Ticks / 10);
        // Stopwatch ticks are 100 ns, so dividing by 10 gives microseconds. Two pictures read at
        // 1000 µs would get 1000 and 1001, because the encoder needs strictly increasing times.
        if (micros <= _lastMicros)
            micros = _lastMicros + 1;
        _lastMicros = micros;

        // The flag is consumed here, so exactly one encode carries the forced key frame option.
        var forceKey = _forceKey;
        _forceKey = false;
        var properties = forceKey ? ObjC.Dictionary((_kForceKey, _kTrue)) : nint.Zero;
        uint flags;
        // The duration is left invalid. The timestamp in microseconds also goes in as the frame
        // reference value, which EncoderOutput passes on to OnEncoded.
        var failure = VTCompressionSessionEncodeFrame(_encoder, pixels, CMTime.Make((long)micros, 1_000_000), CMTime.Invalid, properties, (nint)micros, &flags);
        if (failure != 0 && !_saidEncoderError)
        {
            _saidEncoderError = true;
            Say($"the encoder refused a picture (error {failure})");
        }
        _frames++;
    }

    /// <summary>
    /// Callable from any thread. The flag alone makes the next picture a key frame. The delayed job
    /// re-encodes the held picture only if no new picture has consumed the flag in the meantime.
    /// </summary>
    public void RequestKeyFrame()
    {
        _forceKey = true;
        // на неподвижном экране новых кадров нет: кодируем последний ещё раз,
        // не дожидаясь изменения экрана
        Gcd.After(
            _frameQueue,
            120,
            () =>
            {
                if (_forceKey && _lastPixels != nint.Zero)
                    EncodeOnFrameQueue(_lastPixels);
            }
        );
    }

    /// <summary>
    /// Runs on the frame queue, so it cannot race with encoding. Without an encoder, the value is
    /// only stored.
    /// </summary>
    public void SetBitrate(int bitsPerSecond) =>
        Gcd.Async(
            _frameQueue,
            () =>
            {
                _bitrate = bitsPerSecond;
                ApplyBitrate();
            }
        );

    #endregion

    #region Encoder output

    /// <summary>
    /// VideoToolbox output callback. Failed or empty results are logged once, unless VideoToolbox
    /// marked the frame as dropped, and successful ones go to OnEncoded with their microsecond
    /// timestamp.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    private static void EncoderOutput(nint refcon, nint frameRefcon, int status, uint infoFlags, nint sample)
    {
        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            var target = _current;
            if (target is null)
                return;
            if (status != 0 || sample == nint.Zero)
            {
                if ((infoFlags & 2) == 0 && !target._saidEncoderError) // FrameDropped
                {
                    target._saidEncoderError = true;
                    target.Say($"the encoder failed a picture (error {status})");
                }
                return;
            }
            target.OnEncoded(sample, (ulong)frameRefcon);
        }
        catch (Exception ex)
        {
            Guarded.Report("encoder", ex);
        }
        finally
        {
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Copies the encoded data, converts it with the NAL prefix size taken from the format
    /// description, and raises it. Buffers that are empty, larger than 16 MiB or fail to copy are
    /// dropped.
    /// </summary>
    private unsafe void OnEncoded(nint sample, ulong micros)
    {
        var block = CMSampleBufferGetDataBuffer(sample);
        if (block == nint.Zero)
            return;
        var length = (int)CMBlockBufferGetDataLength(block);
        if (length <= 0 || length > 16 * 1024 * 1024)
            return;
        var data = new byte[length];
        fixed (byte* destination = data)
            if (CMBlockBufferCopyDataBytes(block, 0, (nuint)length, destination) != 0)
                return;

        // описание даёт длину заголовка (avcC) — у кодировщика она не всегда 4
        var (sets, nalLength) = ParameterSets(CMSampleBufferGetFormatDescription(sample));
        var annexB = H264.AvccToAnnexB(data, nalLength);
        var keyFrame = H264.IsKeyFrame(annexB);
        // For a key frame with at least two parameter sets, those sets are raised first as a
        // separate frame with the same timestamp, so a receiver can start decoding there.
        if (keyFrame && sets.Count >= 2)
            Encoded?.Invoke(new EncodedFrame(H264.AnnexB(sets), false, true, micros));
        Encoded?.Invoke(new EncodedFrame(annexB, keyFrame, false, micros));
    }

    /// <summary>
    /// Returns the H.264 parameter sets, at most 8, and the length-prefix size. The size is kept at
    /// 4 unless the description reports a value from 1 to 4. A missing description or a failed
    /// first query gives no sets.
    /// </summary>
    private static unsafe (List<byte[]> sets, int nalLength) ParameterSets(nint description)
    {
        var result = new List<byte[]>();
        var nalLength = 4;
        if (description == nint.Zero)
            return (result, nalLength);
        nuint count = 0;
        int length = 4;
        if (CMVideoFormatDescriptionGetH264ParameterSetAtIndex(description, 0, null, null, &count, &length) != 0)
            return (result, nalLength);
        if (length is >= 1 and <= 4)
            nalLength = length;
        for (nuint i = 0; i < count && i < 8; i++)
        {
            byte* set;
            nuint size;
            if (CMVideoFormatDescriptionGetH264ParameterSetAtIndex(description, i, &set, &size, null, null) == 0 && set != null && size > 0)
                result.Add(new ReadOnlySpan<byte>(set, (int)size).ToArray());
        }
        return (result, nalLength);
    }

    #endregion

    #region Sound

    /// <summary>
    /// Runs on the sound queue. It accepts linear PCM as float or 16-bit integer, planar or
    /// interleaved, and emits interleaved 16-bit samples with at most two channels. Other formats
    /// are dropped.
    /// </summary>
    private unsafe void OnSound(nint sample)
    {
        var description = CMSampleBufferGetFormatDescription(sample);
        if (description == nint.Zero)
            return;
        var basic = CMAudioFormatDescriptionGetStreamBasicDescription(description);
        if (basic is null || basic->FormatId != LinearPcm)
            return;
        // The channel count is clamped to 1..8, matching the eight buffer entries reserved below.
        var channels = (int)Math.Clamp(basic->ChannelsPerFrame, 1u, 8u);
        var rate = (int)basic->SampleRate;
        var frames = (int)CMSampleBufferGetNumSamples(sample);
        if (frames <= 0 || rate <= 0)
            return;
        var isFloat = (basic->FormatFlags & AudioFlagFloat) != 0;
        var planar = (basic->FormatFlags & AudioFlagNonInterleaved) != 0;
        if (!isFloat && basic->BitsPerChannel != 16)
            return;

        // макет: int count; AudioBuffer buffers[count]
        const int maxBuffers = 8;
        // An 8-byte header holding the buffer count, padded for alignment, followed by up to eight
        // 16-byte entries: 8 + 8 × 16 = 136 bytes.
        var storage = stackalloc byte[8 + maxBuffers * sizeof(AudioBuffer)];
        nuint sizeNeeded = 0;
        nint block = nint.Zero;
        if (CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(sample, &sizeNeeded, storage, (nuint)(8 + maxBuffers * sizeof(AudioBuffer)), nint.Zero, nint.Zero, 1, &block) != 0)
            return;
        try
        {
            var buffers = (int)*(uint*)storage;
            var list = (AudioBuffer*)(storage + 8);
            var outChannels = Math.Min(channels, 2);
            // For 6 channels and 512 frames this is 512 × 2 × 2 = 2048 bytes, and only the first
            // two channels are kept.
            var output = new byte[frames * outChannels * sizeof(short)];
            fixed (byte* destination = output)
            {
                var pcm = (short*)destination;
                for (var f = 0; f < frames; f++)
                    for (var c = 0; c < outChannels; c++)
                    {
                        float value;
                        if (planar)
                        {
                            // недостающий канал повторяет первый
                            if (c >= buffers)
                            {
                                pcm[f * outChannels + c] = pcm[f * outChannels];
                                continue;
                            }
                            var part = list[c];
                            // A buffer too short for this frame drops the whole packet, and no
                            // Sound event is raised for it.
                            if (part.Data == nint.Zero || (f + 1) * (isFloat ? sizeof(float) : sizeof(short)) > part.DataByteSize)
                                return;
                            // Integer samples are scaled to -1..1 first, then back to 16 bits
                            // below. 16384 becomes 0.5, then 16383.5, which rounds to 16384, while
                            // -32768 ends as -32767.
                            value = isFloat ? *((float*)part.Data + f) : ((short*)part.Data)[f] / 32768f;
                        }
                        else
                        {
                            if (buffers < 1)
                                return;
                            var part = *list;
                            // Interleaved data is indexed with the source channel count, so with 6
                            // channels frame 2 channel 1 sits at 2 × 6 + 1 = 13.
                            var index = f * channels + c;
                            if (part.Data == nint.Zero || (index + 1) * (isFloat ? sizeof(float) : sizeof(short)) > part.DataByteSize)
                                return;
                            value = isFloat ? *((float*)part.Data + index) : ((short*)part.Data)[index] / 32768f;
                        }
                        pcm[f * outChannels + c] = (short)Math.Clamp((int)MathF.Round(value * 32767f), short.MinValue, short.MaxValue);
                    }
            }
            // The format is announced only when rate or output channel count changes, and always
            // before the first payload in that format.
            if (rate != _soundRate || outChannels != _soundChannels)
            {
                _soundRate = rate;
                _soundChannels = outChannels;
                Say($"sound: {rate} Hz, {channels} channels{(isFloat ? " (float)" : string.Empty)}{(planar ? ", planar" : string.Empty)} → {outChannels} × 16 bit");
                SoundFormat?.Invoke(rate, outChannels);
            }
            Sound?.Invoke(output);
        }
        finally
        {
            if (block != nint.Zero)
                ObjC.CFRelease(block);
        }
    }

    #endregion

    #region Constants

    private static nint _kRealTime,
        _kProfile,
        _kMainAuto,
        _kReorder,
        _kAverage,
        _kLimits,
        _kMaxKey,
        _kMaxKeyDuration,
        _kFrameRate,
        _kForceKey,
        _kHardware;
    private static nint _kStatus,
        _kTrue,
        _kFalse;
    private volatile bool _forceKey;
    private int _bitrate;
    private long _frames;

    /// <summary>Находит нужные константы CoreFoundation, VideoToolbox и ScreenCaptureKit один раз.</summary>
    private static void LookUpKeys()
    {
        if (_kRealTime != nint.Zero)
            return;
        _kTrue = ReadPointer(ObjC.CoreFoundation, "kCFBooleanTrue");
        _kFalse = ReadPointer(ObjC.CoreFoundation, "kCFBooleanFalse");
        _kRealTime = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_RealTime", "RealTime");
        _kProfile = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_ProfileLevel", "ProfileLevel");
        _kMainAuto = ObjC.Constant("VideoToolbox", "kVTProfileLevel_H264_Main_AutoLevel", "H264_Main_AutoLevel");
        _kReorder = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_AllowFrameReordering", "AllowFrameReordering");
        _kAverage = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_AverageBitRate", "AverageBitRate");
        _kLimits = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_DataRateLimits", "DataRateLimits");
        _kMaxKey = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_MaxKeyFrameInterval", "MaxKeyFrameInterval");
        _kMaxKeyDuration = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_MaxKeyFrameIntervalDuration", "MaxKeyFrameIntervalDuration");
        _kFrameRate = ObjC.Constant("VideoToolbox", "kVTCompressionPropertyKey_ExpectedFrameRate", "ExpectedFrameRate");
        _kForceKey = ObjC.Constant("VideoToolbox", "kVTEncodeFrameOptionKey_ForceKeyFrame", "ForceKeyFrame");
        _kHardware = ObjC.Constant("VideoToolbox", "kVTVideoEncoderSpecification_EnableHardwareAcceleratedVideoEncoder", "EnableHardwareAcceleratedVideoEncoder");
        _kStatus = ObjC.TryConstant("ScreenCaptureKit", "SCStreamFrameInfoStatus");
    }

    /// <summary>
    /// The exported symbol is a variable holding the constant's pointer, so its address is
    /// dereferenced. A missing library or symbol throws.
    /// </summary>
    private static nint ReadPointer(string library, string name)
    {
        if (NativeLibrary.TryLoad(library, out var handle) && NativeLibrary.TryGetExport(handle, name, out var address) && address != nint.Zero)
            return Marshal.ReadIntPtr(address);
        throw new InvalidOperationException(name + " is missing");
    }

    #endregion
}
