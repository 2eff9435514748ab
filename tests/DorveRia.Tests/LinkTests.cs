using System.Diagnostics;
using System.Net;
using DorveRia.Core;
using DorveRia.Core.Link;
using DorveRia.StandInCar;
using Xunit;

namespace DorveRia.Tests;

/// <summary>The jobs of the link, each run against the stand-in car on loopback.</summary>
public class LinkTests
{
    private static readonly Me Mac = new("Test Mac", "mac-test", 2);

    [Fact]
    public async Task Search_finds_the_car_and_where_to_connect()
    {
        using var car = new CarRun(new CarOptions { Name = "Car A" });
        // The search asks only the car's own UDP port and listens for 800 ms.
        var result = await Discovery.SearchAsync([new IPEndPoint(IPAddress.Loopback, car.Car.UdpPort)], 800, _ => { }, CancellationToken.None);
        var found = Assert.Single(result.Cars, c => c.Id == car.Car.Id);
        Assert.Equal("Car A", found.Name);
        Assert.Equal(car.Tcp, found.Address);
    }

    [Fact]
    public async Task Hello_asks_the_code_again_after_a_wrong_one_and_then_takes_the_token()
    {
        using var car = new CarRun();
        var asked = new List<bool>();
        Task<string?> Ask(bool wrongBefore, CancellationToken _)
        {
            asked.Add(wrongBefore);
            var code = car.Car.Code!;
            // The first answer is always wrong: "0000", or "1111" when the real code is "0000";
            // from the second call on the real code is given.
            return Task.FromResult<string?>(asked.Count == 1 ? (code == "0000" ? "1111" : "0000") : code);
        }
        var first = await CarLink.ConnectAsync(car.Tcp, Mac, "", Ask, _ => { }, CancellationToken.None);
        Assert.Equal(HelloResult.Accepted, first.Result);
        // The second prompt is told a wrong code came before it.
        Assert.Equal([false, true], asked);
        Assert.Equal(1280, first.Link!.View.Width);
        await first.Link.ByeAsync("test");

        var again = await CarLink.ConnectAsync(car.Tcp, Mac, first.Link.Token, Ask, _ => { }, CancellationToken.None);
        Assert.Equal(HelloResult.Accepted, again.Result);
        // Connecting with the saved token is accepted without asking for a code, so the count
        // stays at 2.
        Assert.Equal(2, asked.Count);
        await again.Link!.DisposeAsync();
    }

    [Fact]
    public async Task Hello_reports_a_busy_car_a_code_given_up_and_a_car_that_is_not_there()
    {
        using var car = new CarRun();
        // An asker that returns null stands for a user who gave up on the code.
        var gaveUp = await CarLink.ConnectAsync(car.Tcp, Mac, "", (_, _) => Task.FromResult<string?>(null), _ => { }, CancellationToken.None);
        Assert.Equal(HelloResult.GaveUp, gaveUp.Result);
        car.Car.Busy = true;
        var busy = await CarLink.ConnectAsync(car.Tcp, Mac, "", (_, _) => Task.FromResult<string?>(null), _ => { }, CancellationToken.None);
        Assert.Equal(HelloResult.Busy, busy.Result);
        car.Dispose();
        // Once the car is disposed nothing listens on its port, which counts as Dead.
        var gone = await CarLink.ConnectAsync(car.Tcp, Mac, "", (_, _) => Task.FromResult<string?>(null), _ => { }, CancellationToken.None);
        Assert.Equal(HelloResult.Dead, gone.Result);
    }

