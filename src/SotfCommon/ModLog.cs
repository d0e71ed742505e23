using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BelneTro.SotfCommon;

/// <summary>
/// One log source for the whole plugin: detail lines only while full logging is on, and lines
/// written once or only when a value changes.
/// </summary>
public static class ModLog
{
    private static ManualLogSource _log = null!;
    private static ConfigEntry<bool>? _full;
    private static readonly HashSet<string> Seen = new();
    private static readonly Dictionary<(int, string), int> Last = new();

    // Called once the full-logging setting is bound. A new start forgets what was written before.
    public static void Init(ManualLogSource log, ConfigEntry<bool> full)
    {
        _log = log;
        _full = full;
        Seen.Clear();
        Last.Clear();
    }

    // Read from the setting each time, so a change made while the game runs applies at once.
    public static bool Full => _full != null && _full.Value;

    // A detail line, written at Info only while Full.
    public static void Trace(string text)
    {
        if (Full)
            _log.LogInfo(text);
    }

    // Written the first time its key is seen, whatever Full says.
    public static void Once(string key, string text, LogLevel level)
    {
        if (Seen.Add(key))
            _log.Log(level, text);
    }

    // True the first time an id and what are given, and whenever the value differs from the last
    // one given for them; the value is recorded either way.
    public static bool Changed(int id, string what, int value)
    {
        var changed = !Last.TryGetValue((id, what), out var last) || last != value;
        Last[(id, what)] = value;
        return changed;
    }
}
