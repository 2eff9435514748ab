/*
 * Unit tests for the rules under the link and the app: parsing car messages and search answers,
 * building wire frames, reading streams, addresses, video size and bitrate, H.264 units, key
 * mapping, touch gestures, the crash guard, options, saved settings and interface languages. The
 * window test at the end runs the real program under a virtual X display and checks the width of
 * its screenshot. Except for the crash guard, which writes its marks to a temporary folder, and
 * Settings, which writes a file, most tests call pure functions or feed a Gestures object whose
 * output is logged lines.
 */
using System.Buffers.Binary;
using DorveRia.App;
using DorveRia.App.Demo;
using DorveRia.Core;
using DorveRia.Core.App;
using DorveRia.Core.Input;
using DorveRia.Core.Link;
using DorveRia.Core.Protocol;
using DorveRia.Core.Video;
using Xunit;

namespace DorveRia.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void CarEvent_parse_reads_each_message_and_refuses_short_and_unknown_ones()
    {
        var touch = Assert.IsType<TouchEvent>(CarEvent.Parse(Wire.Touch, [2, 1, 0, 10, 0, 20, 5, 0, 2, 208]));
        Assert.Equal(new TouchEvent(TouchAction.Move, 1, 10, 20, 1280, 720), touch);
        Assert.Equal(new KeyEvent(false, 0x28, KeyMods.Shift | KeyMods.Cmd), CarEvent.Parse(Wire.Key, [1, 0, 0x28, 0xF9]));
        Assert.Equal(new ScrollEvent(1, 2, -120, 3), CarEvent.Parse(Wire.Scroll, [0, 1, 0, 2, 0xFF, 0x88, 0, 3]));
        Assert.Equal(new CarByeEvent("ok"), CarEvent.Parse(Wire.CarBye, Wire.Str16("ok")));
        // The declared length 9 is longer than the one byte that follows; the parse keeps what is
        // there and does not refuse it.
        Assert.Equal(new CarByeEvent("o"), CarEvent.Parse(Wire.CarBye, [0, 9, (byte)'o']));
        // A touch one byte too short, a pong one byte too short and an unknown type 99 all give
        // null rather than throwing.
        Assert.Null(CarEvent.Parse(Wire.Touch, new byte[9]));
        Assert.Null(CarEvent.Parse(Wire.Pong, new byte[7]));
        Assert.Null(CarEvent.Parse(99, new byte[10]));
    }

    [Fact]
    public void Wire_frames_carry_their_length_and_answers_are_read_or_refused()
    {
        var frame = Wire.VideoFrame(3, 7, [9, 9]);
        Assert.Equal(Wire.Video, frame[0]);
        // The length 11 counts what follows the five-byte head: one byte, the eight-byte value at
        // offset 6 and the two data bytes.
        Assert.Equal(11u, BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(1)));
        Assert.Equal(7ul, BinaryPrimitives.ReadUInt64BigEndian(frame.AsSpan(6)));
        // A string longer than 65535 characters has its length prefix capped at ushort.MaxValue.
        Assert.Equal(ushort.MaxValue, BinaryPrimitives.ReadUInt16BigEndian(Wire.Str16(new string('a', 70000))));
        // 48000 is 0x0000BB80, so the tail is a 1 byte, the rate as a big-endian 32-bit number and
        // the channel count.
        Assert.Equal([1, 0, 0, 0xBB, 0x80, 2], Wire.AudioFormatFrame(48000, 2)[5..]);
        byte[] answer = [.. "TPCA"u8, 1, 0x1F, 0x40, 1, (byte)'A', 2, (byte)'i', (byte)'d'];
        Assert.Equal((8000, "A", "id"), Wire.ParseAnswer(answer));
        // An answer is refused when its last byte is cut off, when its four-byte tag differs, or
        // when the port is zero.
        Assert.Null(Wire.ParseAnswer(answer[..^1]));
        Assert.Null(Wire.ParseAnswer([.. "TPCQ"u8, .. answer[4..]]));
        Assert.Null(Wire.ParseAnswer([.. answer[..5], 0, 0, .. answer[7..]]));
    }

    [Fact]
    public async Task StreamReading_reads_across_pieces_and_stops_at_the_end()
    {
        var stream = new MemoryStream([0, 3, (byte)'a', (byte)'b', (byte)'c', 7]);
        Assert.Equal("abc", await StreamReading.ReadStr16Async(stream, CancellationToken.None));
        Assert.Equal(7, await StreamReading.ReadByteAsync(stream, CancellationToken.None));
        // Only the 0, 3 length and "abc" and then 7 were in the stream, so reading two more bytes
        // finds the end and throws.
        await Assert.ThrowsAsync<EndOfStreamException>(() => StreamReading.ReadU16Async(stream, CancellationToken.None));
    }

    [Fact]
    public void Addresses_are_read_as_IPv4_with_a_default_port()
    {
        // Spaces are trimmed and a bare IPv4 address gets the default port.
        Assert.Equal("10.0.0.5:47840", Discovery.ParseAddress(" 10.0.0.5 ", 47840)!.ToString());
        Assert.Equal("10.0.0.5:9", Discovery.ParseAddress("10.0.0.5:9", 47840)!.ToString());
        // IPv6 addresses and host names are refused, not looked up.
        Assert.Null(Discovery.ParseAddress("::1", 47840));
        Assert.Null(Discovery.ParseAddress("car.local", 47840));
        // Entries may be split by commas or semicolons; "x" is skipped without failing the list.
        Assert.Equal(["1.2.3.4:1", "5.6.7.8:2"], Discovery.ParseAddresses("1.2.3.4, x;5.6.7.8:2", 1).Select(e => e.ToString()));
    }

    [Fact]
    public void VideoSize_fits_the_area_without_enlarging_and_bitrate_follows_quality()
    {
        // 2880 by 1800 has a 1.6 ratio; height is the limit in 1280 by 720, so 720 × 1.6 gives
        // 1152.
        Assert.Equal((1152, 720), VideoSize.Fit(2880, 1800, 1280, 720));
        // A source smaller than the area keeps its own size.
        Assert.Equal((1024, 640), VideoSize.Fit(1024, 640, 1920, 1080));
        // In a tall area width is the limit: 1080 wide gives 3840 × 1080 / 2160 = 1920 high.
        Assert.Equal((1080, 1920), VideoSize.Fit(2160, 3840, 1080, 2400));
        // Zero sizes give the 16 by 16 floor instead of a division by zero.
        Assert.Equal((16, 16), VideoSize.Fit(0, 0, 0, 0));
        // An unknown quality gets the normal bitrate.
        Assert.Equal([3_000_000, 6_000_000, 10_000_000, 6_000_000], new[] { "low", "normal", "high", "?" }.Select(VideoSize.Bitrate));
    }

    [Fact]
    public void H264_finds_unit_types_key_frames_and_rewrites_length_prefixes()
    {
        // Each four-byte length becomes a 0,0,0,1 start code; the last unit claims 9 bytes but
        // only one is left, so it is dropped.
        var annexB = H264.AvccToAnnexB([0, 0, 0, 2, 0x67, 1, 0, 0, 0, 1, 0x65, 0, 0, 0, 9, 0x41]);
        Assert.Equal([0, 0, 0, 1, 0x67, 1, 0, 0, 0, 1, 0x65], annexB);
        // The unit type is the low five bits of the first byte: 0x67 gives 7 and 0x65 gives 5, the
        // key-frame slice.
        Assert.Equal([7, 5], H264.UnitTypes(annexB));
        Assert.True(H264.IsKeyFrame(annexB));
        // 0x41 gives type 1, an ordinary slice, so this is not a key frame.
        Assert.False(H264.IsKeyFrame(H264.AnnexB([[0x41, 1]])));
    }

    [Fact]
    public void KeyMap_turns_usages_into_Mac_keys_and_flags_function_keys()
    {
        // HID usage 0x04 (A) maps to Mac key code 0x00 and usage 0x28 (Enter) to 0x24 (Return);
        // 0xFF has no mapping.
        Assert.Equal((ushort)0x00, KeyMap.ToMac(0x04));
        Assert.Equal((ushort)0x24, KeyMap.ToMac(0x28));
        Assert.Null(KeyMap.ToMac(0xFF));
        // Usage 0x50 is the left arrow, which counts both as an arrow and as a function key.
        Assert.True(KeyMap.IsArrow(KeyMap.ToMac(0x50)!.Value) && KeyMap.IsFunctionKey(KeyMap.ToMac(0x50)!.Value));
        Assert.False(KeyMap.IsFunctionKey(0x00));
    }

    private static (Gestures Gestures, List<string> Lines) Hand()
    {
        var lines = new List<string>();
        return (new Gestures(new LoggingInput(lines.Add)), lines);
    }

    [Fact]
    public void Gestures_tell_a_tap_and_double_tap_from_a_scroll_and_a_long_press_drag()
    {
        var (g, lines) = Hand();
        // The second tap comes 150 ms after the first lifts and one point away, so it counts as a
        // double click.
        g.Down(0, new Pt(10, 10), 0); g.Up(0, new Pt(10, 10), 50);
        g.Down(0, new Pt(11, 10), 200); g.Up(0, new Pt(11, 10), 250);
        Assert.Contains(lines, l => l.Contains("Left down at 10,10, click 1"));
        Assert.Contains(lines, l => l.Contains("Left down at 11,10, click 2"));

        (g, lines) = Hand();
        // A finger that moves 40 points up before it has been down for long scrolls by that amount
        // and clicks nothing.
        g.Down(0, new Pt(10, 100), 0); g.Move(0, new Pt(10, 60), 100); g.Up(0, new Pt(10, 60), 400);
        Assert.Contains(lines, l => l.Contains("scroll at 10,100 by 0,-40"));
        Assert.DoesNotContain(lines, l => l.Contains("Left"));

        (g, lines) = Hand();
        // Moving only after LongPressMs presses the button where the finger first touched, drags
        // it to the new place and lets go on lifting.
        g.Down(0, new Pt(10, 10), 0); g.Move(0, new Pt(60, 10), Gestures.LongPressMs + 100); g.Up(0, new Pt(60, 10), 700);
        var left = lines.Where(l => l.Contains("Left")).ToList();
        Assert.Equal(3, left.Count);
        Assert.Contains("Left down at 10,10", left[0]);
        Assert.Contains("Left drag to 60,10", left[1]);
        Assert.Contains("Left up at 60,10", left[2]);
    }

    [Fact]
    public void Gestures_with_two_fingers_pan_pinch_and_tap()
    {
        var (g, lines) = Hand();
        g.Down(0, new Pt(100, 100), 0); g.Down(1, new Pt(200, 100), 10);
        // Two fingers moving the same way scroll.
        g.Move(0, new Pt(100, 50), 50); g.Move(1, new Pt(200, 50), 50);
        Assert.Contains(lines, l => l.Contains("scroll at"));

        (g, lines) = Hand();
        g.Down(0, new Pt(100, 100), 0); g.Down(1, new Pt(200, 100), 10);
        // Spreading the fingers from 100 to 300 points apart zooms in with Cmd and the zoom key.
        g.Move(0, new Pt(0, 100), 50); g.Move(1, new Pt(300, 100), 50);
        Assert.Contains(lines, l => l.Contains($"key 0x{Gestures.ZoomInKey:X2} down with Cmd"));

        (g, lines) = Hand();
        g.Down(0, new Pt(100, 100), 0); g.Down(1, new Pt(200, 100), 10);
        // Two fingers that lift without moving give a right click and no left click.
        g.Up(0, new Pt(100, 100), 100); g.Up(1, new Pt(200, 100), 110);
        Assert.Contains(lines, l => l.Contains("Right down"));
        Assert.DoesNotContain(lines, l => l.Contains("Left"));
    }

    [Fact]
    public void CrashGuard_trips_a_part_that_did_not_come_back_until_forgiven()
    {
        var dir = Wait.TempDir();
        // Enter with no Leave leaves a mark in dir, which the next guard on the same folder
        // reports as tripped.
        new CrashGuard(dir, _ => { }, "capture").Enter("capture");
        var next = new CrashGuard(dir, _ => { }, "capture");
        Assert.True(next.Tripped("capture"));
        next.Forgive("capture");
        Assert.False(next.Tripped("capture"));
        // Forgive clears the mark for later guards as well, and Enter followed by Leave leaves
        // none.
        Assert.False(new CrashGuard(dir, _ => { }, "capture").Tripped("capture"));
        next.Enter("capture");
        next.Leave("capture");
        Assert.False(new CrashGuard(dir, _ => { }, "capture").Tripped("capture"));
    }

    [Fact]
    public void Options_keep_the_last_value_ignore_the_unknown_and_add_the_variable()
    {
        // The variable's options come after the command line, so for the shot and the language its
        // later values win.
        Environment.SetEnvironmentVariable("GALVINEX_ARGS", "--shot=b.png --language=uk");
        try
        {
            var o = Options.Parse(["--shot=a.png", "--shot-after=x", "--language=fr", "--headless=3", "--what", "--pretend=cars"]);
            Assert.Equal("b.png", o.ShotFile);
            // "x" is not a number, so the default of 2500 ms stays.
            Assert.Equal(2500, o.ShotAfterMs);
            Assert.Equal("uk", o.Language);
            Assert.Equal(3, o.HeadlessSeconds);
            Assert.Equal("cars", o.Pretend);
            // --what is ignored; --pretend sets Pretend and turns on Demo.
            Assert.True(o.Demo);
        }
        finally { Environment.SetEnvironmentVariable("GALVINEX_ARGS", null); }
    }

    [Fact]
    public void Settings_are_saved_and_read_back_and_a_missing_or_broken_file_gives_the_defaults()
    {
        var file = Path.Combine(Wait.TempDir(), "settings.txt");
        var missing = new Settings(file, _ => { });
        Assert.Equal(("normal", true, true, ""), (missing.Quality, missing.Sound, missing.AutoConnect, missing.TokenFor("car")));
        var id = missing.ComputerId;
        missing.Quality = "high";
        missing.Sound = false;
        missing.ManualAddress = " 10.0.0.2 ";
        // The newline in the token is saved as a space, so the one-line-per-entry file still reads
        // back.
        missing.SetToken("car", "t\n1");
        missing.LastCar = ("car", "10.0.0.2:47840");
        var again = new Settings(file, _ => { });
        Assert.Equal(("high", false, "10.0.0.2", "t 1", "10.0.0.2:47840"), (again.Quality, again.Sound, again.ManualAddress, again.TokenFor("car"), again.LastCar.address));
        // The computer id is made once and then kept in the file.
        Assert.Equal(id, again.ComputerId);

        // Lines with no key or no equals sign are skipped, and values that are not allowed, such
        // as ultra or maybe, leave the defaults.
        File.WriteAllText(file, "garbage\nquality=ultra\n=x\nsound=maybe\n");
        var broken = new Settings(file, _ => { });
        Assert.Equal(("normal", true), (broken.Quality, broken.Sound));
    }

    [Fact]
    public void The_interface_speaks_each_of_its_four_languages()
    {
        var words = new[] { "ru", "en", "ro", "uk" }.Select(l => Lang.In(l, "Показать экран на магнитоле")).ToList();
        Assert.Equal(4, words.Distinct().Count());
        Assert.Equal("Show the screen on the car", words[1]);
        Assert.All(new[] { "en", "ro", "uk" }, l => Assert.True(Lang.Knows(l, "Язык меняется полностью после перезапуска программы.")));
        // Locale names are matched by their language part, "mo" counts as Romanian, and an unknown
        // or missing locale gives English.
        Assert.Equal(["ru", "ro", "uk", "en", "en"], new[] { "ru_RU.UTF-8", "mo", "uk-UA", "de-DE", null }.Select(Lang.FromSystem));
        Assert.Equal("uk", Lang.Pick("uk", "en-US"));
        // A chosen language the interface knows wins; otherwise the system language decides.
        Assert.Equal("ro", Lang.Pick("fr", "ro_RO"));
    }

    [Fact]
    public void The_window_opens_and_a_shot_of_it_is_written()
    {
        var shot = Path.Combine(Wait.TempDir(), "window.png");
        // xvfb-run gives the program a virtual X display, so the window can open on a machine with
        // no screen.
        var (code, output) = Program.Run("xvfb-run", $"--shot={shot} --shot-after=1500 --language=en");
        Assert.Equal(0, code);
        Assert.True(File.Exists(shot), output);
        var png = File.ReadAllBytes(shot);
        // In a PNG the width is the big-endian 32-bit number at byte 16, just after the signature
        // and the IHDR chunk's length and type.
        Assert.Equal(880, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }
}
