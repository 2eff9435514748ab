/*
 * Appends timestamped lines to a UTF-8 text file, keeps the last 400 in memory for display, and
 * can echo them to stderr. Every write happens under one lock, which keeps the file, the size
 * count and the in-memory queue in step across threads. When the counted size passes 2 MiB, the
 * file is moved aside to a single .old copy and a fresh file is opened.
 */
namespace DorveRia.Core.App;

/// <summary>
/// A little file with everything the program thinks is worth remembering: discovery packets,
/// connection attempts, why an attempt failed, changes of state. When two computers must
/// find each other and do not, "it doesn't work" is no use to anybody, and only a log can say
/// what it heard.
/// </summary>
public sealed class Log : IDisposable
{
    private const long MaxBytes = 2 * 1024 * 1024;
    private readonly string _file;
    private StreamWriter? _writer;
    private long _written;
    private readonly object _gate = new();
    private const int Remembered = 400;
    private readonly Queue<string> _recent = new();

    public Log(string file)
    {
        _file = file;
        Open();
    }

    /// <summary>Mirror lines to stderr as well.</summary>
    public bool Echo { get; set; }

    public void Write(string line)
    {
        string stamped = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
        lock (_gate)
        {
            // The line is kept even when the file could not be opened, so Recent still shows what
            // happened.
            _recent.Enqueue(stamped);
            while (_recent.Count > Remembered) _recent.Dequeue();
            try
            {
                if (_writer is not null)
                {
                    _writer.WriteLine(stamped);
                    // Counts characters plus one for the newline, so for mostly ASCII text the
                    // 2,097,152 threshold is reached after about 2 MiB.
                    _written += stamped.Length + 1;
                    if (_written > MaxBytes) Rotate();
                }
            }
            catch (Exception)
            {
                // The log saying it could not log is worth nothing and must never crash the program.
            }
        }
        if (Echo)
        {
            try { Console.Error.WriteLine(stamped); } catch (Exception) { }
        }
    }

    /// <summary>The last lines, newest last, for the console's copy of the log.</summary>
    public string[] Recent()
    {
        lock (_gate) return _recent.ToArray();
    }

    private void Open()
    {
        if (_file is null) return;
        try
        {
            var stream = new FileStream(_file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // The count starts from the existing length, so a file already near the limit rotates
            // soon after a restart.
            _written = stream.Length;
            _writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
        }
        catch (Exception)
        {
            _writer = null;
        }
    }

    private void Rotate()
    {
        if (_file is null) return;
        try
        {
            _writer?.Dispose();
            _writer = null;
            // For log.txt this gives log.old.txt; deleting it first lets the move succeed when an
            // earlier rotation left one behind.
            string old = Path.ChangeExtension(_file, ".old.txt");
            File.Delete(old);
            File.Move(_file, old);
        }
        catch (Exception)
        {
        }
        Open();
    }

    public void Dispose()
    {
        lock (_gate) { _writer?.Dispose(); _writer = null; }
    }
}
