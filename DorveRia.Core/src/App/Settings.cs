/*
 * Keeps preferences as key=value lines in a small text file, loaded once in the constructor and
 * rewritten whole after any change. Only the known keys and keys starting with token. are kept,
 * and anything else in the file is dropped on the next save. Every property reads and writes the
 * shared dictionary under one lock. Each setter that changes a value saves at once through a
 * temporary file. Tokens are held per car along with the order in which they were set, and after a
 * new one is set only the eight most recent remain.
 */
using System.Globalization;

namespace DorveRia.Core.App;

/// <summary>
/// The small file where the things that should survive a restart are kept: this computer's own
/// name, the car it was last mirroring, and the tokens for each car. A missing or broken file is not
/// an error worth showing anybody: the defaults work, and the file is written again later.
/// </summary>
public sealed class Settings
{
    private const string ComputerIdKey = "computer-id";
    private const string LastCarKey = "last-car";
    private const string LastAddressKey = "last-car-address";
    private const string ManualAddressKey = "car-address";
    private const string AutoConnectKey = "auto-connect";
    private const string SoundKey = "sound";
    private const string QualityKey = "quality";
    private const string DisplayKey = "display";
    private const string ProgramLanguageKey = "program-language";
    private const string ScrollKey = "scroll-direction";
    private const string CursorKey = "show-cursor";
    private const string TokenPrefix = "token.";
    public const int MostTokens = 8;

    private static readonly string[] Keys = new[] {
        ComputerIdKey, LastCarKey, LastAddressKey, ManualAddressKey, AutoConnectKey,
        SoundKey, QualityKey, DisplayKey, ProgramLanguageKey, ScrollKey, CursorKey,
    };

    private readonly string _file;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    /// <summary>
    /// Holds both the named keys and the token. keys; Save separates them again by their prefix.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private readonly List<string> _tokenOrder = new();   // oldest first, most recent last

