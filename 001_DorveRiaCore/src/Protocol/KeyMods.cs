namespace DorveRia.Core.Protocol;

/// <summary>What was held when a key went down: Command, Control, Option (here: Alt) and Shift.</summary>
[Flags]
public enum KeyMods : byte { None = 0, Ctrl = 1, Shift = 2, Alt = 4, Cmd = 8 }
