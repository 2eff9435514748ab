/*
 * What a real run needs from macOS beyond the screen and the input: the computer's name, the
 * privacy permissions and their settings pages, Finder, staying awake while showing, and a
 * relaunch, which macOS needs before a new screen recording permission takes effect.
 */
using System.Diagnostics;
using DorveRia.Platform;

namespace DorveRia.App.Mac;

internal sealed class MacPlatform(Action<string> log) : IPlatform
{
    // NSActivityUserInitiated with NSActivityIdleDisplaySleepDisabled: no sleep of the Mac or its display.
    private const ulong AwakeOptions = 0x00FFFFFFUL | (1UL << 40);

    private nint _activity;

    /// <summary>The first of the languages the user put in order in the system settings, such as "ru-RU".</summary>
    public static string? PreferredLanguage()
    {
        ObjC.LoadFramework("Foundation");
        nint languages = ObjC.Send(ObjC.Class("NSLocale"), ObjC.Sel("preferredLanguages"));
        return ObjC.Count(languages) > 0 ? ObjC.Text(ObjC.At(languages, 0)) : null;
    }

    public string ComputerName()
    {
        try
        {
            ObjC.LoadFramework("Foundation");
            if (ObjC.Text(ObjC.Send(ObjC.Send(ObjC.Class("NSHost"), ObjC.Sel("currentHost")), ObjC.Sel("localizedName"))) is { Length: > 0 } name) return name;
        }
        catch (Exception ex) { log("[mac  ] computer name: " + ex.Message); }
        return Environment.MachineName;
    }

    public bool ScreenAllowed() => MacScreenCapture.CGPreflightScreenCaptureAccess() != 0;

    public bool InputAllowed() => MacInput.Trusted();

    public void Ask(Permission permission)
    {
        log($"[mac  ] asking for {permission}");
        switch (permission)
        {
            // macOS shows its dialog only the first time; after that the settings page is the way.
            case Permission.Screen: if (MacScreenCapture.CGRequestScreenCaptureAccess() == 0) OpenSettings(permission); break;
            case Permission.Input: MacInput.Prompt(); if (!MacInput.Trusted()) OpenSettings(permission); break;
            default: OpenSettings(permission); break;
        }
    }

    public bool OpenSettings(Permission permission)
    {
        string page = permission switch
        {
            Permission.Screen => "Privacy_ScreenCapture",
            Permission.Input => "Privacy_Accessibility",
            _ => "Privacy_LocalNetwork",
        };
        return Open("x-apple.systempreferences:com.apple.preference.security?" + page);
    }

    public void Reveal(string path) => Open("-R", path);

    public void KeepAwake(bool on)
    {
        if (on == (_activity != 0)) return;
        nint info = ObjC.Send(ObjC.Class("NSProcessInfo"), ObjC.Sel("processInfo"));
        if (on)
        {
            _activity = ObjC.Retained(ObjC.SendActivity(info, ObjC.Sel("beginActivityWithOptions:reason:"), AwakeOptions, ObjC.String("Showing the screen on the car")));
            log("[mac  ] staying awake while showing");
        }
        else
        {
            ObjC.SendVoid(info, ObjC.Sel("endActivity:"), _activity);
            ObjC.CFRelease(_activity);
            _activity = 0;
            log("[mac  ] sleep allowed again");
        }
    }

    /// <summary>
    /// Starts a new copy once this one has gone, since only one copy may run; the caller closes
    /// this one when true comes back.
    /// </summary>
    public bool Relaunch()
    {
        string? path = Environment.ProcessPath;
        if (path is null) return false;
        int app = path.IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal);
        string start = app >= 0 ? "open -n '" + path[..(app + 4)] + "'" : "'" + path + "' &";
        try
        {
            Process.Start("/bin/sh", ["-c", $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.2; done; {start}"]);
            log("[mac  ] relaunching");
            return true;
        }
        catch (Exception ex)
        {
            log("[mac  ] relaunch: " + ex.Message);
            return false;
        }
    }

    private bool Open(params string[] args)
    {
        try
        {
            Process.Start("/usr/bin/open", args)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            log("[mac  ] open: " + ex.Message);
            return false;
        }
    }
}
