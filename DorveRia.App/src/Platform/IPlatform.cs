namespace DorveRia.Platform;

/// <summary>A permission the operating system has to give before the program can do its work.</summary>
public enum Permission { Screen, Input, LocalNetwork }

/// <summary>What the program needs from the operating system beyond the screen and the input.</summary>
public interface IPlatform
{
    /// <summary>The name the car shows for this computer.</summary>
    string ComputerName();
    bool ScreenAllowed();
    bool InputAllowed();
    /// <summary>Asks the user for a permission, the way the system does it.</summary>
    void Ask(Permission permission);
    /// <summary>Opens the system settings page for a permission; false when none was opened.</summary>
    bool OpenSettings(Permission permission);
    /// <summary>Shows a file in the file manager.</summary>
    void Reveal(string path);
    /// <summary>Keeps the computer from sleeping while the car shows its screen.</summary>
    void KeepAwake(bool on);
    /// <summary>Starts a new copy of the program; true when the old one should close.</summary>
    bool Relaunch();
}
