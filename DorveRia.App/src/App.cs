using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using DorveRia.App.Mac;
using DorveRia.App.Ui;
using DorveRia.Core;
using DorveRia.Core.App;
using DorveRia.Core.Input;
using DorveRia.Core.Link;
using DorveRia.Core.Protocol;
using DorveRia.Core.Video;
using DorveRia.Platform;

namespace DorveRia.App;

/// <summary>What the user asked for on the command line.</summary>
internal sealed class Options
{
    public bool Demo { get; private set; }
    public bool Echo { get; private set; }
    public string? ShotFile { get; private set; }
    /// <summary>
    /// Stays 2500 when --shot-after is absent or not a whole number.
    /// </summary>
    public int ShotAfterMs { get; private set; } = 2500;
    public string? Language { get; private set; }
    /// <summary>Pretend a permission is missing: screen, input, noperm.</summary>
    public string? Pretend { get; private set; }
    /// <summary>Take part in the link without showing anything, for a given number of seconds.</summary>
    public int HeadlessSeconds { get; private set; }

    /// <summary>
    /// Arguments are checked one by one, so a repeated option keeps its last value, and unknown
    /// arguments are ignored.
    /// </summary>
    public static Options Parse(string[] args)
    {
        Options o = new();
        // A test run cannot type command-line arguments into a program a script has just started, so it can put them here.
        string? extra = Environment.GetEnvironmentVariable("GALVINEX_ARGS");
        // The variable is split on spaces, with no quoting, and added after the real arguments, so
        // its values win over repeated options.
        if (!string.IsNullOrWhiteSpace(extra)) args = [.. args, .. extra.Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        foreach (string a in args)
        {
            if (a == "--demo") o.Demo = true;
            else if (a == "--echo") o.Echo = true;
            else if (a.StartsWith("--shot=", StringComparison.Ordinal)) o.ShotFile = a[7..];
            else if (a.StartsWith("--shot-after=", StringComparison.Ordinal) && int.TryParse(a[13..], out int ms)) o.ShotAfterMs = ms;
            else if (a.StartsWith("--pretend=", StringComparison.Ordinal)) o.Pretend = a[10..];
            else if (a.StartsWith("--headless=", StringComparison.Ordinal) && int.TryParse(a[11..], out int secs)) o.HeadlessSeconds = secs;
            else if (a is "--language=ru" or "--language=en" or "--language=ro" or "--language=uk") o.Language = a[11..];
        }
        // Setting GALVINEX_FAKE_MAC to "1" keeps the real parts on other systems.
        if (!OperatingSystem.IsMacOS() && Environment.GetEnvironmentVariable("GALVINEX_FAKE_MAC") != "1")
            o.Demo = true;      // there is nothing to capture, so run as the demonstration
        return o;
    }
}

/// <summary>Stands in for the Mac in the demonstration: it only writes down what it would do.</summary>
internal sealed class NoPlatform(Action<string> log, bool screen = true, bool input = true) : IPlatform
{
    public string ComputerName() => "MacBook Pro (demo)";
    public bool ScreenAllowed() => screen;      // --pretend=noperm shows that screen at work
    public bool InputAllowed() => input;
    public void Ask(Permission permission) => log($"[demo ] would ask for {permission}");
    /// <summary>
    /// Returns false because no settings page is opened.
    /// </summary>
    public bool OpenSettings(Permission permission) { log($"[demo ] would open the settings page for {permission}"); return false; }
    public void Reveal(string path) => log("[demo ] would show " + path);
    public void KeepAwake(bool on) => log($"[demo ] keep awake: {on}");
    public bool Relaunch() => false;
}

/// <summary>
/// A capture watched by the crash guard. A mark is left while it starts, so a crash at startup
/// turns into "Try again", not into a program that will not open.
/// </summary>
internal sealed class GuardedCapture : IScreenCapture
{
    private readonly IScreenCapture _inner;
    private readonly CrashGuard _guard;
    private readonly string _part;
    /// <summary>
    /// Set from Start until the first Changed that is not Starting, or until Dispose; volatile so a
    /// write on one thread is seen by reads on another.
    /// </summary>
    private volatile bool _inside;

    public GuardedCapture(IScreenCapture inner, CrashGuard guard, string part)
    {
        _inner = inner;
        _guard = guard;
        _part = part;
        // The mark is cleared before this object's own Changed is raised, so listeners never see a
        // capture past starting that is still marked.
        _inner.Changed += () =>
        {
            // once the capture has got past starting, it did not take the program down
            if (_inside && _inner.State != CaptureState.Starting)
            {
                _inside = false;
                _guard.Leave(_part);
            }
            Changed?.Invoke();
        };
    }

