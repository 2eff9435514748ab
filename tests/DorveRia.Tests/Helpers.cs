using System.Diagnostics;
using System.Net;
using DorveRia.App.Demo;
using DorveRia.Core;
using DorveRia.Core.App;
using DorveRia.Core.Link;
using DorveRia.StandInCar;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DorveRia.Tests;

static class Wait
{
    /// <summary>
    /// Checks every 50 ms and throws TimeoutException, naming what, once more than ms milliseconds
    /// have passed with the condition still false.
    /// </summary>
    public static async Task Until(Func<bool> condition, int ms = 15000, string? what = null)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > ms) throw new TimeoutException("waited in vain for " + what);
            await Task.Delay(50);
        }
    }

    public static string TempDir()
    {
        // A new GUID on each call keeps folders from different tests and runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "dorveria-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>A stand-in car on loopback, running for one test.</summary>
sealed class CarRun : IDisposable
{
    /// <summary>
    /// The car logs from its own tasks, so every read and write of this list takes its lock.
    /// </summary>
    public readonly List<string> Said = new();
    public readonly Car Car;
    private readonly CancellationTokenSource _stop = new();

    public CarRun(CarOptions? options = null)
    {
        options ??= new CarOptions();
        // Port 0 lets the system choose free ports, which the test then reads back from Car; this
        // changes the caller's options object too.
        options.UdpPort = options.TcpPort = 0;
        Car = new Car(options, line => { lock (Said) Said.Add(line); });
        // Runs in the background; Dispose cancels it through _stop.
        _ = Car.RunAsync(_stop.Token);
    }

    public IPEndPoint Tcp => new(IPAddress.Loopback, Car.TcpPort);

    public int Count(string start) { lock (Said) return Said.Count(l => l.StartsWith(start)); }

    public void Dispose() { _stop.Cancel(); Car.Dispose(); }
}

/// <summary>The program's mirror as App.Compose joins it in the demonstration, pointed at a stand-in car.</summary>
sealed class MirrorRun : IAsyncDisposable
{
    public readonly CarRun Car;
    public readonly Settings Settings;
    public readonly Mirror Mirror;
    public readonly FfmpegCapture Capture = new();
    private readonly List<string> _lines = new();

    public MirrorRun(CarOptions? options = null)
    {
        Car = new CarRun(options);
        Settings = new Settings(Path.Combine(Wait.TempDir(), "settings.txt"), Write);
        // With a last car already known, the mirror connects to this address without needing a
        // search.
        Settings.LastCar = (Car.Car.Id, Car.Tcp.ToString());
        // The search after a pause asks the car's own port; tests run one at a time.
        Environment.SetEnvironmentVariable(Discovery.ExtraTargetsVariable, "127.0.0.1:" + Car.Car.UdpPort);
        Capture.Log += Write;
        Mirror = new Mirror(Settings, Capture, new LoggingInput(Write), new Me("Test Mac", Settings.ComputerId, 2), Write);
    }

    private void Write(string line) { lock (_lines) _lines.Add(line); }

    public bool Logged(string part) { lock (_lines) return _lines.Any(l => l.Contains(part)); }

    /// <summary>Starts, types the code the car shows, and waits until the screen is shown.</summary>
    public async Task<MirrorRun> Showing()
    {
        Mirror.Start();
        await Wait.Until(() => Mirror.State == MirrorState.NeedCode && Car.Car.Code is not null, what: "the code");
        Mirror.SubmitCode(Car.Car.Code!);
        await Wait.Until(() => Mirror.State == MirrorState.Showing && Car.Car.VideoFrames > 3, what: "frames");
        return this;
    }

    public async ValueTask DisposeAsync()
    {
        // The mirror is disposed first, while the capture and the car it uses are still there.
        await Mirror.DisposeAsync();
        Capture.Dispose();
        Car.Dispose();
    }
}

/// <summary>The program itself, started the way a user starts it.</summary>
static class Program
{
    public static (int Code, string Output) Run(string runner, string arguments, Dictionary<string, string>? env = null, int timeoutMs = 60000)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "DorveRia.dll");
        // Any runner other than dotnet, such as xvfb-run, is given "-a dotnet" before the dll, so
        // it starts dotnet itself.
        var info = new ProcessStartInfo(runner, $"{(runner == "dotnet" ? "" : "-a dotnet ")}\"{dll}\" {arguments}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Each run gets an empty data folder; entries in env are set afterwards and can override
        // it.
        info.Environment["GALVINEX_DATA_DIR"] = Wait.TempDir();
        foreach (var (key, value) in env ?? new()) info.Environment[key] = value;
        using var process = Process.Start(info)!;
        // Both pipes are read at once before waiting, so a process that fills one pipe cannot
        // block on it.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // After the timeout the whole process tree is killed; the second wait then lets it finish
        // exiting before ExitCode is read.
        if (!process.WaitForExit(timeoutMs)) process.Kill(true);
        process.WaitForExit();
        return (process.ExitCode, output.Result + errors.Result);
    }
}
