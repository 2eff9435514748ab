/*
 * Drives the Mac's mouse and keyboard by posting CoreGraphics events at the HID level, where they
 * look to every program like the user's own. macOS lets a program do that only with the
 * Accessibility permission, which Allowed reads and AskOnce asks for.
 */
using System.Runtime.InteropServices;
using DorveRia.Core.Input;
using DorveRia.Core.Protocol;

namespace DorveRia.App.Mac;

/// <summary>The input of a real run: CoreGraphics mouse, scroll and key events.</summary>
internal sealed class MacInput(Action<string> log) : IInput
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string ApplicationServices = "/System/Library/Frameworks/ApplicationServices.framework/ApplicationServices";

    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint(double x, double y)
    {
        public double X = x;
        public double Y = y;
    }

    // CGEventType values.
    private const uint LeftDown = 1, LeftUp = 2, RightDown = 3, RightUp = 4, Moved = 5, LeftDragged = 6, RightDragged = 7;
    // kCGHIDEventTap: where the events of the real devices come in.
    private const uint HidTap = 0;
    // kCGMouseEventClickState: 2 makes a double click of the second down and up.
    private const uint ClickState = 1;
    // kCGScrollEventUnitPixel and kCGScrollEventUnitLine.
    private const uint Pixels = 0, Lines = 1;

    // CGEventFlags.
    private const ulong ShiftFlag = 1UL << 17, ControlFlag = 1UL << 18, AlternateFlag = 1UL << 19, CommandFlag = 1UL << 20, FunctionFlag = 1UL << 23;

    [DllImport(CoreGraphics)]
    private static extern nint CGEventCreateMouseEvent(nint source, uint type, CGPoint at, uint button);

    [DllImport(CoreGraphics)]
    private static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint wheelCount, int wheel1, int wheel2, int wheel3);

    [DllImport(CoreGraphics)]
    private static extern nint CGEventCreateKeyboardEvent(nint source, ushort key, byte down);

    [DllImport(CoreGraphics)]
    private static extern void CGEventSetLocation(nint ev, CGPoint at);

    [DllImport(CoreGraphics)]
    private static extern void CGEventSetFlags(nint ev, ulong flags);

    [DllImport(CoreGraphics)]
    private static extern void CGEventSetIntegerValueField(nint ev, uint field, long value);

    [DllImport(CoreGraphics)]
    private static extern unsafe void CGEventKeyboardSetUnicodeString(nint ev, nuint length, char* text);

    [DllImport(CoreGraphics)]
    private static extern void CGEventPost(uint tap, nint ev);

    [DllImport(ApplicationServices)]
    private static extern byte AXIsProcessTrusted();

    [DllImport(ApplicationServices)]
    private static extern byte AXIsProcessTrustedWithOptions(nint options);

    private bool _asked;
    // Scroll deltas come as fractions of a pixel; what is left over is kept for the next one.
    private double _restX, _restY;

    public bool Allowed => Trusted();

    public void AskOnce()
    {
        if (_asked) return;
        _asked = true;
        log("[input] asking macOS for the Accessibility permission");
        Prompt();
    }

    internal static bool Trusted() => AXIsProcessTrusted() != 0;

    /// <summary>Makes macOS show its own dialog that leads to the Accessibility settings.</summary>
    internal static void Prompt()
    {
        nint prompt = ObjC.Constant("ApplicationServices", "kAXTrustedCheckOptionPrompt", "AXTrustedCheckOptionPrompt");
        nint yes = ObjC.Send(ObjC.Class("NSNumber"), ObjC.Sel("numberWithBool:"), 1);
        AXIsProcessTrustedWithOptions(ObjC.Dictionary((prompt, yes)));
    }

    public void MoveTo(Pt at) => Post(CGEventCreateMouseEvent(0, Moved, new CGPoint(at.X, at.Y), 0));

    public void Button(MouseButton button, bool down, Pt at, int clicks = 1)
    {
        uint type = button == MouseButton.Left ? (down ? LeftDown : LeftUp) : (down ? RightDown : RightUp);
        nint ev = CGEventCreateMouseEvent(0, type, new CGPoint(at.X, at.Y), button == MouseButton.Left ? 0u : 1u);
        if (ev != 0) CGEventSetIntegerValueField(ev, ClickState, clicks);
        Post(ev);
    }

    public void Drag(MouseButton button, Pt at) =>
        Post(CGEventCreateMouseEvent(0, button == MouseButton.Left ? LeftDragged : RightDragged, new CGPoint(at.X, at.Y), button == MouseButton.Left ? 0u : 1u));

    /// <summary>A finger's scroll, in points: the content follows the finger.</summary>
    public void Scroll(Pt at, double dx, double dy)
    {
        _restX += dx;
        _restY += dy;
        int x = (int)_restX, y = (int)_restY;
        if (x == 0 && y == 0) return;
        _restX -= x;
        _restY -= y;
        ScrollEvent(at, Pixels, x, y);
    }

    /// <summary>A wheel's scroll, in notches.</summary>
    public void Wheel(Pt at, double dx, double dy)
    {
        int x = (int)Math.Round(dx), y = (int)Math.Round(dy);
        if (x == 0 && y == 0) { x = Math.Sign(dx); y = Math.Sign(dy); }
        ScrollEvent(at, Lines, x, y);
    }

    public void Key(ushort macKey, bool down, KeyMods mods)
    {
        nint ev = CGEventCreateKeyboardEvent(0, macKey, down ? (byte)1 : (byte)0);
        if (ev == 0) return;
        ulong flags = 0;
        if (mods.HasFlag(KeyMods.Shift)) flags |= ShiftFlag;
        if (mods.HasFlag(KeyMods.Ctrl)) flags |= ControlFlag;
        if (mods.HasFlag(KeyMods.Alt)) flags |= AlternateFlag;
        if (mods.HasFlag(KeyMods.Cmd)) flags |= CommandFlag;
        if (KeyMap.IsFunctionKey(macKey)) flags |= FunctionFlag;
        CGEventSetFlags(ev, flags);
        Post(ev);
    }

    /// <summary>Types text as it is, whatever the keyboard layout: each piece rides on a key event.</summary>
    public unsafe void Type(string text)
    {
        // A keyboard event carries at most 20 UTF-16 units.
        for (int i = 0; i < text.Length; i += 20)
        {
            string piece = text.Substring(i, Math.Min(20, text.Length - i));
            foreach (bool down in new[] { true, false })
            {
                nint ev = CGEventCreateKeyboardEvent(0, 0, down ? (byte)1 : (byte)0);
                if (ev == 0) continue;
                fixed (char* chars = piece) CGEventKeyboardSetUnicodeString(ev, (nuint)piece.Length, chars);
                Post(ev);
            }
        }
    }

    private void ScrollEvent(Pt at, uint units, int dx, int dy)
    {
        nint ev = CGEventCreateScrollWheelEvent2(0, units, 2, dy, dx, 0);
        if (ev != 0) CGEventSetLocation(ev, new CGPoint(at.X, at.Y));
        Post(ev);
    }

    private void Post(nint ev)
    {
        if (ev == 0)
        {
            log("[input] macOS made no event");
            return;
        }
        CGEventPost(HidTap, ev);
        ObjC.CFRelease(ev);
    }
}
