/*
 * Runs one background loop that picks a car, connects to it, and while connected streams the
 * captured screen and sound to it and turns its touches, keys, text and scrolling into Mac input.
 * Each pass of RunAsync takes a target: an explicit choice first, then the remembered car once,
 * then a discovery search. ConnectAsync does the handshake and reacts to each outcome, and
 * ShowAsync wires capture and link events together for the life of one connection. The public
 * methods only change fields under _gate, complete the pending code prompt, or release _wake so
 * that a sleeping loop re-reads its state at once. While showing, bitrate drops on congestion and
 * climbs back after quiet, and once a second Look refreshes the rates and the notice sent to the
 * car.
 */
namespace DorveRia.Core;

#pragma warning disable CS1591

using System.Net;
using DorveRia.Core.App;
using DorveRia.Core.Input;
using DorveRia.Core.Link;
using DorveRia.Core.Protocol;
using DorveRia.Core.Video;

/// <summary>
/// The whole of showing a Mac on a car: remember which car, look for it, connect with a code, show its
/// screen, bring touches the other way, and keep all of it honest about what the person can see.
///
/// It runs on its own thread and knows nothing about any particular screen, so the same code serves any
/// window that draws what it reports.
/// </summary>
public sealed class Mirror : IAsyncDisposable
{
    /// <summary>How long to wait between searches for the car, while there isn't one to show.</summary>
    public const int SearchEveryMs = 3000;

    /// <summary>How long one search waits for the cars to answer before saying where we stand.</summary>
    public const int ListenMs = 1200;

    /// <summary>
    /// Period of the connected loop's timer, in milliseconds. At 16 this is about 60 ticks a
    /// second, which drive fling inertia and the periodic checks.
    /// </summary>
    private const int TickMs = 16;

    /// <summary>
    /// Carries no argument; handlers read the properties, which take _gate, to learn what changed.
    /// </summary>
    public event Action? Changed;

    public MirrorState State { get { lock (_gate) return _state; } }
    public string CarName { get { lock (_gate) return _carName; } }
    public string Detail { get { lock (_gate) return _detail; } }
    public IReadOnlyList<FoundCar> Found { get { lock (_gate) return _found; } }

    /// <summary>True while this Mac is straight on its own network and refuses what is asked of it.</summary>
    public bool LocalNetworkRefused { get { lock (_gate) return _localNetworkRefused; } }

    /// <summary>True after a refusal while the car wants the code again — a retry, not the first question.</summary>
    public bool WrongCode { get { lock (_gate) return _wrongCode; } }

    /// <summary>Whether showing is wanted at all. Off, the app does nothing and stops talking.</summary>
    public bool Enabled { get { lock (_gate) return _enabled; } }

    /// <summary>
    /// Built without a lock from fields the loop writes. Reports -1 for round trip and 0 dropped
    /// frames while no link is open.
    /// </summary>
    public (double Fps, double VideoMbps, int RttMs, long Dropped, int Width, int Height) Stats
    {
        get
        {
            var link = _link;
            return (_fps, _mbps, link?.RoundTripMs ?? -1, link?.DroppedFrames ?? 0, _videoWidth, _videoHeight);
        }
    }

    private readonly Settings _settings;
    private readonly IScreenCapture _capture;
    private readonly IInput _input;
    private readonly Me _me;
    private readonly Action<string> _log;

    /// <summary>
    /// Serializes every call into the gestures and input objects, and guards the video size,
    /// display and slop used to map touches. Car events, the tick loop's fling and the capture's
    /// format callback all take it, so they never interleave.
    /// </summary>
    private readonly object _inputGate = new();
    /// <summary>
    /// Guards what the window reads (state, detail, car name, found list, flags) and the owner's
    /// requests (_enabled, _chosen, _declinedCar).
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Guards _bitrate and _lastCongestion, which the link's congestion reports and the tick
    /// loop's climb both change.
    /// </summary>
    private readonly object _rateGate = new();
    /// <summary>
    /// Starts at zero. Each Release lets one Sleep return early, and a release made while the loop
    /// is awake cuts its next sleep short.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0);

