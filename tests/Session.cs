using System.Reflection;
using BepInEx;
using HarmonyLib;
using StandIns;
using UnityEngine;

// The plugin and the game keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectileCam.Tests;

// One game session a test, started as the loader and the game start it: a clean config folder
// (with the settings file and marker files a test gives), a new world, the plugin made and loaded,
// then the stand-in scene. The plugin's log is kept as the loader prints it.
internal static class Session
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), $"projectilecam-tests-{Environment.ProcessId}");
    private static StringWriter _log = new();

    // Set before Plugin is first touched: its marker paths are fixed then.
    static Session() => Paths.ConfigPath = Folder;

    public static string SettingsPath => Path.Combine(Folder, "galteno.sotf.projectilecam.cfg");
    public static string Settings => File.ReadAllText(SettingsPath);
    public static string Log => _log.ToString();
    public static string Marker(string name) => Path.Combine(Folder, $"galteno.sotf.projectilecam.{name}.done");

    public static void Load(string? settings = null, string[]? markers = null, (string, Kind)[]? items = null)
    {
        // A new process in the game: no patches, objects or remembered boxes and errors are left.
        new Harmony("tests").UnpatchAll("galteno.sotf.projectilecam");
        Engine.Reset();
        Static<Plugin>("Boxes").Clear();
        Static<Plugin>("_gunsMigrated", null);
        Static<Plugin>("_oldBoxes", null);
        Static<CamWatcher>("ErrorsLogged").Clear();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
        Directory.CreateDirectory(Folder);
        if (settings != null)
            File.WriteAllText(SettingsPath, settings);
        foreach (var marker in markers ?? [])
            File.WriteAllText(Marker(marker), "");
        Console.SetOut(_log = new StringWriter());

        new Plugin().Load();
        TheGame.Start(items);
    }

    // The value of a line of the settings file, null when the file has none.
    public static string? Setting(string section, string key)
    {
        var inSection = false;
        foreach (var line in File.ReadAllLines(SettingsPath))
        {
            if (line.StartsWith('['))
                inSection = line == $"[{section}]";
            else if (inSection && line.StartsWith(key + " = "))
                return line[(key.Length + 3)..];
        }
        return null;
    }

    // Frames at 60 per second, until a condition holds; false if it never did within the frames.
    public static bool RunUntil(Func<bool> done, int frames = 600)
    {
        for (var i = 0; i < frames; i++)
        {
            if (done())
                return true;
            TheGame.Run(1);
        }
        return done();
    }

    public static Overlay? Screen => ScreenView.Current();

    // The projectile camera, also while its view is closed.
    public static Camera Camera => UnityEngine.Object.FindObjectsOfType<Camera>().Single(c => c.gameObject.tag != "MainCamera");

    // The held weapon's last shot, some frames after it was fired.
    public static Ballistics.Bullet Fire(int frames = 1)
    {
        TheGame.Fire();
        TheGame.Run(frames);
        return TheGame.Weapon!.LastFiredProjectile!;
    }

    private static dynamic Static<T>(string name) => typeof(T).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static void Static<T>(string name, object? value) => typeof(T).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
}
