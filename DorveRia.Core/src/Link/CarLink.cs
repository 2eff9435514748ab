/*
 * Keeps one TCP link to a paired car: a static handshake produces the link, and then three
 * background tasks share it. Senders on any thread put frames into two queues under one lock and
 * release a semaphore. The writer takes control frames first and media after. The reader parses
 * events, times pongs and records when the car was last heard from. The pinger sends a ping every
 * two seconds and closes the link once the car has been silent for too long. Close runs its body
 * only once, whichever task or caller gets there first, and it cancels the shared token that ends
 * all three loops.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DorveRia.Core.Protocol;

namespace DorveRia.Core.Link;

/// <summary>
/// A connection to one paired car. Nothing is read off the socket except the
/// handshake until <see cref="Start"/>. After that, a background task receives
/// events and hands them out.
/// </summary>
public sealed class CarLink : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    /// <summary>
    /// Cancelled by Close; every loop and every socket read and write in them waits on this token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards both queues, the three budget counters, _waitForKey and DroppedFrames.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Control frames get their own list so the writer can take them ahead of media that is already
    /// queued.
    /// </summary>
    private readonly LinkedList<Item> _control = new();
    private readonly LinkedList<Item> _media = new();
    /// <summary>
    /// Counts enqueues. Extra counts left by dropped or cleared items only make the writer find
    /// both lists empty and wait again.
    /// </summary>
    private readonly SemaphoreSlim _ready = new(0);
    private readonly Action<string> _log;
    /// <summary>
    /// Monotonic milliseconds since construction. It is used for the silence check and as the ping
    /// mark that the car echoes back in pongs.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Task _reader, _writer, _pinger;
    /// <summary>
    /// Written by the reader and read by the pinger through Volatile, since they run on different
    /// tasks.
    /// </summary>
    private long _lastHeardMs;
    /// <summary>
    /// Sizes of the video and audio still waiting in _media. Items are subtracted when the writer
    /// dequeues them or a sender evicts them.
    /// </summary>
    private int _videoBytes, _videoFrames, _audioBytes;
    /// <summary>
    /// Set after an overrun drops a delta. Deltas are then refused until a keyframe arrives,
    /// because they would decode against missing frames.
    /// </summary>
    private bool _waitForKey;
    /// <summary>
    /// 0 while open, 1 once Close has run.
    /// </summary>
    private int _closed;

    /// <summary>Nothing heard for this long: declared gone.</summary>
    public const int SilentMs = 6_000;
    public const int PingEveryMs = 2_000;

    /// <summary>
    /// Video queued ahead of the wire, never more. Past it the queued frames
    /// are thrown away and deltas are dropped until the next keyframe.
    /// </summary>
    public const int VideoBudgetBytes = 1_500_000;
    public const int VideoBudgetFrames = 40;
    public const int AudioBudgetBytes = 64_000;

    /// <summary>
    /// The writer alone updates SentBytes and SentFrames (pictures only), outside the lock.
    /// DroppedFrames changes under _gate.
    /// </summary>
    public long SentBytes, SentFrames, DroppedFrames;

    /// <summary>
    /// Raised when queued video overran the budget, on the thread that put
    /// the frame in.
    /// </summary>
    public event Action? Congested;

    private CarLink(TcpClient client, NetworkStream stream, string carName, string token, CarView view, byte flags, Action<string> log)
    {
        _client = client;
        _stream = stream;
        CarName = carName;
        Token = token;
        View = view;
        Flags = flags;
        _log = log;
        Remote = client.Client.RemoteEndPoint as IPEndPoint;
    }

    /// <summary>
    /// Connects and identifies, asking for a code when the car wants one.
    /// <see cref="Start"/> has not been called, so nothing else is read from
    /// the socket during the handshake. The connect, the status and the rest
    /// of an accepted answer each have their own timeout.
    /// </summary>
    public static async Task<HelloOutcome> ConnectAsync(IPEndPoint car, Me me, string token, Func<bool, CancellationToken, Task<string?>> askCode, Action<string> log, CancellationToken cancel, int connectTimeoutMs = 4000)
    {
        // NoDelay is set so small control frames leave without Nagle batching.
        var client = new TcpClient(car.AddressFamily) { NoDelay = true };
        try
        {
            // A linked source cuts the connect off after connectTimeoutMs while still obeying the
            // caller's token.
            using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                connecting.CancelAfter(connectTimeoutMs);
                try { await client.ConnectAsync(car, connecting.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                { client.Dispose(); return new HelloOutcome(HelloResult.NoAnswer, null, "no answer in time"); }
            }
            client.SendBufferSize = 512 * 1024;
            var stream = client.GetStream();
            await stream.WriteAsync(Wire.HelloPacket(me.System, me.ComputerName, me.ComputerId, token), cancel).ConfigureAwait(false);
            var wrongBefore = false;
            // The loop repeats only for status 1. After each code is sent, a fresh status is read,
            // each read having its own 15 s limit.
            while (true)
            {
                var status = await ReadStatusAsync(stream, cancel, 15_000).ConfigureAwait(false);
                switch (status)
                {
                    case 0:
                        // The rest of the answer shares one bound.
                        using (var finishing = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                        {
                            // Both strings, the three sizes and the flags byte must all arrive
                            // within 10 s in total.
                            finishing.CancelAfter(10_000);
                            var newToken = await StreamReading.ReadStr16Async(stream, finishing.Token).ConfigureAwait(false);
                            var carName = await StreamReading.ReadStr16Async(stream, finishing.Token).ConfigureAwait(false);
                            var width = await StreamReading.ReadU16Async(stream, finishing.Token).ConfigureAwait(false);
                            var height = await StreamReading.ReadU16Async(stream, finishing.Token).ConfigureAwait(false);
                            var dpi = await StreamReading.ReadU16Async(stream, finishing.Token).ConfigureAwait(false);
                            var flags = await StreamReading.ReadByteAsync(stream, finishing.Token).ConfigureAwait(false);
                            // The client passes to the new link here, while every other exit
                            // disposes it. An empty token keeps the one we sent. The width and
                            // height are clamped to at least 16, and a dpi of 0 becomes 160, so
                            // 0×0 at dpi 0 gives a 16×16 view at 160.
                            return new HelloOutcome(HelloResult.Accepted, new CarLink(client, stream, carName, string.IsNullOrEmpty(newToken) ? token : newToken, new CarView(Math.Max(width, (ushort)16), Math.Max(height, (ushort)16), dpi == 0 ? 160 : dpi), flags, log), "accepted");
                        }
                    case 2:
                        client.Dispose();
                        return new HelloOutcome(HelloResult.Busy, null, "the car shows another screen");
                    case 1:
                        // wrongBefore is false on the first request and true on every one after
                        // it, because asking again means the car turned the last code down.
                        var code = await askCode(wrongBefore, cancel).ConfigureAwait(false);
                        if (code is null) { client.Dispose(); return new HelloOutcome(HelloResult.GaveUp, null, "no code was typed"); }
                        wrongBefore = true;
                        await stream.WriteAsync(Wire.PinPacket(code.Trim()), cancel).ConfigureAwait(false);
                        break;
                    case 4:
                        client.Dispose();
                        return new HelloOutcome(HelloResult.OldVersion, null, "the car does not speak this version");
                    default:
                        client.Dispose();
                        return new HelloOutcome(HelloResult.Refused, null, $"refused (status {status})");
                }
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            client.Dispose();
            return new HelloOutcome(HelloResult.NoAnswer, null, "the car stopped answering");
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            client.Dispose();
            return new HelloOutcome(HelloResult.Dead, null, ex is SocketException se ? $"{se.SocketErrorCode}: {se.Message}" : ex.Message);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The answer before anything else arrives: six bytes, starting with the
    /// four-byte magic and ending with the status. Read exactly, so that
    /// nothing past it is taken off the socket.
    /// </summary>
    private static async Task<byte> ReadStatusAsync(Stream stream, CancellationToken cancel, int timeoutMs)
    {
        using (var reading = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            reading.CancelAfter(timeoutMs);
            var head = new byte[6];
            await StreamReading.ReadExactlyAsync(stream, head, reading.Token).ConfigureAwait(false);
            // Bytes 0–3 must match Wire.Hello. Byte 4 is read past but not checked, and byte 5 is
            // the status.
            if (!head.AsSpan(0, 4).SequenceEqual(Wire.Hello)) throw new IOException("the car answered something else than TPCH");
            return head[5];
        }
    }

    public string CarName { get; }
    public string Token { get; }
    public CarView View { get; }
    public byte Flags { get; }
    public IPEndPoint? Remote { get; }
    public int RoundTripMs { get; private set; } = -1;

    public event Action<CarEvent>? Received;
    /// <summary>
    /// Said once, on whatever stopped the link: the cable, the peer, or a close
    /// from here.
    /// </summary>
    public event Action<string>? Closed;

    /// <summary>
    /// Volatile read, because Close sets _closed from whichever thread gets there.
    /// </summary>
    public bool IsOpen => Volatile.Read(ref _closed) == 0;

    /// <summary>Starts the three jobs. Call once, after <see cref="ConnectAsync"/>.</summary>
    public void Start()
    {
        // Resets the silence clock so the time spent in the handshake does not count against the
        // car.
        _lastHeardMs = _clock.ElapsedMilliseconds;
        _reader = Task.Run(ReadLoop);
        _writer = Task.Run(WriteLoop);
        _pinger = Task.Run(PingLoop);
    }

    private enum Kind { Control, Video, Audio }
    /// <summary>
    /// Key and Config only mean anything for video items.
    /// </summary>
    private sealed record Item(Kind Kind, byte[] Bytes, bool Key, bool Config);

    /// <summary>
    /// Must be sent. Goes ahead of any queued audio or video.
    /// </summary>
    public void SendControl(byte[] frame)
    {
        // Frames given after Close are dropped without any signal.
        if (!IsOpen) return;
        lock (_gate) _control.AddLast(new Item(Kind.Control, frame, false, false));
        _ready.Release();
    }

    /// <summary>
    /// Never waits. When more is queued than <see cref="VideoBudgetBytes"/> or
    /// <see cref="VideoBudgetFrames"/>, the queued non-config video is thrown
    /// away. A delta that did not fit is dropped as well, and so is every
    /// delta after it until the next key. Configs are always queued.
    /// </summary>
    public bool SendVideo(byte[] frame, bool key, bool config)
    {
        if (!IsOpen) return false;
        var overrun = false;
        lock (_gate)
        {
            // While waiting for a key, a plain delta is dropped at once without touching the
            // queue.
            if (!config && !key && _waitForKey) { DroppedFrames++; return false; }
            // Config frames skip the budget entirely. For example, with 1,400,000 bytes queued, a
            // 200,000-byte delta makes 1,600,000, which is over 1,500,000. The same happens when
            // 40 frames are already waiting.
            if (!config && (_videoBytes + frame.Length > VideoBudgetBytes || _videoFrames >= VideoBudgetFrames))
            {
                // The sweep walks the whole media list and removes only non-config video, so audio
                // and configs keep their places.
                for (var node = _media.First; node is not null;)
                {
                    var next = node.Next;
                    if (node.Value.Kind == Kind.Video && !node.Value.Config)
                    {
                        _videoBytes -= node.Value.Bytes.Length;
                        _videoFrames--;
                        DroppedFrames++;
                        _media.Remove(node);
                    }
                    node = next;
                }
                overrun = true;
                // The extra count is for the incoming delta itself, which is not queued.
                if (!key) { _waitForKey = true; DroppedFrames++; }
            }
            // A keyframe ends the wait even when it caused the overrun, and it is then queued into
            // the emptied budget.
            if (key) _waitForKey = false;
            if (!overrun || key)
            {
                _media.AddLast(new Item(Kind.Video, frame, key, config));
                _videoBytes += frame.Length;
                _videoFrames++;
            }
        }
        _ready.Release();
        // Raised outside the lock, after the frame is queued or dropped.
        if (overrun) Congested?.Invoke();
        return !overrun || key;
    }

    public void SendAudio(byte[] frame)
    {
        if (!IsOpen) return;
        lock (_gate)
        {
            // Evicts the oldest audio until the new frame fits. If the frame alone is over 64,000
            // bytes, all queued audio goes and the frame is still added.
            while (_audioBytes + frame.Length > AudioBudgetBytes)
            {
                var node = _media.First;
                while (node is not null && node.Value.Kind != Kind.Audio) node = node.Next;
                if (node is null) break;
                _audioBytes -= node.Value.Bytes.Length;
                _media.Remove(node);
            }
            _media.AddLast(new Item(Kind.Audio, frame, false, false));
            _audioBytes += frame.Length;
        }
        _ready.Release();
    }

    /// <summary>Says goodbye, waits briefly for it to leave, then closes.</summary>
    public async Task ByeAsync(string reason)
    {
        if (!IsOpen) return;
        // Queued media is discarded so the bye frame is not stuck behind it.
        lock (_gate) { _media.Clear(); _videoBytes = _videoFrames = _audioBytes = 0; }
        SendControl(Wire.ByeFrame(reason));
        // Polls every 20 ms for up to 500 ms, 25 checks in all. An empty control list means the
        // writer has taken the bye, not that it has been written.
        for (var waited = 0; waited < 500; waited += 20)
        {
            lock (_gate) { if (_control.Count == 0) break; }
            await Task.Delay(20).ConfigureAwait(false);
        }
        Close("the computer said goodbye: " + reason);
    }

    public void Close(string reason)
    {
        // Only the first caller continues, so the log line and the Closed event happen once.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _log($"[link ] closed: {reason}");
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        // Shutdown errors are ignored because the socket may already be broken.
        try { _client.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        _client.Dispose();
        _ready.Release();
        // A throwing Closed handler is logged rather than passed to whichever loop or caller
        // triggered the close.
        try { Closed?.Invoke(reason); }
        catch (Exception ex) { _log($"[link ] {ex.GetType().Name} while closing: {ex.Message}"); }
    }

    public async ValueTask DisposeAsync()
    {
        Close("disposed");
        // Each task is given up to 2 s to end, and faults and timeouts are swallowed.
        foreach (var task in new[] { _reader, _writer, _pinger })
            if (task is not null) { try { await task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch (Exception) { } }
    }

    private async Task ReadLoop()
    {
        // The header is one type byte followed by a big-endian 32-bit payload length.
        var head = new byte[5];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                await StreamReading.ReadExactlyAsync(_stream, head, _stop.Token).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(1));
                // Lengths over 1 MiB close the link before any buffer is allocated.
                if (length > Wire.MaxIncoming) { Close($"the car sent a frame of {length} bytes"); return; }
                var data = new byte[(int)length];
                await StreamReading.ReadExactlyAsync(_stream, data, _stop.Token).ConfigureAwait(false);
                // Updated for every complete frame, even ones that Parse later skips.
                Volatile.Write(ref _lastHeardMs, _clock.ElapsedMilliseconds);
                var evt = CarEvent.Parse(head[0], data);
                if (evt is null) continue; // not understood: skipped
                if (evt is PongEvent pong)
                {
                    var sentAt = (long)pong.Mark;
                    var now = _clock.ElapsedMilliseconds;
                    // The mark is the clock value the ping carried. Marks from the future or 60 s
                    // old or more are ignored, so a ping sent at 10,000 and answered at 10,045
                    // sets 45.
                    if (sentAt <= now && now - sentAt < 60_000) RoundTripMs = (int)(now - sentAt);
                }
                // The link is closed before handlers see the bye, so IsOpen is already false for
                // them.
                if (evt is CarByeEvent bye) { Close("the car said goodbye: " + bye.Reason); Received?.Invoke(evt); return; }
                try { Received?.Invoke(evt); }
                catch (Exception ex) { _log($"[link ] {ex.GetType().Name} while handling {evt.GetType().Name}: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            Close(ex is EndOfStreamException ? "the car closed the connection" : ex.Message);
        }
    }

    private async Task WriteLoop()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Wakes for each enqueue. Close cancels the token, which also ends this wait.
                await _ready.WaitAsync(_stop.Token).ConfigureAwait(false);
                Item? item;
                lock (_gate)
                {
                    var node = _control.First;
                    if (node is null) { node = _media.First; }
                    // Both lists can be empty because evictions and ByeAsync remove items without
                    // taking back their semaphore counts.
                    if (node is null) continue;
                    item = node.Value;
                    (node.List == _control ? _control : _media).Remove(node);
                    // Counters drop when an item is dequeued, so the budgets measure only what is
                    // still waiting.
                    if (item.Kind == Kind.Video) { _videoBytes -= item.Bytes.Length; _videoFrames--; }
                    else if (item.Kind == Kind.Audio) _audioBytes -= item.Bytes.Length;
                }
                // Written outside the lock so senders never wait on the socket.
                await _stream.WriteAsync(item.Bytes, _stop.Token).ConfigureAwait(false);
                SentBytes += item.Bytes.Length;
                if (item.Kind == Kind.Video) SentFrames++;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            Close("the computer stopped reading: " + ex.Message);
        }
    }

    private async Task PingLoop()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // The mark is the current clock, which lets the reader compute the round trip from
                // the pong.
                SendControl(Wire.PingFrame((ulong)_clock.ElapsedMilliseconds));
                await Task.Delay(PingEveryMs, _stop.Token).ConfigureAwait(false);
                // Checked every two seconds, so silence is caught somewhere between 6 and about 8
                // seconds after the car was last heard.
                if (_clock.ElapsedMilliseconds - Volatile.Read(ref _lastHeardMs) > SilentMs)
                { Close($"nothing came from the car for {SilentMs / 1000} seconds"); return; }
            }
        }
        catch (OperationCanceledException) { }
    }
}
