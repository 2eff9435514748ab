/*
 * The mouse and keyboard of the demonstration: each call the car's touches, keys and text turn
 * into is written to the log as one line, so that what they did can be read.
 */
using System.Globalization;
using DorveRia.Core.Input;
using DorveRia.Core.Protocol;

namespace DorveRia.App.Demo;

internal sealed class LoggingInput(Action<string> log) : IInput
{
    public bool Allowed => true;

    public void AskOnce() => log("[input] would ask for the Accessibility permission");

    public void MoveTo(Pt at) => log("[input] move to " + At(at));

    public void Button(MouseButton button, bool down, Pt at, int clicks = 1) =>
        log($"[input] {button} {(down ? "down" : "up")} at {At(at)}, click {clicks}");

    public void Drag(MouseButton button, Pt at) => log($"[input] {button} drag to {At(at)}");

    public void Scroll(Pt at, double dx, double dy) => log($"[input] scroll at {At(at)} by {Number(dx)},{Number(dy)}");

    public void Wheel(Pt at, double dx, double dy) => log($"[input] wheel at {At(at)} by {Number(dx)},{Number(dy)}");

    public void Key(ushort macKey, bool down, KeyMods mods) => log($"[input] key 0x{macKey:X2} {(down ? "down" : "up")} with {mods}");

    public void Type(string text) => log("[input] type \"" + text + "\"");

    private static string At(Pt at) => Number(at.X) + "," + Number(at.Y);

    private static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