    /// <summary>True when the last time this part started it did not come back, and the user has not tried again since.</summary>
    public bool Tripped => _guard.Tripped(_part);
    /// <summary>Take another try: forget the mark.</summary>
    public void Forgive() { _guard.Forgive(_part); Changed?.Invoke(); }

    /// <summary>
    /// While tripped, the inner state is hidden and Failed is reported, whatever the inner capture
    /// says.
    /// </summary>
    public CaptureState State => Tripped ? CaptureState.Failed : _inner.State;
    public string? Problem => Tripped ? Lang.T("В прошлый раз программа закрылась, когда включала запись экрана. Нажмите «Попробовать снова».") : _inner.Problem;
    public (int width, int height, DisplayInfo display)? Current => _inner.Current;

    /// <summary>
    /// These events pass straight to the inner capture. Only Changed is this object's own, because
    /// the mark has to be handled first.
    /// </summary>
    public event Action<int, int>? FormatChanged { add => _inner.FormatChanged += value; remove => _inner.FormatChanged -= value; }
    public event Action<EncodedFrame>? Encoded { add => _inner.Encoded += value; remove => _inner.Encoded -= value; }
    public event Action<int, int>? SoundFormat { add => _inner.SoundFormat += value; remove => _inner.SoundFormat -= value; }
    public event Action<byte[]>? Sound { add => _inner.Sound += value; remove => _inner.Sound -= value; }
    public event Action? Changed;
    public event Action<string>? Log { add => _inner.Log += value; remove => _inner.Log -= value; }

    public IReadOnlyList<DisplayInfo> Displays() => _inner.Displays();

    public void Start(CaptureRequest request)
    {
        if (Tripped) return;                // a capture that just crashed the program needs a button pressed, not another try
        // The mark is written before the inner capture starts. If the process dies inside Start,
        // the mark survives and Tripped reports it at the next launch.
        _inside = true;
        _guard.Enter(_part);
        _inner.Start(request);
    }
    public void Stop() => _inner.Stop();
    public void RequestKeyFrame() => _inner.RequestKeyFrame();
    public void SetBitrate(int bitsPerSecond) => _inner.SetBitrate(bitsPerSecond);

    public void Dispose()
    {
        _inner.Dispose();
        // Leave is called only while still inside, so a capture that already got past starting is
        // not left twice here.
        if (_inside) _guard.Leave(_part);   // an ordinary exit is not a crash
    }
}

/// <summary>The parts of the program, built once from the operating system and handed to the window.</summary>
internal sealed class Parts
{
    public required Log Log { get; init; }
    public required Settings Settings { get; init; }
    public required CrashGuard Guard { get; init; }
    public required IScreenCapture Capture { get; init; }
    public required IInput Input { get; init; }
    public required IPlatform Platform { get; init; }
    public required Mirror Mirror { get; init; }
    public required bool Demo { get; init; }

    /// <summary>
    /// The same key is given to the crash guard in Compose, to GuardedCapture and to Shutdown.
    /// </summary>
    public const string CapturePart = "capture";
}

internal sealed class App : Application
{
    /// <summary>Shared with the part that writes the log file.</summary>
    public static Log Log { get; set; } = new(null);

    /// <summary>
    /// Null until the desktop lifetime has composed the parts; Shutdown does nothing before that.
    /// </summary>
    private Parts? _parts;
    /// <summary>
    /// Both ShutdownRequested and Exit call Shutdown, and this flag makes the second call return at
    /// once.
    /// </summary>
    private bool _down;

    public override void Initialize()
    {
        Name = "DorveRia";
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;     // one light in the cockpit
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
        {
            // The parts are built before the window, which takes them in its constructor.
            _parts = Compose();
            MainWindow window = new(_parts);
            life.MainWindow = window;
            life.ShutdownRequested += (_, _) => Shutdown();
            life.Exit += (_, _) => Shutdown();
            // The window's Begin runs only once it has opened; a screenshot, if one was asked for,
            // is scheduled after it.
            window.Opened += (_, _) => { window.Begin(); AfterOpening(window); };
        }
        base.OnFrameworkInitializationCompleted();
    }

