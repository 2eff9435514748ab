/*
 * Resolves the data and logs folders once, when the type is first used, and tries to create each.
 * A non-empty GALVINEX_DATA_DIR makes both the same folder. Otherwise data goes under the
 * application-data folder, and logs go under Library/Logs on macOS or into the data folder
 * elsewhere. The settings and log file paths are built from these two folders.
 */
namespace DorveRia.Core.App;

/// <summary>
/// Where the program keeps its files on the computer.
///
/// The state folder and the logs folder may be the same on a platform; they are kept apart,
/// because a log is for reading and a state file is for the program. GALVINEX_DATA_DIR, when set,
/// redirects both.
/// </summary>
public static class AppPaths
{
    public const string FolderName = "DorveRia";

    /// <summary>
    /// Evaluated once, so setting GALVINEX_DATA_DIR after the first use changes nothing for this
    /// process.
    /// </summary>
    public static string Data { get; } = Make(
        Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR") is { Length: > 0 } fromEnvironment
            ? fromEnvironment
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                FolderName));

    public static string Logs { get; } = Make(
        Environment.GetEnvironmentVariable("GALVINEX_DATA_DIR") is { Length: > 0 } fromEnvironment
            ? fromEnvironment
            : OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Library", "Logs", FolderName)
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    FolderName));

    public static string SettingsFile => Path.Combine(Data, "settings.txt");
    public static string LogFile => Path.Combine(Logs, "log.txt");

    /// <summary>
    /// A creation failure is swallowed and the path is still returned, so the error only shows when
    /// a file in it is written.
    /// </summary>
    static string Make(string folder)
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception) { }
        return folder;
    }
}
