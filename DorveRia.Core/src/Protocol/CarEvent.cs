namespace DorveRia.Core.Protocol;

/// <summary>A pointer event (TYPE_TOUCH, §2.2). Action is the absolute ACTION_* value
/// from MotionEvent; Finger is the pointer id (echoed back in TYPE_TOUCH.finger);
/// X/Y are coordinates within VideoWidth × VideoHeight.</summary>
public sealed record TouchEvent(
    TouchAction Action,
    int Finger,
    int X,
    int Y,
    int VideoWidth,
    int VideoHeight) : CarEvent;

/// <summary>A key event (TYPE_KEY, §2.3): type=0 (down) / type=1 (up), a USB-HID
/// usage code, and the modifier bitmask.</summary>
public sealed record KeyEvent(
    bool Down,
    ushort Hid,
    KeyMods Mods) : CarEvent;

/// <summary>Committed composed text (TYPE_TEXT, §2.4), UTF-8; injected as PASTE, never per-scancode.</summary>
public sealed record TextEvent(string Text) : CarEvent;

/// <summary>A wheel/scroll event (TYPE_SCROLLEVT, §2.1 client→device).</summary>
public sealed record ScrollEvent(int X, int Y, int Dx, int Dy) : CarEvent;

/// <summary>Request an immediate IDR keyframe (TYPE_KEY_FRAME, §2.5). Bodyless.</summary>
public sealed record KeyFrameRequest() : CarEvent;

/// <summary>The client's current view (TYPE_VIEWSIZE, §2.6). The device reads this
/// each new stream and reshapes to it — no renegotiation needed.</summary>
public sealed record ViewSizeEvent(int Width, int Height, int Dpi) : CarEvent;

/// <summary>Reply to a Ping (TYPE_PONG, §5): echoes the ping's 8-byte mark verbatim.</summary>
public sealed record PongEvent(ulong Mark) : CarEvent;

/// <summary>Close the session with a UTF-8 reason (TYPE_BYE, §5).</summary>
public sealed record CarByeEvent(string Reason) : CarEvent;

/// <summary>The device's current screen size/density (TYPE_CARVIEW, §4.1 — OUTBOUND only). The harness
/// surfaces this to a caller (e.g. a test server driving captures) that needs to know the screen pixel
/// dims for setViewSize. The client-side ViewSizeEvent is what the device reads to reshape the stream.</summary>
public sealed record CarView(int Width, int Height, int Dpi);