    private readonly Gestures _gestures;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// Set by Start. A non-null _loop is what makes later Start calls return.
    /// </summary>
    private CancellationTokenSource? _run;
    private Task? _loop;
    private bool _enabled = true;
    /// <summary>
    /// One-shot request: each RunAsync pass takes it and clears it. ConnectAsync sets it again to
    /// make the next pass retry the same car.
    /// </summary>
    private IPEndPoint? _chosen;
    /// <summary>
    /// Id that PickCar skips when choosing on its own. It is set when the code prompt is given up,
    /// and cleared by Resume or ConnectTo.
    /// </summary>
    private string? _declinedCar;
    private IReadOnlyList<FoundCar> _found = Array.Empty<FoundCar>();
    /// <summary>
    /// The pending code prompt. AskCodeAsync sets it, and SubmitCode, CancelCode, Pause and
    /// DisposeAsync complete it.
    /// </summary>
    private TaskCompletionSource<string?>? _code;

    /// <summary>
    /// Non-null only while ShowAsync runs; it is cleared before the link is disposed.
    /// </summary>
    private CarLink? _link;
    /// <summary>
    /// Used until a link supplies its own view; a ViewSizeEvent replaces it.
    /// </summary>
    private CarView _view = new(1920, 1080, 160);

    private MirrorState _state;
    private string _carName = string.Empty;
    private string _detail = string.Empty;
    private bool _localNetworkRefused;
    private bool _wrongCode;

    private int _videoWidth;
    private int _videoHeight;
    private DisplayInfo? _display;
    /// <summary>
    /// The owner's chosen rate. _bitrate is the current adapted rate in bits per second, which
    /// never rises above this value.
    /// </summary>
    private int _targetBitrate;
    private int _bitrate;
    /// <summary>
    /// Clock time in milliseconds of the last congestion report, or of the last upward step. Both
    /// the cut and the climb measure from it.
    /// </summary>
    private long _lastCongestion;
    /// <summary>
    /// Link counters and time at the previous Look, so each Look computes rates over just the last
    /// interval.
    /// </summary>
    private long _framesAtLastLook;
    private long _bytesAtLastLook;
    private long _lastLook;
    private double _fps;
    private double _mbps;
    /// <summary>
    /// Last notice text sent to the car. Empty means nothing is shown there, so the first non-empty
    /// notice is always sent.
    /// </summary>
    private string _noticeSent = string.Empty;

    public Mirror(Settings settings, IScreenCapture capture, IInput input, Me me, Action<string> log)
    {
        _settings = settings; _capture = capture; _input = input; _me = me; _log = log;
        _gestures = new Gestures(input) { ReverseScroll = settings.ReverseScroll };
    }