    public Settings(string? file, Action<string> log)
    {
        _file = file!;
        _log = log;
        try
        {
            if (file is null || !File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                // The line is split at the first '=' only, so a value may itself contain '=';
                // lines without any '=' are skipped.
                string[] parts = line.Split('=', 2);
                if (parts.Length != 2) continue;
                string key = parts[0].Trim();
                if (Keys.Contains(key))
                    _values[key] = parts[1].Trim();
                else if (key.StartsWith(TokenPrefix, StringComparison.Ordinal) &&
                         key.Length > TokenPrefix.Length)
                {
                    _values[key] = parts[1].Trim();
                    // A key repeated in the file keeps its last value and moves to the end of the
                    // order, the same way SetToken handles it.
                    _tokenOrder.Remove(key);
                    _tokenOrder.Add(key);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[settings] could not read {Path.GetFileName(file)}: {ex.Message}; using the defaults");
        }
    }

    /// <summary>The name this computer shows itself as. Created on first use, kept forever.</summary>
    public string ComputerId
    {
        get
        {
            lock (_gate)
            {
                string? existing = Get(ComputerIdKey);
                if (!string.IsNullOrEmpty(existing)) return existing!;
                // Guid format N gives 32 hex digits, and the first 16 follow the mac- prefix; Set
                // stores the result, so later calls return the same name.
                string made = "mac-" + Guid.NewGuid().ToString("N")[..16];
                Set(ComputerIdKey, made);
                return made;
            }
        }
    }

    /// <summary>The last car that was mirrored, with the address it was reached at.</summary>
    public (string carId, string address) LastCar
    {
        get => (Get(LastCarKey)!, Get(LastAddressKey)!);
        set { Set(LastCarKey, value.carId ?? ""); Set(LastAddressKey, value.address ?? ""); }
    }

    /// <summary>The address typed by hand, for a network where the broadcast does not reach.</summary>
    public string ManualAddress
    {
        get => Get(ManualAddressKey) ?? "";
        set => Set(ManualAddressKey, value.Trim());
    }

    /// <summary>
    /// Missing or unrecognised values count as on; only off, false, no or 0, in any letter case,
    /// turn these settings off.
    /// </summary>
    public bool AutoConnect { get => !IsOff(Get(AutoConnectKey)); set => Set(AutoConnectKey, value ? "on" : "off"); }
    public bool Sound { get => !IsOff(Get(SoundKey)); set => Set(SoundKey, value ? "on" : "off"); }
    /// <summary>
    /// Anything other than low or high, including a missing value, reads as normal and is stored as
    /// normal.
    /// </summary>
    public string Quality { get => Get(QualityKey) is "low" or "high" ? Get(QualityKey)! : "normal"; set => Set(QualityKey, value is "low" or "high" ? value : "normal"); }
    public uint Display
    {
        // NumberStyles.None rejects signs and spaces; an empty or missing value fails to parse and
        // reads as 0, which the setter in turn stores as an empty string.
        get => uint.TryParse(Get(DisplayKey), NumberStyles.None, CultureInfo.InvariantCulture, out uint value) ? value : 0;
        set => Set(DisplayKey, value == 0 ? "" : value.ToString(CultureInfo.InvariantCulture));
    }
    public string ProgramLanguage { get => Lang.Known(Get(ProgramLanguageKey)) ?? "auto"; set => Set(ProgramLanguageKey, Lang.Known(value) ?? "auto"); }
    /// <summary>Reads "reverse" for those who have turned the computer's mouse direction around.</summary>
    public bool ReverseScroll => Get(ScrollKey) == "reverse";
    public bool ShowCursor => !IsOff(Get(CursorKey));

    /// <summary>
    /// The token kept for one car. Kept apart for each car, and only ever as many as
    /// <see cref="MostTokens"/>, so a long life cannot grow the file.
    /// </summary>
    public string TokenFor(string? carId) => Get(TokenPrefix + Clean(carId)) ?? "";

    public void SetToken(string? carId, string token)
    {
        lock (_gate)
        {
            string key = TokenPrefix + Clean(carId);
            // Line breaks are replaced so a token can never spill onto a line of its own and be
            // read back as another key.
            _values[key] = token.Replace('\n', ' ').Replace('\r', ' ');
            _tokenOrder.Remove(key);
            _tokenOrder.Add(key);
            // With eight tokens stored, setting a token for a ninth car removes the one at index
            // 0, which is the least recently set.
            while (_tokenOrder.Count > MostTokens)
            {
                _values.Remove(_tokenOrder[0]);
                _tokenOrder.RemoveAt(0);
            }
            Save();
        }
    }

    /// <summary>
    /// Drops the token of one car. An empty <paramref name="carId"/> names the token for an
    /// unnamed car.
    /// </summary>
    public void ForgetToken(string? carId)
    {
        lock (_gate)
        {
            string key = TokenPrefix + Clean(carId);
            _tokenOrder.Remove(key);
            if (_values.Remove(key)) Save();
        }
    }

    /// <summary>
    /// What is written in the file about the program's own language, read without creating the
    /// file or a name for this computer, so the very first window can already speak it.
    /// </summary>
    public static string ReadProgramLanguage(string? file)
    {
        try
        {
            if (file is not null && File.Exists(file))
                foreach (string line in File.ReadAllLines(file))
                {
                    string[] parts = line.Split('=', 2);
                    // Returns on the first matching line; an unknown value gives auto.
                    if (parts.Length == 2 && parts[0].Trim() == ProgramLanguageKey)
                        return Lang.Known(parts[1].Trim()) ?? "auto";
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return "auto";
    }

    private static bool IsOff(string? value)
    {
        string? lower = value?.ToLowerInvariant();
        return lower is "off" or "false" or "no" or "0";
    }

    /// <summary>
    /// Removes whitespace and '=' and keeps at most 120 characters, so the id fits into a key that
    /// survives the split and trim on reading; for example, "car 1=a" becomes "car1a".
    /// </summary>
    private static string Clean(string? id) => new((id ?? "").Where(c => !char.IsWhiteSpace(c) && c != '=').Take(120).ToArray());

    private string? Get(string key) { lock (_gate) return _values.TryGetValue(key, out var value) ? value : null; }

    private void Set(string key, string value)
    {
        lock (_gate)
        {
            value = value.Replace('\n', ' ').Replace('\r', ' ');
            // An unchanged value returns before Save, so setting the same value again does not
            // rewrite the file.
            if (_values.TryGetValue(key, out var had) && had == value) return;
            _values[key] = value;
            Save();
        }
    }

    private void Save()
    {
        if (_file is null) return;
        try
        {
            // The file is written to a .new copy and then moved over the real one, so an
            // interrupted write leaves the previous file whole.
            string temporary = _file + ".new";
            // Named keys come first, then tokens in _tokenOrder order, so reloading rebuilds the
            // same oldest-to-newest order.
            IEnumerable<string> lines = _values.Where(pair => !pair.Key.StartsWith(TokenPrefix, StringComparison.Ordinal))
                .Select(pair => pair.Key + "=" + pair.Value)
                .Concat(_tokenOrder.Where(_values.ContainsKey).Select(key => key + "=" + _values[key]));
            File.WriteAllLines(temporary, lines);
            File.Move(temporary, _file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log("[settings] could not save: " + ex.Message);
        }
    }
}
