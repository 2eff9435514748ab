/*
 * Brackets each named part's startup with a marker file, starting-<part>.mark, in one folder.
 * Enter writes it and Leave deletes it, so a marker still present at the next launch means the run
 * ended between the two calls. The constructor checks the given parts for such markers and records
 * them as tripped. Tripped reports that state, and Forgive clears both the flag and the file.
 */
namespace DorveRia.Core.App;

/// <summary>
/// Notices a start that ends the program's life without raising an exception. Each start is
/// bracketed by a marker file; a marker found at the next launch means one start never came back.
/// That part is then not started by itself at this launch, until the person forgives it.
/// </summary>
public sealed class CrashGuard
{
    readonly string _folder;
    readonly Action<string> _log;
    /// <summary>
    /// Locked in Tripped and Forgive; the constructor fills it before the instance can be shared.
    /// </summary>
    readonly HashSet<string> _tripped = new(StringComparer.Ordinal);

    public CrashGuard(string folder, Action<string> log, params string[] parts)
    {
        _folder = folder;
        _log = log;
        foreach (var part in parts)
        {
            try
            {
                // An error while checking for the file leaves that part untripped.
                if (!File.Exists(Mark(part)))
                    continue;
                _tripped.Add(part);
                _log($"[guard] the last run ended while starting '{part}'; " +
                    "it is not started by itself this time");
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>True when this part is standing down because of a run that did not come back.</summary>
    public bool Tripped(string part)
    {
        lock (_tripped)
            return _tripped.Contains(part);
    }

    /// <summary>The person choosing to start it again, knowing the risk.</summary>
    public void Forgive(string part)
    {
        lock (_tripped)
            _tripped.Remove(part);
        // Deleting the marker keeps the next launch from tripping the part again.
        Remove(part);
    }

    public void Enter(string part)
    {
        try
        {
            Directory.CreateDirectory(_folder);
            // The local time is only informative; the constructor checks whether the file exists,
            // not what it contains.
            File.WriteAllText(Mark(part), DateTime.Now.ToString("s"));
        }
        catch (Exception error)
        {
            _log($"[guard] could not write the mark for '{part}': {error.Message}");
        }
    }

    /// <summary>
    /// Only the marker is deleted; a part tripped at this launch stays tripped until Forgive.
    /// </summary>
    public void Leave(string part) => Remove(part);

    void Remove(string part)
    {
        try
        {
            // File.Delete does not throw for a missing file; other failures are ignored.
            File.Delete(Mark(part));
        }
        catch (Exception)
        {
        }
    }

    string Mark(string part) => Path.Combine(_folder, "starting-" + part + ".mark");
}
