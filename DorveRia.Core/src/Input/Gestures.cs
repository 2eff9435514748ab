/*
 * A state machine that turns per-finger down, move and up events, stamped in milliseconds, into
 * IInput calls. The first finger down moves the pointer and waits. Moving past Slop before
 * LongPressMs scrolls; moving past Slop after it holds the left button and drags; lifting without
 * moving clicks. A second finger while waiting or scrolling hands the decision to both fingers
 * together: they pan (scroll), pinch (Command key steps) or tap (right click). Scroll samples feed
 * a fling that the caller advances by calling Tick. A new finger down stops the fling. After a
 * drag or two-finger gesture the state stays Done until every finger has lifted.
 */
namespace DorveRia.Core.Input;

/// <summary>
/// Turns raw contacts (one per finger: began, moved, ended) into commands: move the pointer,
/// scroll, hold and drag, zoom, right-click.
/// </summary>
public sealed class Gestures
{
    /// <summary>
    /// In Done, moves and lifts do nothing and a new finger cannot start a two-finger gesture; only
    /// lifting every finger returns to Idle.
    /// </summary>
    public enum Mode { Idle, Pending, Scrolling, Dragging, Two, Done }
    enum TwoMode { Undecided, Pan, Pinch }

    /// <summary>How long a finger has to stay still to hold the left button down.</summary>
    public const int LongPressMs = 500;
    /// <summary>Two clicks at most this far apart and this close together are a double click.</summary>
    public const int DoubleClickMs = 450;
    /// <summary>Two fingers tapped and let go like this are a right click.</summary>
    public const int TwoFingerTapMs = 350;
    /// <summary>One pinch step (zoom ×1.25 / ÷1.25).</summary>
    public const double PinchStep = 1.25;
    /// <summary>How far the spread of the fingers changes before the two together are a pinch.</summary>
    public const double PinchStart = 0.12;
    /// <summary>A finger lifted at least this fast (pixels per second) goes on as a fling.</summary>
    public const double FlingMinSpeed = 400;
    /// <summary>A fling stops once it is slower than this (pixels per second).</summary>
    public const double FlingStopSpeed = 30;
    /// <summary>Time constant of the fling’s deceleration, milliseconds.</summary>
    public const double FlingTimeConstantMs = 325;
    /// <summary>A fling never lasts longer than this, whatever is left of its speed.</summary>
    public const int FlingMaxMs = 2500;
    /// <summary>Only samples this recent are used to judge the speed at the lift.</summary>
    public const int VelocityWindowMs = 100;
    /// <summary>A finger that rested this long before lifting does not fling.</summary>
    public const int RestBeforeLiftMs = 60;
    /// <summary>macOS virtual keycodes of Command+plus and Command+minus.</summary>
    public const ushort ZoomInKey = 0x18;
    /// <summary>
    /// These are the same values KeyMap gives for the minus and equal keys.
    /// </summary>
    public const ushort ZoomOutKey = 0x1B;

    readonly IInput _input;
    /// <summary>
    /// The current position of every finger that is down, keyed by the caller's finger id.
    /// </summary>
    readonly Dictionary<int, Pt> _fingers = new();

    /// <summary>
    /// -1 means no finger. _first started the gesture and _second is the finger that joined it.
    /// </summary>
    int _first = -1;
    int _second = -1;
    long _downTime;
    /// <summary>
    /// The first finger's landing point; clicks, drag start and every scroll event are anchored
    /// here.
    /// </summary>
    Pt _downAt;
    /// <summary>
    /// The last position already passed to a scroll or drag, so each step sends only the movement
    /// since then.
    /// </summary>
    Pt _last;

    TwoMode _two;
    Pt _twoStartCentroid;
    Pt _twoLastCentroid;
    double _twoStartDistance;
    /// <summary>
    /// The distance at the last zoom step; it moves by PinchStep at each step, so partial progress
    /// toward the next step is kept.
    /// </summary>
    double _pinchReference;
    long _twoStart;
    /// <summary>
    /// The right click of a two-finger tap lands where the first finger went down, not between the
    /// fingers.
    /// </summary>
    Pt _twoTapAt;

    /// <summary>
    /// A far-past value meaning no earlier click. It is a quarter of long.MinValue so that now
    /// minus it cannot overflow, while staying far above DoubleClickMs.
    /// </summary>
    long _lastClickTime = long.MinValue / 4;
    Pt _lastClickAt;
    int _lastClicks;

