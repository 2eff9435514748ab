/*
 * Declares where pointer and keyboard input goes: positions as Pt, two mouse buttons, separate
 * Scroll and Wheel deltas, key codes with KeyMods, and plain text.
 */
using DorveRia.Core.Protocol;

namespace DorveRia.Core.Input;

/// <summary>
/// Where mouse and keyboard input for this computer is sent.
/// </summary>
public interface IInput
{
    bool Allowed { get; }

    void AskOnce();

    void MoveTo(Pt at);

    void Button(MouseButton button, bool down, Pt at, int clicks = 1);
    void Drag(MouseButton button, Pt at);
    void Scroll(Pt at, double dx, double dy);
    void Wheel(Pt at, double dx, double dy);
    void Key(ushort macKey, bool down, KeyMods mods);
    void Type(string text);
}

public enum MouseButton { Left, Right }
