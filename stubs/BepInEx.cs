// Stand-in for the BepInEx IL2CPP loader's API: the plugin attribute and base class, the config
// folder, the log sources that print to the console, and the config file, really read and written.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name) = (GUID, Name);
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // Set by the host before any plugin is made.
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // The loader makes the plugin: its log is named after the plugin, its config file after its id.
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("No BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        // One console line per message, with its level and source.
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
            => (ConfigFile, Definition, Description) = (file, definition, description);

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal abstract string DefaultText { get; }
        public abstract string GetSerializedValue();

        // Text that does not parse as the entry's type leaves the value as it is.
        public abstract void SetSerializedValue(string value);

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        internal static bool TryRead(Type type, string text, out object? value)
        {
            text = text.Trim();
            bool ok;
            (ok, value) = type switch
            {
                _ when type == typeof(string) => (true, text),
                _ when type == typeof(bool) => (bool.TryParse(text, out var b), b),
                _ when type == typeof(int) => (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i), i),
                _ when type == typeof(float) => (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f), f),
                _ when type.IsEnum => (Enum.TryParse(type, text, true, out var e), e),
                _ => (false, null),
            };
            return ok;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, description) => _value = _default = defaultValue;

        // A new value is saved at once while the file's SaveOnConfigSet is on.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                    ConfigFile.Save();
            }
        }

        internal override string DefaultText => Write(_default!);
        public override string GetSerializedValue() => Write(_value!);

        public override void SetSerializedValue(string value)
        {
            if (TryRead(typeof(T), value, out var read))
                Value = (T)read!;
        }

        // The file's own line, read when the entry is bound: nothing is saved for it.
        internal void Take(string text)
        {
            if (TryRead(typeof(T), text, out var read))
                _value = (T)read!;
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        // The file's lines that no entry took, kept in the file at each save.
        private readonly List<(ConfigDefinition Definition, string Text)> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                var section = "";
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']'))
                        section = line[1..^1].Trim();
                    else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is var eq and > 0)
                        _orphans.Add((new ConfigDefinition(section, line[..eq].Trim()), line[(eq + 1)..].Trim()));
                }
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.Find(e => e.Definition == definition) is { } bound)
                return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            var line = _orphans.FindIndex(o => o.Definition == definition);
            if (line >= 0)
            {
                // The line is the entry's from now on.
                entry.Take(_orphans[line].Text);
                _orphans.RemoveAt(line);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.RemoveAll(e => e.Definition == key) > 0;

        // Each bound entry under its section with its description as a comment, then the lines no
        // entry took.
        public void Save()
        {
            var sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Select(o => o.Definition.Section)).Distinct();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var section in sections)
            {
                w.WriteLine($"[{section}]");
                foreach (var e in _entries.Where(e => e.Definition.Section == section))
                {
                    w.WriteLine();
                    w.WriteLine($"## {e.Description}");
                    w.WriteLine($"# Default value: {e.DefaultText}");
                    w.WriteLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                }
                foreach (var o in _orphans.Where(o => o.Definition.Section == section))
                {
                    w.WriteLine();
                    w.WriteLine($"{o.Definition.Key} = {o.Text}");
                }
                w.WriteLine();
            }
        }
    }
}