    internal static Parts Compose()
    {
        Log log = Log;
        Options asked = Program.Asked;
        bool demo = asked.Demo;
        // A demo passes no settings path unless GALVINEX_DATA_DIR is set, so it does not use the
        // settings file.
        Settings settings = new((demo && Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR") is null) ? null : AppPaths.SettingsFile, log.Write);
        // A demo uses its own folder under the temp path, named by process id (for example
        // "dorveria-demo-4242"), and watches no parts. A real run watches the capture part.
        CrashGuard guard = new(demo ? Path.Combine(Path.GetTempPath(), "dorveria-demo-" + Environment.ProcessId) : AppPaths.Data, log.Write, demo ? Array.Empty<string>() : new[] { Parts.CapturePart });

        IScreenCapture capture;
        IInput input;
        IPlatform platform;
        if (demo)
        {
            capture = new Demo.FfmpegCapture();
            input = new Demo.LoggingInput(log.Write);
            // Only "noperm" turns both permissions off; any other --pretend value leaves both
            // allowed here.
            platform = new NoPlatform(log.Write, screen: asked.Pretend != "noperm", input: asked.Pretend != "noperm");
        }
        else
        {
            Guarded.Log = log.Write;
            ObjC.LogUncaughtExceptions(log.Write);
            // Only the real capture is wrapped; the demo capture has no crash guard.
            capture = new GuardedCapture(new MacScreenCapture(), guard, Parts.CapturePart);
            input = new MacInput(log.Write);
            platform = new MacPlatform(log.Write);
        }
        // For the wrapped capture, this subscribes straight to the inner capture's Log event.
        capture.Log += log.Write;

        Me me = new(platform.ComputerName(), settings.ComputerId, Wire.SystemMac);
        log.Write($"[start] this computer is \"{me.ComputerName}\" ({me.ComputerId}) for the car");

        Mirror mirror = new(settings, capture, input, me, log.Write);
        return new Parts { Log = log, Settings = settings, Guard = guard, Capture = capture, Input = input, Platform = platform, Mirror = mirror, Demo = demo };
    }

    private static void AfterOpening(MainWindow window)
    {
        Options asked = Program.Asked;
        string? shot = asked.ShotFile;
        if (shot is null) return;
        DispatcherTimer.RunOnce(() =>
        {
            try
            {
                // A scale of 2 renders at twice the client size and 192 DPI; an 800x600 window
                // gives a 1600x1200 image.
                double scale = 2;
                PixelSize size = new((int)(window.ClientSize.Width * scale), (int)(window.ClientSize.Height * scale));
                using RenderTargetBitmap bmp = new(size, new Vector(96 * scale, 96 * scale));
                bmp.Render(window);
                bmp.Save(shot);
            }
            catch (Exception ex) { Log.Write("[shot ] " + ex.GetType().Name + ": " + ex.Message); }
            // The window closes even if the shot failed. With ShutdownMode.OnMainWindowClose, that
            // ends a screenshot run.
            window.Close();
        }, TimeSpan.FromMilliseconds(asked.ShotAfterMs));
    }

    private void Shutdown()
    {
        if (_down || _parts is null) return;
        _down = true;
        Parts parts = _parts;
        // Tell the other computer we are gone, so it does not wait out the heartbeat.
        try { Task.Run(async () => await parts.Mirror.DisposeAsync()).Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception ex) { parts.Log.Write("[stop ] " + ex.GetType().Name + ": " + ex.Message); }
        // A capture that refuses to stop must not hold the whole program open, or "Quit" does nothing at all.
        try { if (!Task.Run(parts.Capture.Dispose).Wait(TimeSpan.FromSeconds(2))) parts.Log.Write("[stop ] the capture did not stop in time; leaving it"); }
        catch (Exception ex) { parts.Log.Write("[stop ] capture: " + ex.GetBaseException().Message); }
        parts.Platform.KeepAwake(false);
        parts.Guard.Leave(Parts.CapturePart);   // Quit is not a crash: the next start should offer the capture again
    }
}

internal static class Headless
{
    /// <summary>
    /// Static, so only the first code sent in this process can be the wrong one.
    /// </summary>
    private static bool _wrongSent;

    /// <summary>Take part in the link for a given number of seconds without showing any window, so that a test can drive it.</summary>
    public static int Run(Log log, int seconds)
    {
        log.Echo = true;
        Parts parts = App.Compose();
        Mirror mirror = parts.Mirror;
        // The test types the code from the file this program wrote for it, so that it never has to read it from the screen.
        string? pinFile = Environment.GetEnvironmentVariable("GALVINEX_TEST_PIN_FILE");
        // This runs on every change. Each time the mirror asks for a code and a pin file is set, a
        // new poll starts: up to 50 tries 100 ms apart, about five seconds.
        mirror.Changed += () =>
        {
            if (mirror.State != MirrorState.AskedForCode || pinFile is null) return;
            _ = Task.Run(async () =>
            {
                for (int i = 0; i < 50; i++)        // the file follows a moment after the request
                {
                    // An empty or missing file keeps the poll going. With
                    // GALVINEX_TEST_WRONG_PIN_FIRST set to "1", the first code sent is wrong, and
                    // the next request gets the real one.
                    try { if (File.Exists(pinFile)) { string pin = (await File.ReadAllTextAsync(pinFile).ConfigureAwait(false)).Trim(); if (pin.Length > 0) { log.Write("[test ] typing the code from the pin file"); mirror.SubmitCode(Environment.GetEnvironmentVariable("GALVINEX_TEST_WRONG_PIN_FIRST") == "1" && !_wrongSent ? Wrong(pin) : pin); break; } } }
                    catch (IOException) { /* the program is writing it */ }
                    await Task.Delay(100).ConfigureAwait(false);
                }
            });
        };
        // The lambda keeps the last state seen, so only real changes of state are logged.
        MirrorState last = default;
        mirror.Changed += () =>
        {
            MirrorState st = mirror.State;
            if (st == last) return;
            last = st;
            log.Write($"[test ] state {st}: {mirror.Detail}");
        };
        mirror.Start();
        // Blocks the calling thread for the whole run while the mirror works through its events.
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
        (double fps, double mbps, int rtt, long dropped, int w, int h) = mirror.Stats;
        log.Write($"[test ] end: state {mirror.State}, {w}x{h}, dropped {dropped}, rtt {rtt}");
        // The result of the 4-second wait is not checked; the capture is disposed next either way.
        Task.Run(async () => await mirror.DisposeAsync()).Wait(TimeSpan.FromSeconds(4));
        parts.Capture.Dispose();
        return 0;
    }

    /// <summary>
    /// Any code but "0000" becomes "0000", and "0000" becomes "1111", so the code sent always
    /// differs from the real one.
    /// </summary>
    private static string Wrong(string pin) { _wrongSent = true; return pin == "0000" ? "1111" : "0000"; }
}

internal static class Program
{
    public const string Version = "1.0";
    /// <summary>
    /// Holds default options until Main parses the real ones; Compose reads it later.
    /// </summary>
    internal static Options Asked { get; private set; } = new();

    [STAThread]
    public static int Main(string[] args)
    {
        Asked = Options.Parse(args);
        string? system = SystemLanguage();
        // A language from the command line wins. Otherwise a demo uses "auto" and a real run uses
        // the saved setting, with the system language passed along as well.
        Lang.Init(Asked.Language ?? (Asked.Demo ? "auto" : Settings.ReadProgramLanguage(AppPaths.SettingsFile)), system);
        Log log = new(AppPaths.LogFile) { Echo = Asked.Echo };
        log.Write($"[start] DorveRia {Version} for Mac on {System.Runtime.InteropServices.RuntimeInformation.OSDescription}, system version {Environment.OSVersion.Version} ({System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}){(Asked.Demo ? ", demonstration" : string.Empty)}");
        log.Write($"[start] language {Lang.Code} ({Lang.Choice}, system \"{system}\")");

        AppDomain.CurrentDomain.UnhandledException += (_, e) => log.Write("[crash] " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) => { log.Write("[task ] " + e.Exception.GetBaseException().GetType().Name + ": " + e.Exception.GetBaseException().Message); e.SetObserved(); };

        // One copy only.
        FileStream? mine = null;
        // FileShare.None makes a second copy's open throw IOException, so that copy leaves. Any
        // other error is logged and the program goes on without the lock.
        if (!Asked.Demo)
        {
            // The stream is held in mine until the finally block disposes it, so the lock lasts
            // the whole run.
            try { mine = new FileStream(Path.Combine(AppPaths.Data, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { log.Write("[start] another copy is already running; leaving"); return 0; }
            catch (Exception ex) { log.Write("[start] could not check for another copy: " + ex.Message); }
        }
        try
        {
            App.Log = log;
            // A headless run returns before Avalonia is started, so no window is created.
            if (Asked.HeadlessSeconds > 0) return Headless.Run(log, Asked.HeadlessSeconds);
            return AppBuilder.Configure<App>().UsePlatformDetect()
                .With(new MacOSPlatformOptions { ShowInDock = true })
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
        }
        catch (Exception ex)
        {
            log.Write("[crash] " + ex);
            return 1;
        }
        finally { log.Write("[stop ] the program has ended"); mine?.Dispose(); log.Dispose(); }
    }

    /// <summary>The Mac's own language, used when the program has no language of its own yet.</summary>
    private static string? SystemLanguage()
    {
        // The Mac's own preference is tried first; an empty answer or an exception falls back to
        // the environment.
        if (OperatingSystem.IsMacOS() || Environment.GetEnvironmentVariable("GALVINEX_FAKE_MAC") == "1")
        {
            try { if (MacPlatform.PreferredLanguage() is { Length: > 0 } apple) return apple; }
            catch (Exception) { /* fall back to the environment */ }
        }
        string? lang = Environment.GetEnvironmentVariable("LC_ALL");
        if (string.IsNullOrEmpty(lang)) lang = Environment.GetEnvironmentVariable("LANG");
        // LC_ALL wins over LANG. "C", "POSIX" and "C.UTF-8" give null, while "en_US.UTF-8" is
        // returned as it is.
        return string.IsNullOrEmpty(lang) || lang == "C" || lang == "POSIX" || lang.StartsWith("C.", StringComparison.Ordinal) ? null : lang;
    }
}