    [Fact]
    public async Task Mirror_shows_a_decodable_picture_of_the_asked_size_with_sound_and_stats()
    {
        var video = Path.Combine(Wait.TempDir(), "picture.h264");
        await using var run = await new MirrorRun(new CarOptions { VideoFile = video }).Showing();
        // Besides the first frames, this waits for sound bytes at the car, a measured frame rate
        // on the mirror, and more than 30 frames.
        await Wait.Until(() => run.Car.Car.AudioBytes > 0 && run.Mirror.Stats.Fps > 0 && run.Car.Car.VideoFrames > 30, what: "sound and stats");
        Assert.True(run.Car.Car.KeyFrames > 0);
        Assert.InRange(run.Mirror.Stats.Fps, 1, 40);
        Assert.Equal((1152, 720), (run.Mirror.Stats.Width, run.Mirror.Stats.Height));
        // ffprobe reading the recorded stream shows that it decodes and has the size the mirror
        // reported.
        var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries stream=width,height -of csv=p=0 \"{video}\"") { RedirectStandardOutput = true })!;
        Assert.Equal("1152,720", probe.StandardOutput.ReadToEnd().Trim());
    }

    [Fact]
    public async Task Car_touches_keys_text_and_scroll_reach_the_input()
    {
        await using var run = await new MirrorRun().Showing();
        foreach (var line in new[] { "down 0 576 360", "up 0 576 360", "key 4 8", "text Привет", "scroll 100 100 0 -120" })
            await run.Car.Car.CommandAsync(line);
        // The scroll is the last command sent, so the other lines are checked only once it has
        // been logged.
        await Wait.Until(() => run.Logged("wheel at"), what: "the wheel");
        Assert.True(run.Logged("[input] Left down at 720.6,450.6, click 1"));
        Assert.True(run.Logged("[input] key 0x00 down with Cmd"));
        Assert.True(run.Logged("[input] type \"Привет\""));
    }

    [Fact]
    public async Task Pause_says_bye_and_resume_shows_again_without_a_code()
    {
        await using var run = await new MirrorRun().Showing();
        run.Mirror.Pause();
        await Wait.Until(() => run.Mirror.State == MirrorState.Off && run.Car.Car.ByeReason is not null, what: "the pause");
        run.Mirror.Resume();
        await Wait.Until(() => run.Mirror.State == MirrorState.Showing && run.Car.Car.Hellos == 2, what: "showing again");
        // The car shows no code for the second hello, because the mirror came back with its token.
        Assert.Null(run.Car.Car.Code);
    }

    [Fact]
    public async Task The_cars_bye_and_a_dropped_link_both_reconnect_with_the_token()
    {
        await using var run = await new MirrorRun().Showing();
        await run.Car.Car.CommandAsync("bye switched off");
        await Wait.Until(() => run.Logged("the car said goodbye: switched off") && run.Car.Car.Hellos == 2 && run.Mirror.State == MirrorState.Showing, what: "a reconnect");
        // The drop below must hit a live link, so this waits until the car is connected again.
        await Wait.Until(() => run.Car.Car.Connected);
        await run.Car.Car.CommandAsync("drop");
        await Wait.Until(() => run.Car.Car.Hellos == 3 && run.Mirror.State == MirrorState.Showing, what: "a second reconnect");
        // Through one bye and one drop, the car showed a code only for the first hello.
        Assert.Equal(1, run.Car.Count("code "));
    }

    [Fact]
    public async Task A_new_view_size_and_sound_off_restart_the_picture()
    {
        await using var run = await new MirrorRun().Showing();
        await run.Car.Car.CommandAsync("view 1920 1080 240");
        // 1728 by 1080 keeps the 1.6 ratio of the earlier 1152 by 720, now fitted to a height of
        // 1080.
        await Wait.Until(() => run.Car.Car.VideoWidth == 1728 && run.Car.Car.VideoHeight == 1080, what: "the new size");
        run.Settings.Sound = false;
        run.Mirror.ApplySettings();
        // Half a second lets the restart without sound settle; the count must then stay the same
        // for a further second.
        await Task.Delay(500);
        var sound = run.Car.Car.AudioBytes;
        await Task.Delay(1000);
        Assert.Equal(sound, run.Car.Car.AudioBytes);
    }

    [Fact]
    public void The_headless_program_types_the_code_after_a_wrong_one_and_shows()
    {
        var pin = Path.Combine(Wait.TempDir(), "pin");
        using var car = new CarRun(new CarOptions { PinFile = pin });
        // --headless=6 runs the program with no window; the variables give it the car's code file,
        // make it type a wrong code first and point its search at the car's UDP port.
        var (code, output) = Program.Run("dotnet", "--headless=6", new()
        {
            ["GALVINEX_TEST_PIN_FILE"] = pin,
            ["GALVINEX_TEST_WRONG_PIN_FIRST"] = "1",
            ["DORVERIA_TARGETS"] = "127.0.0.1:" + car.Car.UdpPort,
        });
        Assert.Equal(0, code);
        Assert.Contains("state Showing", output);
        Assert.Equal(1, car.Count("wrong code"));
        Assert.True(car.Car.VideoFrames > 10);
    }
}