    /// <summary>How far a finger may move, in pixels, and still count as still.</summary>
    public double Slop { get; set; } = 8;

    // The fling after a quick scroll: the last samples give the finger’s speed when it lifts,
    // then it is added to the scroll in decaying steps.
    readonly Queue<(long At, Pt Position)> _samples = new();
    bool _flinging;
    double _vx, _vy;              // pixels per second
    long _flingLast;
    long _flingStart;
    /// <summary>
    /// _flingLast is the time of the last fling step, _flingStart the time of the lift, and
    /// _flingAt the point the fling's scroll events are anchored to.
    /// </summary>
    Pt _flingAt;

    public Gestures(IInput input) => _input = input;

    /// <summary>Reverse the direction of every scroll.</summary>
    public bool ReverseScroll { get; set; }

    public Mode State { get; private set; } = Mode.Idle;

    public bool Flinging => _flinging;

    public void Down(int finger, Pt at, long now)
    {
        // A repeated down for a known finger is handled as a move.
        if (_fingers.ContainsKey(finger))
        {
            Move(finger, at, now);
            return;
        }
        _flinging = false;
        _fingers[finger] = at;
        // A third finger, or a second one during a drag, is only recorded; Move ignores it because
        // it is neither _first nor _second.
        if (_fingers.Count == 1)
        {
            _first = finger;
            _second = -1;
            State = Mode.Pending;
            _downAt = _last = at;
            _downTime = now;
            _samples.Clear();
            _input.MoveTo(at);
            return;
        }

        // A second finger while the first is still down: from here the two decide together.
        if ((State is Mode.Pending or Mode.Scrolling) && _second < 0)
        {
            _second = finger;
            // A second finger that joins an ongoing scroll keeps panning and is never judged as a
            // pinch.
            _two = State == Mode.Scrolling ? TwoMode.Pan : TwoMode.Undecided;
            var a = _fingers[_first];
            var b = _fingers[_second];
            _twoLastCentroid = _twoStartCentroid = Pt.Middle(a, b);
            // Clamped to at least 1 so the ratios in MoveTwo never divide by zero when both
            // fingers land on the same point.
            _twoStartDistance = _pinchReference = Math.Max(1, Pt.Distance(a, b));
            _twoStart = now;
            _twoTapAt = _downAt;
            // Cleared so that a later fling's speed comes only from the centroid's movement.
            _samples.Clear();
            State = Mode.Two;
        }
    }

    public void Move(int finger, Pt at, long now)
    {
        if (!_fingers.ContainsKey(finger))
            return;
        _fingers[finger] = at;

        switch (State)
        {
            case Mode.Pending when finger == _first:
                // Within Slop nothing happens, even after LongPressMs; the choice is made only on
                // leaving the slop or lifting. Example: held 600 ms, then moved 20 px, it drags;
                // moved 20 px after 200 ms, it scrolls.
                if (Pt.Distance(at, _downAt) <= Slop)
                    break;
                if (now - _downTime >= LongPressMs)
                {
                    State = Mode.Dragging;
                    // The button goes down at the landing point and is then dragged to the current
                    // point, so the drag starts where the finger landed.
                    _input.Button(MouseButton.Left, true, _downAt);
                    _input.Drag(MouseButton.Left, at);
                    _last = at;
                    // A drag breaks any double-click chain.
                    _lastClickTime = long.MinValue / 4;
                }
                else
                {
                    State = Mode.Scrolling;
                    // _last still equals _downAt here, so the distance travelled inside the slop
                    // is scrolled too.
                    ScrollBy(at - _last);
                    _last = at;
                    Sample(now, at);
                }
                break;

            case Mode.Scrolling when finger == _first:
                ScrollBy(at - _last);
                _last = at;
                Sample(now, at);
                break;

            case Mode.Dragging when finger == _first:
                _input.Drag(MouseButton.Left, at);
                _last = at;
                break;

            case Mode.Two when finger == _first || finger == _second:
                MoveTwo(now);
                break;
        }
    }

