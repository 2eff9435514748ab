/*
 * A stand-in for the car's head unit, which this machine does not have: it speaks the car's side
 * of the link on this machine. It answers the search on its UDP port, takes the hello on its TCP
 * port (asking for a four-digit code it makes up, unless the computer brings a token it issued
 * earlier in this run), then reads the picture, sound, pings, notices and bye that the computer
 * sends, answers pings, and sends touches, keys, text, scrolling, view sizes, key-frame requests
 * and bye from the command lines it is given.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DorveRia.Core.Protocol;

namespace DorveRia.StandInCar;

public sealed class CarOptions
{
    public int UdpPort { get; set; } = Wire.UdpPort;
    public int TcpPort { get; set; } = Wire.TcpPort;
    public string Name { get; set; } = "Stand-in car";
    public string? Id { get; set; }
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 720;
    public int Dpi { get; set; } = 160;
    public bool Busy { get; set; }
    public string? VideoFile { get; set; }
    public string? AudioFile { get; set; }
    public string? Script { get; set; }
    public string? PinFile { get; set; } = Environment.GetEnvironmentVariable("GALVINEX_TEST_PIN_FILE");

    /// <summary>--udp=, --tcp=, --name=, --id=, --view=WxH[xDPI], --busy, --video=, --audio=, --script=.</summary>
    public static CarOptions Parse(string[] args)
    {
        var o = new CarOptions();
        foreach (var a in args)
        {
            var (key, value) = a.IndexOf('=') is var i and > 0 ? (a[..i], a[(i + 1)..]) : (a, string.Empty);
            switch (key)
            {
                case "--udp": o.UdpPort = int.Parse(value); break;
                case "--tcp": o.TcpPort = int.Parse(value); break;
                case "--name": o.Name = value; break;
                case "--id": o.Id = value; break;
                case "--busy": o.Busy = true; break;
                case "--video": o.VideoFile = value; break;
                case "--audio": o.AudioFile = value; break;
                case "--script": o.Script = value; break;
                case "--view":
                    var parts = value.Split('x');
                    o.Width = int.Parse(parts[0]);
                    o.Height = int.Parse(parts[1]);
                    if (parts.Length > 2) o.Dpi = int.Parse(parts[2]);
                    break;
                default: throw new ArgumentException("unknown argument " + a);
            }
        }
        return o;
    }
}

public sealed class Car : IDisposable
{
    private readonly CarOptions _o;
    private readonly Action<string> _say;
    private readonly UdpClient _udp;
    private readonly TcpListener _tcp;
    private readonly HashSet<string> _tokens = new(StringComparer.Ordinal);
    private readonly object _sendGate = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private NetworkStream? _stream;
    private TcpClient? _client;
    private FileStream? _video, _audio;

    public Car(CarOptions options, Action<string> say)
    {
        _o = options;
        _say = say;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, options.UdpPort));
        _tcp = new TcpListener(IPAddress.Loopback, options.TcpPort);
        _tcp.Start();
        UdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
        TcpPort = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        Id = options.Id ?? "car-" + TcpPort;
    }

    public int UdpPort { get; }
    public int TcpPort { get; }
    public string Id { get; }
    public bool Busy { get => _o.Busy; set => _o.Busy = value; }
    /// <summary>The code this car shows now, while a computer is asked for one.</summary>
    public string? Code { get; private set; }
    public bool Connected => _stream is not null;
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    public long VideoFrames, KeyFrames, ConfigFrames, VideoBytes, AudioBytes, Pings, Notices, Hellos;
    public int AudioRate { get; private set; }
    public string? LastNotice { get; private set; }
    public string? ByeReason { get; private set; }

    /// <summary>Answers searches and takes computers, one at a time, until cancelled.</summary>
    public Task RunAsync(CancellationToken cancel) => Task.WhenAll(AnswerAsync(cancel), AcceptAsync(cancel));

    private async Task AnswerAsync(CancellationToken cancel)
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                var query = await _udp.ReceiveAsync(cancel);
                if (query.Buffer.Length < 4 || !query.Buffer.AsSpan(0, 4).SequenceEqual(Wire.Query)) continue;
                var name = Encoding.UTF8.GetBytes(_o.Name);
                var id = Encoding.UTF8.GetBytes(Id);
                var answer = new List<byte>();
                answer.AddRange(Wire.Answer.ToArray());
                answer.Add(Wire.Version);
                answer.Add((byte)(TcpPort >> 8));
                answer.Add((byte)TcpPort);
                answer.Add((byte)name.Length);
                answer.AddRange(name);
                answer.Add((byte)id.Length);
                answer.AddRange(id);
                await _udp.SendAsync(answer.ToArray(), query.RemoteEndPoint, cancel);
                _say($"answered the search from {query.RemoteEndPoint}");
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task AcceptAsync(CancellationToken cancel)
    {
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                var client = await _tcp.AcceptTcpClientAsync(cancel);
                try { await SessionAsync(client, cancel); }
                catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
                {
                    _say("the link ended: " + (ex is EndOfStreamException ? "the computer closed it" : ex.Message));
                }
                finally
                {
                    lock (_sendGate) { _stream = null; _client = null; }
                    client.Dispose();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task SessionAsync(TcpClient client, CancellationToken cancel)
    {
        var stream = client.GetStream();
        var head = new byte[6];
        await StreamReading.ReadExactlyAsync(stream, head, cancel);
        if (!head.AsSpan(0, 4).SequenceEqual(Wire.Hello)) { _say("not a hello; closing"); return; }
        var name = await StreamReading.ReadStr16Async(stream, cancel);
        var computerId = await StreamReading.ReadStr16Async(stream, cancel);
        var token = await StreamReading.ReadStr16Async(stream, cancel);
        Hellos++;
        _say($"hello from \"{name}\" ({computerId}), version {head[4]}, system {head[5]}, {(token.Length > 0 ? "with a token" : "without a token")}");
        if (head[4] != Wire.Version) { await Status(stream, 4, cancel); _say("another version: refused"); return; }
        if (_o.Busy) { await Status(stream, 2, cancel); _say("busy: showing another screen"); return; }
        if (!_tokens.Contains(token))
        {
            Code = Random.Shared.Next(10000).ToString("0000");
            _say("code " + Code);
            if (_o.PinFile is not null) File.WriteAllText(_o.PinFile, Code);
            while (true)
            {
                await Status(stream, 1, cancel);
                var pin = new byte[4];
                await StreamReading.ReadExactlyAsync(stream, pin, cancel);
                var typed = await StreamReading.ReadStr16Async(stream, cancel);
                if (pin.AsSpan().SequenceEqual(Wire.Pin) && typed == Code) break;
                _say($"wrong code {typed}: asking again");
            }
            Code = null;
            if (_o.PinFile is not null) File.Delete(_o.PinFile);
            token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
        }
        var accepted = new List<byte>();
        accepted.AddRange(Wire.Str16(token));
        accepted.AddRange(Wire.Str16(_o.Name));
        foreach (var value in new[] { _o.Width, _o.Height, _o.Dpi }) { accepted.Add((byte)(value >> 8)); accepted.Add((byte)value); }
        accepted.Add(0);
        await Status(stream, 0, cancel, accepted.ToArray());
        _say($"accepted \"{name}\"; showing {_o.Width}x{_o.Height} at {_o.Dpi} dpi");
        lock (_sendGate) { _stream = stream; _client = client; }
        if (_o.Script is not null) _ = Task.Run(async () => { foreach (var line in File.ReadAllLines(_o.Script)) await CommandAsync(line); }, cancel);
        await ReadFramesAsync(stream, cancel);
    }

    private static async Task Status(Stream stream, byte status, CancellationToken cancel, byte[]? rest = null)
    {
        var answer = new List<byte>(Wire.Hello.ToArray()) { Wire.Version, status };
        if (rest is not null) answer.AddRange(rest);
        await stream.WriteAsync(answer.ToArray(), cancel);
    }

    private async Task ReadFramesAsync(NetworkStream stream, CancellationToken cancel)
    {
        var head = new byte[5];
        while (true)
        {
            await StreamReading.ReadExactlyAsync(stream, head, cancel);
            var data = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1))];
            await StreamReading.ReadExactlyAsync(stream, data, cancel);
            switch (head[0])
            {
                case Wire.VideoFormat:
                    VideoWidth = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1));
                    VideoHeight = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3));
                    _say($"picture {VideoWidth}x{VideoHeight}");
                    break;
                case Wire.Video:
                    Interlocked.Increment(ref VideoFrames);
                    if ((data[0] & Wire.FlagKey) != 0) Interlocked.Increment(ref KeyFrames);
                    if ((data[0] & Wire.FlagConfig) != 0) Interlocked.Increment(ref ConfigFrames);
                    Interlocked.Add(ref VideoBytes, data.Length - 9);
                    if (_o.VideoFile is not null) Write(ref _video, _o.VideoFile, data.AsSpan(9));
                    if (VideoFrames == 1 || VideoFrames % 300 == 0) _say($"{VideoFrames} pictures ({KeyFrames} key), {VideoBytes} bytes");
                    break;
                case Wire.AudioFormat:
                    AudioRate = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(1));
                    _say($"sound {AudioRate} Hz, {data[5]} channels, codec {data[0]}");
                    break;
                case Wire.Audio:
                    Interlocked.Add(ref AudioBytes, data.Length);
                    if (_o.AudioFile is not null) Write(ref _audio, _o.AudioFile, data);
                    break;
                case Wire.Ping:
                    Interlocked.Increment(ref Pings);
                    var pong = new byte[16];
                    data.AsSpan(0, 8).CopyTo(pong);
                    BinaryPrimitives.WriteUInt64BigEndian(pong.AsSpan(8), (ulong)_clock.ElapsedMilliseconds);
                    Send(Wire.Pong, pong);
                    break;
                case Wire.Notice:
                    Interlocked.Increment(ref Notices);
                    LastNotice = Encoding.UTF8.GetString(data, 3, BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(1)));
                    _say($"notice ({data[0]}): {LastNotice}");
                    break;
                case Wire.Bye:
                    ByeReason = Encoding.UTF8.GetString(data, 2, BinaryPrimitives.ReadUInt16BigEndian(data));
                    _say("the computer said bye: " + ByeReason);
                    return;
                default:
                    _say($"frame of type {head[0]} ({data.Length} bytes)");
                    break;
            }
        }
    }

    private static void Write(ref FileStream? file, string path, ReadOnlySpan<byte> data)
    {
        file ??= new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        file.Write(data);
        file.Flush();
    }

    /// <summary>
    /// One command: down|move|up F X Y, cancel, key HID [MODS], keydown|keyup HID [MODS],
    /// text WORDS, scroll X Y DX DY, keyframe, view W H DPI, bye REASON, drop, wait MS, stats.
    /// Positions are on the picture; MODS adds 1 shift, 2 ctrl, 4 alt, 8 cmd.
    /// </summary>
    public async Task CommandAsync(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#')) return;
        int N(int i) => i < words.Length ? int.Parse(words[i]) : 0;
        switch (words[0])
        {
            case "down": Touch(TouchAction.Down, N(1), N(2), N(3)); break;
            case "move": Touch(TouchAction.Move, N(1), N(2), N(3)); break;
            case "up": Touch(TouchAction.Up, N(1), N(2), N(3)); break;
            case "cancel": Touch(TouchAction.Cancel, 0, 0, 0); break;
            case "key": Key(0, N(1), N(2)); Key(1, N(1), N(2)); break;
            case "keydown": Key(0, N(1), N(2)); break;
            case "keyup": Key(1, N(1), N(2)); break;
            case "text": Send(Wire.Text, Encoding.UTF8.GetBytes(line.Trim()[4..].Trim())); break;
            case "scroll": Send(Wire.Scroll, U16(N(1), N(2), (ushort)(short)N(3), (ushort)(short)N(4))); break;
            case "keyframe": Send(Wire.KeyFrame, []); break;
            case "view": Send(Wire.ViewSize, U16(N(1), N(2), N(3))); break;
            case "bye": Send(Wire.CarBye, Wire.Str16(line.Trim()[3..].Trim())); break;
            case "drop": lock (_sendGate) _client?.Client.Close(); _say("dropped the link"); break;
            case "wait": await Task.Delay(N(1)); return;
            case "stats": _say($"{VideoFrames} pictures ({KeyFrames} key, {ConfigFrames} config), {VideoBytes} bytes, sound {AudioBytes} bytes, {Pings} pings"); return;
            default: _say("unknown command: " + line); return;
        }
        _say("sent " + line.Trim());
    }

    private void Touch(TouchAction action, int finger, int x, int y) =>
        Send(Wire.Touch, [(byte)action, (byte)finger, .. U16(x, y, VideoWidth, VideoHeight)]);

    private void Key(byte type, int hid, int mods) => Send(Wire.Key, [type, (byte)(hid >> 8), (byte)hid, (byte)mods]);

    private static byte[] U16(params int[] values) => values.SelectMany(v => new[] { (byte)(v >> 8), (byte)v }).ToArray();

    private void Send(byte type, byte[] payload)
    {
        lock (_sendGate)
        {
            if (_stream is null) { _say("no computer is connected"); return; }
            try { _stream.Write(Wire.Frame(type, payload)); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { _say("could not send: " + ex.Message); }
        }
    }

    public void Dispose()
    {
        _udp.Dispose();
        _tcp.Stop();
        lock (_sendGate) _client?.Dispose();
        _video?.Dispose();
        _audio?.Dispose();
    }
}