    /// <summary>Start the loop. Calling it again does nothing.</summary>
    public void Start()
    {
        // DisposeAsync does not clear _loop, so a disposed Mirror cannot be started again.
        if (_loop is not null) return;
        _run = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_run.Token));
    }

    /// <summary>Stop showing and say goodbye. Nothing else runs until <see cref="Resume"/>.</summary>
    public void Pause()
    {
        lock (_gate) _enabled = false;
        // Ends a pending code prompt with no code.
        _code?.TrySetResult(null);
        // ShowAsync does not read _enabled. A live connection ends only when the link raises
        // Closed, which this goodbye is meant to bring about.
        _ = _link?.ByeAsync("the owner stopped showing the screen");
        Wake();
    }

    /// <summary>Start again, and forget which car declined being chosen.</summary>
    public void Resume()
    {
        // Clearing _declinedCar lets PickCar choose automatically again a car whose code prompt
        // was given up.
        lock (_gate) { _enabled = true; _declinedCar = null; }
        Wake();
    }

    /// <summary>Show this car — the owner chose another one in the list.</summary>
    public void ConnectTo(IPEndPoint car)
    {
        lock (_gate) { _enabled = true; _chosen = car; _declinedCar = null; }
        var link = _link;
        // IPEndPoint equality compares both address and port. A link to any other endpoint gets a
        // goodbye, and the next pass then takes _chosen.
        if (link is not null && !Equals(link.Remote, car)) _ = link.ByeAsync("the owner chose another car");
        Wake();
    }

    /// <summary>Picture and sound settings changed: apply them now, or they apply when the picture restarts.</summary>
    public void ApplySettings()
    {
        // With no link, nothing is done here; ShowAsync reads Quality when the next connection
        // starts.
        if (_link is null) return;
        // Resets both the target and the current rate, discarding any congestion cut. The capture
        // then restarts with the current view.
        _targetBitrate = _bitrate = VideoSize.Bitrate(_settings.Quality);
        StartCapture();
    }

    /// <summary>The owner typed the four digits.</summary>
    public void SubmitCode(string code) => _code?.TrySetResult(code);

    /// <summary>The owner gave up on the dialog or pressed Cancel.</summary>
    public void CancelCode() => _code?.TrySetResult(null);

    public async ValueTask DisposeAsync()
    {
        var link = _link;
        if (link is not null)
        {
            // Gives the goodbye at most one second. The timeout and any failure are swallowed so
            // closing continues.
            try { await link.ByeAsync("the program is closing").WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        // The order matters: the prompt is answered, the token is cancelled, and _wake is
        // released, so the loop can leave any wait it is in. Then the loop is given up to three
        // seconds before the capture stops.
        _code?.TrySetResult(null);
        _run?.Cancel();
        Wake();
        if (_loop is not null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch (Exception) { }
        }
        _capture.Stop();
    }

    private void Wake() => _wake.Release();

    private void Set(MirrorState state, string detail, string? carName = null)
    {
        // A null carName keeps the name already shown. Changed is raised after the lock is
        // released.
        lock (_gate) { _state = state; _detail = detail; if (carName is not null) _carName = carName; }
        Changed?.Invoke();
    }

    /// <summary>Sleep, but wake the moment something happens (the owner chose a car, the program closes …).</summary>
    private async Task Sleep(int ms, CancellationToken cancel)
    {
        // Returns normally on timeout, on a Release, or on cancellation. Callers therefore check
        // the token themselves.
        try { await _wake.WaitAsync(ms, cancel).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    //
    // Everything below runs on the mirror's own thread and keeps the person informed about what is
    // actually happening.
    //

    private async Task RunAsync(CancellationToken cancel)
    {
        // The remembered car is tried directly only once per Mirror. Every later pass without a
        // choice goes through a search.
        bool triedLastDirectly = false;
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // Reads and clears _chosen in one lock, so a request made during a pass is kept
                // for the next one.
                bool enabled; IPEndPoint? chosen; lock (_gate) { enabled = _enabled; chosen = _chosen; _chosen = null; }

                if (!enabled)
                {
                    Set(MirrorState.Off, Lang.T("Показ остановлен."));
                    // Sleeps up to a minute, but Resume or ConnectTo wake it at once.
                    await Sleep(60000, cancel).ConfigureAwait(false);
                    continue;
                }

                // A car first: one at startup, so that showing the last used car is quick even before the
                // whole network has been looked over.
                IPEndPoint? target = chosen;
                // A chosen endpoint that is the remembered car, as a reconnect is, keeps its id, so
                // its token goes with the hello.
                string? targetId = chosen is not null && chosen.ToString() == _settings.LastCar.address ? _settings.LastCar.carId : null;
                if (target is null && !triedLastDirectly)
                {
                    triedLastDirectly = true;
                    var (lastId, lastAddress) = _settings.LastCar;
                    // The direct try needs AutoConnect and a remembered address that parses.
                    // Otherwise this pass falls through to the search.
                    if (_settings.AutoConnect && Discovery.ParseAddress(lastAddress ?? string.Empty, Wire.TcpPort) is { } last) { target = last; targetId = lastId; }
                }

                if (target is null)
                {
                    Set(MirrorState.Searching, Lang.T("Ищу магнитолу в сети Wi‑Fi…"));
                    var targets = new List<IPEndPoint>();
                    // Adds the remembered car's address on the UDP port as an explicit search
                    // target, alongside whatever SearchAsync asks by itself.
                    if (Discovery.ParseAddress(_settings.LastCar.address ?? string.Empty, Wire.TcpPort) is { } known)
                        targets.Add(new IPEndPoint(known.Address, Wire.UdpPort));
                    var result = await Discovery.SearchAsync(targets, ListenMs, _log, cancel, Wire.UdpPort).ConfigureAwait(false);
                    // LocalNetworkRefused is true only when no request went out and at least one
                    // send was refused.
                    lock (_gate) { _found = result.Cars; _localNetworkRefused = result.Sent == 0 && result.Refused > 0; }
                    if (result.Refused > 0 && result.Sent == 0)
                        _log($"[find ] every question was refused ({result.LastError}): «Локальная сеть» is probably not allowed");
                    Changed?.Invoke();
                    (target, targetId) = PickCar(result.Cars);
                    if (target is null)
                    {
                        Set(MirrorState.Searching, result.Cars.Count > 1 ? Lang.T("Найдено несколько магнитол: выберите свою.")
                            : result.Cars.Count == 1 ? Lang.T("Магнитола найдена. Нажмите «Показать».")
                            : Lang.T("Ищу магнитолу в сети Wi‑Fi…"));
                        await Sleep(SearchEveryMs, cancel).ConfigureAwait(false);
                        continue;
                    }
                }

                await ConnectAsync(target, targetId, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                _log("[mirror] " + e.GetType().Name + ": " + e.Message);
                Set(MirrorState.Problem, Lang.F("Ошибка: {0}", e.Message));
                await Sleep(SearchEveryMs, cancel).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Which car to show without asking: the last one used, if it is there, or the only car there is.
    /// Nobody else's car is ever shown without being chosen.
    /// </summary>
    private (IPEndPoint? car, string? id) PickCar(IReadOnlyList<FoundCar> cars)
    {
        string? declined; lock (_gate) declined = _declinedCar;
        // Example: cars A and B with A declined and last id B, and AutoConnect on, returns B. With
        // no last id, available has one car but cars has two, so no car is chosen automatically.
        var available = cars.Where(c => c.Id != declined).ToList();
        var lastId = _settings.LastCar.carId;
        var own = available.FirstOrDefault(c => c.Id == lastId);
        if (own is not null && _settings.AutoConnect) return (own.Address, own.Id);
        if (available.Count == 1 && cars.Count == 1 && _settings.AutoConnect) return (available[0].Address, available[0].Id);

        // Nothing on the network: try the typed address directly, in case multicast is cut off between
        // the devices.
        if (cars.Count == 0 && Discovery.ParseAddress(_settings.ManualAddress, Wire.TcpPort) is { } manual) return (manual, null);
        return (null, null);
    }

    /// <summary>One attempt at one car, end to end, ending in a connection or in knowing what stopped it.</summary>
    private async Task ConnectAsync(IPEndPoint target, string? carId, CancellationToken cancel)
    {
        Set(MirrorState.Connecting, Lang.F("Подключаюсь к {0}…", target.Address));

        // Without an id, as for a typed address or another car chosen, the hello carries an empty
        // token.
        var token = carId is null ? string.Empty : _settings.TokenFor(carId);
        var result = await CarLink.ConnectAsync(target, _me, token, AskCodeAsync, _log, cancel, 4000).ConfigureAwait(false);
        _log($"[link ] {target}: {result.Result} ({result.Detail})");
        // Clears the retry flag left by AskCodeAsync, whatever the outcome.
        lock (_gate) _wrongCode = false;

        switch (result.Result)
        {
            case HelloResult.Accepted when result.Link is { } link:
                // Falls back to the address text as id, so a connection made without an id is
                // remembered and its token stored under that text.
                carId ??= target.Address.ToString();
                _settings.SetToken(carId, link.Token);
                _settings.LastCar = (carId, target.ToString());
                await ShowAsync(link, cancel).ConfigureAwait(false);
                // Once showing ends, the same endpoint is queued for the next pass, unless showing
                // was stopped or another car was chosen. A reconnect then skips the search.
                lock (_gate) if (_enabled && _chosen is null) _chosen = target;
                await Sleep(800, cancel).ConfigureAwait(false);
                break;

            case HelloResult.Busy:
                Set(MirrorState.Busy, Lang.T("На магнитоле сейчас другой экран. Переключите его на магнитоле на этот Mac."));
                // Retries the same car after four seconds, giving the owner time to switch the
                // unit's screen.
                lock (_gate) if (_chosen is null) _chosen = target;
                await Sleep(4000, cancel).ConfigureAwait(false);
                break;

            case HelloResult.Refused:
                if (!string.IsNullOrEmpty(token) && carId is not null)
                {
                    // The car no longer knows this Mac. Ask again, from the start.
                    _settings.ForgetToken(carId);
                    // The token is forgotten, so the retry through _chosen sends none and
                    // the car asks for a code.
                    lock (_gate) if (_chosen is null) _chosen = target;
                    Set(MirrorState.Connecting, Lang.T("Магнитола не узнала этот Mac. Она покажет код."));
                    await Sleep(500, cancel).ConfigureAwait(false);
                }
                else
                {
                    // No token was offered, so the code itself or the car's permission was
                    // refused. Waits five seconds before the next pass.
                    Set(MirrorState.Problem, Lang.T("Магнитола отказала (код неверный или подключение не разрешено)."));
                    await Sleep(5000, cancel).ConfigureAwait(false);
                }
                break;

            case HelloResult.OldVersion:
                Set(MirrorState.Problem, Lang.T("Приложение на магнитоле другой версии. Обновите DorveRia на магнитоле и на Mac."));
                await Sleep(10000, cancel).ConfigureAwait(false);
                break;

            case HelloResult.GaveUp:
                // Keeps PickCar from choosing this car again on its own. The owner's explicit
                // choice clears it.
                lock (_gate) _declinedCar = carId;
                Set(MirrorState.Searching, Lang.T("Код не введён. Выберите магнитолу, чтобы попробовать снова."));
                await Sleep(SearchEveryMs, cancel).ConfigureAwait(false);
                break;

            default:
                // Any other result, such as no answer, is treated as the car being absent. The
                // next pass comes after a short pause.
                Set(MirrorState.Searching, Lang.F("Магнитола {0} не отвечает.", target.Address));
                await Sleep(1500, cancel).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>Wait for the four digits the window asks for, for two minutes at most.</summary>
    private async Task<string?> AskCodeAsync(bool wrongBefore, CancellationToken cancel)
    {
        // Runs continuations asynchronously, so a SubmitCode from the window does not run the
        // handshake on the caller's thread.
        var waiting = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _code = waiting;
        lock (_gate) _wrongCode = wrongBefore;
        Set(MirrorState.NeedCode, wrongBefore ? Lang.T("Код не подошёл. Введите четыре цифры с экрана магнитолы ещё раз.")
            : Lang.T("Введите четыре цифры с экрана магнитолы."));
        // Cancellation becomes a null answer. The registration is disposed when the method
        // returns.
        using var _ = cancel.Register(() => waiting.TrySetResult(null));
        // WhenAny does not throw. If the two-minute delay finishes first, whether by elapsing or
        // by being cancelled, the answer is null.
        var done = await Task.WhenAny(waiting.Task, Task.Delay(TimeSpan.FromMinutes(2), cancel)).ConfigureAwait(false);
        _code = null;
        var result = done == waiting.Task ? waiting.Task.Result : null;
        // Only a real code moves the state on. A null leaves the prompt state until ConnectAsync
        // sets the next one.
        if (result is not null) Set(MirrorState.Connecting, Lang.T("Проверяю код…"));
        return result;
    }

    /// <summary>
    /// The connected loop: what to put on the picture, what to send, what came back in, and how to notice
    /// that any of it stopped.
    /// </summary>
    private async Task ShowAsync(CarLink link, CancellationToken cancel)
    {
        var closed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Everything from here to the first tick resets per connection: view, notice, bitrate,
        // rate counters and the video size.
        _link = link; _view = link.View;
        _noticeSent = string.Empty;
        _targetBitrate = _bitrate = VideoSize.Bitrate(_settings.Quality);
        _lastCongestion = _clock.ElapsedMilliseconds;
        _fps = _mbps = 0; _framesAtLastLook = _bytesAtLastLook = 0;
        _lastLook = _clock.ElapsedMilliseconds;
        _videoWidth = _videoHeight = 0;

        // Every report asks for a key frame. The rate is cut to 70% only when more than a second
        // has passed since the previous report, with a floor of 1,500,000. Example: 8,000,000
        // becomes 5,600,000, then 3,920,000, then 2,744,000, then 1,920,800, then 1,500,000.
        // Because _lastCongestion moves on each report, reports less than a second apart cut only
        // once.
        Action congested = () =>
        {
            _capture.RequestKeyFrame();
            var now = _clock.ElapsedMilliseconds;
            lock (_rateGate)
            {
                // Wi-Fi that cannot keep up cures nothing by keeping the same quality and losing pictures: come
                // down, a little at a time, and go back up when it goes quiet.
                if (now - _lastCongestion > 1000)
                {
                    _bitrate = Math.Max(1_500_000, (int)(_bitrate * 0.7));
                    _capture.SetBitrate(_bitrate);
                    _log($"[mirror] Wi-Fi is behind: {link.DroppedFrames} pictures dropped, {_bitrate / 1000} kbit/s from now");
                }
                _lastCongestion = now;
            }
        };
        Action<int, int> formatChanged = (width, height) =>
        {
            // Width, height, display and slop change together under _inputGate, so a touch never
            // maps with half-updated values.
            lock (_inputGate)
            {
                _videoWidth = width; _videoHeight = height;
                _display = _capture.Current?.display;
                UpdateSlop();
            }
            _log($"[mirror] picture {width}×{height} of display {_display?.Id} ({_display?.Width}×{_display?.Height} pt)");
            // Tells the car the new picture size before frames of that size are interpreted.
            link.SendControl(Wire.VideoFormatFrame(width, height));
        };
        Action<EncodedFrame> encoded = frame =>
        {
            // FlagKey marks a key frame and FlagConfig marks configuration data; a key frame
            // carrying configuration gives 3.
            byte flags = (byte)((frame.Key ? Wire.FlagKey : 0) | (frame.Config ? Wire.FlagConfig : 0));
            link.SendVideo(Wire.VideoFrame(flags, frame.Micros, frame.AnnexB), frame.Key, frame.Config);
        };
        Action<int, int> soundFormat = (rate, channels) => link.SendControl(Wire.AudioFormatFrame(rate, channels));
        Action<byte[]> sound = pcm => link.SendAudio(Wire.Frame(Wire.Audio, pcm));

        // All handlers are attached before link.Start and StartCapture, so the earliest events are
        // not missed.
        link.Received += OnCarEvent;
        link.Congested += congested;
        link.Closed += reason => closed.TrySetResult(reason);
        _capture.FormatChanged += formatChanged;
        _capture.Encoded += encoded;
        _capture.SoundFormat += soundFormat;
        _capture.Sound += sound;

        try
        {
            link.Start();
            Set(MirrorState.Showing, Lang.F("Экран Mac на магнитоле «{0}».", link.CarName), link.CarName);
            _log($"[mirror] showing on \"{link.CarName}\", area {link.View.Width}×{link.View.Height} at {link.View.Dpi} dpi");
            StartCapture();
            // Asks for the input permission once if it is missing; the Look notice keeps reporting
            // it.
            if (!_input.Allowed) _input.AskOnce();

            long lastChecked = _clock.ElapsedMilliseconds;
            using var tick = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
            while (!closed.Task.IsCompleted && !cancel.IsCancellationRequested)
            {
                // Throws when cancelled. The catch below then skips the Reconnecting or Off
                // report.
                await tick.WaitForNextTickAsync(cancel).ConfigureAwait(false);
                long now = _clock.ElapsedMilliseconds;

                // The inertia that went on after the finger left the screen.
                if (_gestures.Flinging)
                    lock (_inputGate) _gestures.Tick(now);

                if (now - _lastLook >= 1000) Look(link, now);

                // Screen Recording is lost (or the system refuses the picture): try again now and then —
                // when the owner grants it, the picture comes back without asking anyone to press anything.
                if (_capture.State is CaptureState.Failed or CaptureState.NotAllowed
                    && now - lastChecked > 5000)
                { lastChecked = now; StartCapture(); }

                // Quiet for a while: climb back to the quality the owner chose.
                lock (_rateGate) if (_bitrate < _targetBitrate && now - _lastCongestion > 8000)
                {
                    // Climbs 15% per step, capped at the target. Setting _lastCongestion four
                    // seconds back makes the next step come after four more quiet seconds instead
                    // of eight. Example: 1,500,000 becomes 1,725,000, then 1,983,750.
                    _bitrate = Math.Min(_targetBitrate, (int)(_bitrate * 1.15));
                    _capture.SetBitrate(_bitrate);
                    _lastCongestion = now - 4000;
                }
            }

            string reason = closed.Task.IsCompleted ? closed.Task.Result : "the program is closing";
            bool enabled; lock (_gate) enabled = _enabled;
            // Off when showing was stopped. Otherwise the next RunAsync pass reconnects, usually
            // straight to the endpoint that ConnectAsync queued.
            Set(enabled ? MirrorState.Reconnecting : MirrorState.Off,
                enabled ? Lang.T("Связь с магнитолой прервалась. Подключаюсь снова…") : Lang.T("Показ остановлен."));
            _log("[mirror] showing ended: " + reason);
        }
        catch (OperationCanceledException) { }
        finally
        {
            link.Received -= OnCarEvent;
            link.Congested -= congested;
            _capture.FormatChanged -= formatChanged;
            _capture.Encoded -= encoded;
            _capture.SoundFormat -= soundFormat;
            _capture.Sound -= sound;
            _capture.Stop();
            // Ends any gesture in progress with the connection.
            lock (_inputGate) _gestures.Cancel(_clock.ElapsedMilliseconds);
            // Cleared before disposal, so Stats, ApplySettings and ConnectTo stop using this link.
            _link = null;
            await link.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void StartCapture()
    {
        // Copies the view once so one request uses one size. The frame rate is fixed at 30, and
        // the bitrate is the current adapted one, not the target.
        var view = _view;
        _capture.Start(new CaptureRequest(_settings.Display, view.Width, view.Height, Fps: 30, Bitrate: _bitrate,
            Sound: _settings.Sound, ShowCursor: _settings.ShowCursor));
    }

    /// <summary>Say once a second what the person can most usefully know: how it goes, and what is missing.</summary>
    private void Look(CarLink link, long now)
    {
        long frames = Interlocked.Read(ref link.SentFrames);
        long bytes = Interlocked.Read(ref link.SentBytes);
        // A floor of one millisecond keeps the division finite. Example: 30 frames and 1,500,000
        // bytes over 1.0 s give 30 fps and 12 Mbps.
        double seconds = Math.Max(0.001, (now - _lastLook) / 1000.0);
        _fps = (frames - _framesAtLastLook) / seconds;
        _mbps = (bytes - _bytesAtLastLook) * 8 / seconds / 1_000_000;
        _framesAtLastLook = frames; _bytesAtLastLook = bytes; _lastLook = now;

        // Each of these says what to do about it, because “not working” is no use to somebody in a car.
        string notice =
            _capture.State == CaptureState.NotAllowed
                ? Lang.T("На Mac нужно разрешение «Запись экрана и системного звука» для DorveRia: Системные настройки → Конфиденциальность и безопасность.")
            : _capture.State == CaptureState.Failed
                ? Lang.F("Mac не может показать экран: {0}", _capture.Problem ?? "?")
            : _capture.State == CaptureState.Starting && _noticeSent.Length > 0
                ? _noticeSent
            : !_input.Allowed
                ? Lang.T("Касания не доходят: на Mac нужно разрешение «Универсальный доступ» для DorveRia.")
            : string.Empty;

        if (notice != _noticeSent)
        {
            // Sent only when the text changes. The kind is NoticeAction with text and NoticeInfo to
            // clear the notice.
            link.SendControl(Wire.NoticeFrame(notice.Length > 0 ? Wire.NoticeAction : Wire.NoticeInfo, notice));
            _noticeSent = notice;
            if (notice.Length > 0) _log("[mirror] told the car: " + notice);
        }

        // Raised every second, so the window refreshes Stats.
        Changed?.Invoke();
    }

    /// <summary>Slop in screen points for the current zoom: a little over ten points on the car's own screen.</summary>
    private void UpdateSlop()
    {
        // Needs a known display and video size; otherwise the previous slop stays.
        if (_display is null || _videoWidth <= 0 || _videoHeight <= 0) return;
        double fit = Math.Min((double)_view.Width / _videoWidth, (double)_view.Height / _videoHeight);
        // Example: view 1280×720 at 240 dpi showing 1280×720 video gives fit 1 and carPoints 10 ×
        // 240 / 160 = 15. On a display 1440 points wide, slop is 15 × 1440 / 1280 = 16.875, within
        // the 3 to 40 clamp.
        double carPoints = 10.0 * Math.Max(_view.Dpi, 80) / 160.0 / Math.Max(fit, 0.1);
        _gestures.Slop = Math.Clamp(carPoints * _display.Width / _videoWidth, 3, 40);
    }

    /// <summary>From a position on the car's picture to a place on the Mac's screen.</summary>
    private Pt ToDesktop(int x, int y, int videoWidth, int videoHeight)
    {
        var display = _display;
        // A size carried by the event is preferred; 0 means use the stored size. With no display
        // or size, the car's coordinates pass through unchanged.
        int w = videoWidth > 0 ? videoWidth : _videoWidth, h = videoHeight > 0 ? videoHeight : _videoHeight;
        if (display is null || w <= 0 || h <= 0) return new Pt(x, y);
        // Adding 0.5 maps to the pixel's centre. Example: on 1280-wide video and a display at X 0
        // that is 1440 points wide, x 639 maps to 719.4375. x 1279 gives 1439.4375, which the next
        // step clamps to 1439, the last point on the display.
        double X = display.X + Math.Clamp((x + 0.5) / w, 0, 1) * display.Width;
        double Y = display.Y + Math.Clamp((y + 0.5) / h, 0, 1) * display.Height;
        return new Pt(Math.Min(X, display.X + display.Width - 1), Math.Min(Y, display.Y + display.Height - 1));
    }

    private void OnCarEvent(CarEvent message)
    {
        long now = _clock.ElapsedMilliseconds;
        switch (message)
        {
            case TouchEvent t:
                lock (_inputGate)
                {
                    var p = ToDesktop(t.X, t.Y, t.VideoWidth, t.VideoHeight);
                    switch (t.Action)
                    {
                        // Positions are mapped under the same lock the format callback holds, so
                        // each touch sees one consistent display.
                        case TouchAction.Down: _gestures.Down(t.Finger, p, now); break;
                        case TouchAction.Move: _gestures.Move(t.Finger, p, now); break;
                        case TouchAction.Up: _gestures.Up(t.Finger, p, now); break;
                        case TouchAction.Cancel: _gestures.Cancel(now); break;
                    }
                }
                break;

            case KeyEvent k:
                var code = KeyMap.ToMac(k.Hid);
                // HID codes with no Mac key are logged and dropped.
                if (code is { } macCode) lock (_inputGate) _input.Key(macCode, k.Down, k.Mods);
                else _log($"[input] the car sent key 0x{k.Hid:X2}, which a Mac has not");
                break;

            case TextEvent text:
                lock (_inputGate) _input.Type(text.Text);
                break;

            case ScrollEvent scroll:
                // Stops any fling first, so wheel input and inertia do not both scroll. The
                // position uses the stored video size.
                lock (_inputGate) { _gestures.StopFling(); _input.Wheel(ToDesktop(scroll.X, scroll.Y, 0, 0), scroll.Dx / 120.0, scroll.Dy / 120.0); }
                break;

            case KeyFrameRequest:
                _capture.RequestKeyFrame();
                break;

            case ViewSizeEvent size:
                _log($"[mirror] the car's area is now {size.Width}×{size.Height} at {size.Dpi} dpi");
                // Each side is kept at 16 or more, and a Dpi of 0 keeps the previous value. The
                // capture restarts at once with the new size.
                _view = new CarView(Math.Max(size.Width, 16), Math.Max(size.Height, 16), size.Dpi == 0 ? _view.Dpi : size.Dpi);
                StartCapture(); // the picture is stretched to what there is, so the encoder has to fit the area again
                break;
        }
    }
}