    void MoveTwo(long now)
    {
        var a = _fingers[_first];
        var b = _fingers[_second];
        var centroid = Pt.Middle(a, b);
        var distance = Math.Max(1.0, Pt.Distance(a, b));

        // A pinch is tested first: with a starting spread of 200 px, a spread below 176 or above
        // 224 is a pinch. Otherwise a centroid shift of more than Slop is a pan; otherwise the
        // pair stays undecided.
        if (_two == TwoMode.Undecided)
        {
            // Either the fingers part or they come together: a pinch. Or they travel together: a pan.
            if (Math.Abs(distance / _twoStartDistance - 1) > PinchStart)
                _two = TwoMode.Pinch;
            else if (Pt.Distance(centroid, _twoStartCentroid) > Slop)
                _two = TwoMode.Pan;
            else
                return;
        }

        if (_two == TwoMode.Pan)
        {
            // A pan scrolls by the centroid's movement, anchored at the first finger's landing
            // point.
            ScrollBy(centroid - _twoLastCentroid);
            _twoLastCentroid = centroid;
            Sample(now, centroid);
            return;
        }

        // Each growth of PinchStep over the reference sends one zoom. Example: reference 200 and
        // spread 320 give a ratio of 1.6, so zoom in and the reference becomes 250. That gives
        // 1.28, so zoom in again and the reference becomes 312.5. At 1.024 the loop stops, after
        // two zoom-ins.
        while (distance / _pinchReference >= PinchStep)
        {
            Zoom(ZoomInKey);
            _pinchReference *= PinchStep;
        }
        while (distance / _pinchReference <= 1 / PinchStep)
        {
            Zoom(ZoomOutKey);
            _pinchReference /= PinchStep;
        }
    }

    public void Up(int finger, Pt at, long now)
    {
        if (!_fingers.ContainsKey(finger))
            return;
        _fingers[finger] = at;

        switch (State)
        {
            case Mode.Pending when finger == _first:
                // The finger never left the slop: a long hold is a right click, a short one a left
                // click, both at the landing point.
                if (now - _downTime >= LongPressMs)
                    RightClick(_downAt);
                else
                    LeftClick(_downAt, now);
                State = Mode.Idle;
                break;

            case Mode.Scrolling when finger == _first:
                // The lifted position is added as a final sample only when the finger actually moved
                // before lifting.
                if (Pt.Distance(at, _last) > 0.5)
                {
                    ScrollBy(at - _last);
                    Sample(now, at);
                }
                // The fling uses the samples gathered during the scroll and is anchored at the
                // landing point.
                StartFling(now, _downAt);
                State = Mode.Idle;
                break;

            case Mode.Dragging when finger == _first:
                if (Pt.Distance(at, _last) > 0.5)
                    _input.Drag(MouseButton.Left, at);
                _input.Button(MouseButton.Left, false, at);
                State = Mode.Done;
                break;

            case Mode.Two when finger == _first || finger == _second:
                // A tap is an undecided pair where either finger lifts within TwoFingerTapMs of
                // the second landing. Lifting either finger ends the two-finger gesture in every
                // case; a pinch or a slow undecided lift sends nothing more.
                if (_two == TwoMode.Undecided && now - _twoStart <= TwoFingerTapMs)
                    RightClick(_twoTapAt);
                else if (_two == TwoMode.Pan)
                    StartFling(now, _downAt);
                State = Mode.Done;
                break;
        }

        _fingers.Remove(finger);
        if (_fingers.Count == 0)
        {
            // Once every finger is up, the next down starts a new gesture.
            State = Mode.Idle;
            _first = _second = -1;
        }
    }

    /// <summary>The input system could not be used or the contact vanished: release what we hold.</summary>
    public void Cancel(long now)
    {
        // Only a drag holds a button, and it is released at the last drag position; no other event
        // is sent for the other modes.
        if (State == Mode.Dragging)
            _input.Button(MouseButton.Left, false, _last);
        _fingers.Clear();
        _first = _second = -1;
        _flinging = false;
        State = Mode.Idle;
    }

    /// <summary>
    /// Moves the surface on by itself after the finger that moved it has lifted. Each step carries the
    /// remaining speed over the elapsed time, then the speed decays exponentially; the fling ends once it
    /// is slow enough or has run long enough.
    /// </summary>
    public void Tick(long now)
    {
        if (!_flinging)
            return;
        // dt is measured from the lift for the first step. A zero or negative dt sends nothing, so
        // repeated timestamps add no movement.
        var dt = now - _flingLast;
        if (dt <= 0)
            return;

        var decay = Math.Exp(-dt / FlingTimeConstantMs);
        // The step is the integral of the decaying speed over dt. Example: dt 16 ms gives decay ≈
        // 0.952 and step ≈ 0.0156 s, so at 1000 px/s it scrolls ≈ 15.6 px and the speed drops to ≈
        // 952. A whole fling travels at most speed × 0.325 s.
        var step = FlingTimeConstantMs / 1000 * (1 - decay);
        var dx = _vx * step;
        var dy = _vy * step;
        _vx *= decay;
        _vy *= decay;
        _flingLast = now;
        Emit(_flingAt, dx, dy);

        // Example: from 1000 px/s the speed falls below 30 after about 325 × ln(1000/30) ≈ 1140
        // ms; FlingMaxMs only ends slower decays.
        if (Math.Sqrt(_vx * _vx + _vy * _vy) < FlingStopSpeed || now - _flingStart > FlingMaxMs)
            _flinging = false;
    }

    public void StopFling() => _flinging = false;

    void LeftClick(Pt at, long now)
    {
        // A tap within DoubleClickMs of the last click and within twice Slop of it counts one more
        // click, capped at 3; otherwise the count starts again at 1. Both press and release carry
        // the count.
        var clicks = now - _lastClickTime <= DoubleClickMs && Pt.Distance(at, _lastClickAt) <= Slop * 2
            ? Math.Min(_lastClicks + 1, 3)
            : 1;
        _input.Button(MouseButton.Left, true, at, clicks);
        _input.Button(MouseButton.Left, false, at, clicks);
        _lastClickTime = now;
        _lastClickAt = at;
        _lastClicks = clicks;
    }

    void RightClick(Pt at)
    {
        _input.MoveTo(at);
        _input.Button(MouseButton.Right, true, at);
        _input.Button(MouseButton.Right, false, at);
        // A right click breaks the double-click chain.
        _lastClickTime = long.MinValue / 4;
    }

    void Zoom(ushort key)
    {
        _input.Key(key, true, Protocol.KeyMods.Cmd);
        _input.Key(key, false, Protocol.KeyMods.Cmd);
    }

    /// <summary>
    /// Finger scrolling is always anchored at the landing point, not at the finger's current
    /// position.
    /// </summary>
    void ScrollBy(Pt delta) => Emit(_downAt, delta.X, delta.Y);

    void Emit(Pt at, double dx, double dy)
    {
        // Zero movement is dropped before reversal, so ReverseScroll never sends an empty scroll.
        if (dx == 0 && dy == 0)
            return;
        if (ReverseScroll)
        {
            dx = -dx;
            dy = -dy;
        }
        _input.Scroll(at, dx, dy);
    }

    void Sample(long now, Pt at)
    {
        _samples.Enqueue((now, at));
        // Samples older than twice VelocityWindowMs are dropped, but at least two are kept so
        // StartFling always has a pair to filter.
        while (_samples.Count > 2 && now - _samples.Peek().At > VelocityWindowMs * 2)
            _samples.Dequeue();
    }

    /// <summary>
    /// Speed comes from only the first and last samples within VelocityWindowMs of the lift.
    /// Example: y 0 at 1000 ms, y 40 at 1050 ms, lift at 1060 ms gives 800 px/s, which flings. A
    /// last sample older than RestBeforeLiftMs, or equal sample times, gives no fling.
    /// </summary>
    void StartFling(long now, Pt anchor)
    {
        _flinging = false;
        if (_samples.Count < 2)
            return;

        var recent = _samples.Where(sample => now - sample.At <= VelocityWindowMs).ToList();
        _samples.Clear();
        if (recent.Count < 2)
            return;

        // A finger that rested before it lifted does not fling.
        var (then, to) = recent[^1];
        var (start, from) = recent[0];
        if (now - then > RestBeforeLiftMs || then <= start)
            return;

        var seconds = (then - start) / 1000.0;
        var vx = (to.X - from.X) / seconds;
        var vy = (to.Y - from.Y) / seconds;
        if (Math.Sqrt(vx * vx + vy * vy) < FlingMinSpeed)
            return;

        _vx = vx;
        _vy = vy;
        _flingLast = _flingStart = now;
        _flingAt = anchor;
        _flinging = true;
    }
}

/// <summary>A point on the remote surface, in the coordinates the daemon advertised in its hello.</summary>
public readonly record struct Pt(double X, double Y)
{
    /// <summary>
    /// Plain 2D arithmetic: midpoint, component-wise sum and difference, and Euclidean length and
    /// distance.
    /// </summary>
    public static Pt Middle(Pt a, Pt b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static double Distance(Pt a, Pt b) => (a - b).Length;
}
