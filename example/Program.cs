// The example plays the host's part: the loader's (the config folder, the plugin made and its Load
// called) and the game's (the stand-in scene, driven by one typed command a line). No logic of the
// plugin is here; the plugin's log is printed as it comes.
using System.Globalization;
using BepInEx;
using StandIns;
using UnityEngine;

const string Commands = "hold ITEM | look YAW PITCH | aim | release | fire | creature X Y Z | wall X Y Z | hurt N | menu | backpack | run N | screen";

// The config folder is the first argument when one is given, otherwise BepInEx/config under the
// working folder. It is made absolute and created before the plugin loads, so the plugin always
// finds a folder for its settings.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
Directory.CreateDirectory(Paths.ConfigPath);
// The plugin is made and loaded before TheGame.Start builds the scene, the order a loader and then
// the game would follow.
new ProjectileCam.Plugin().Load();
TheGame.Start();
Console.WriteLine($"Scene ready. Items: {string.Join(", ", TheGame.ItemNames)}");
Console.WriteLine($"Commands: {Commands}");

string? line;
// Reads commands until standard input ends. Blank lines are skipped without being echoed.
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    Console.WriteLine($"> {line.Trim()}");
    // Arguments are parsed with the invariant culture, so 0.5 works whatever the system locale. A
    // missing word throws IndexOutOfRangeException and a non-number throws FormatException; both
    // land in the catch below.
    float At(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    Vector3 Point() => new(At(1), At(2), At(3));
    try
    {
        switch (words[0])
        {
            case "hold":
                if (!TheGame.Hold(words.Length > 1 ? words[1] : ""))
                    Console.WriteLine($"No item {words[1]}. Items: {string.Join(", ", TheGame.ItemNames)}");
                break;
            case "look": TheGame.Look(At(1), At(2)); break;
            case "aim": TheGame.Aim(); break;
            case "release": TheGame.Release(); break;
            case "fire":
                if (!TheGame.Fire())
                    Console.WriteLine("Nothing to fire: no ranged weapon in hand.");
                break;
            case "creature": TheGame.Creature(Point()); break;
            case "wall": TheGame.Wall(Point()); break;
            case "hurt": TheGame.Hurt(At(1)); break;
            case "menu": TheGame.Menu(); break;
            case "backpack": TheGame.Backpack(); break;
            case "run": TheGame.Run(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
            case "screen": PrintScreen(); break;
            default: Console.WriteLine($"Commands: {Commands}"); break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine($"Bad arguments. Commands: {Commands}");
    }
}

// What the screen shows now, read off the stand-in engine.
static void PrintScreen()
{
    var shown = ScreenView.Current();
    if (shown == null)
        Console.WriteLine("screen: projectile view hidden");
    else if (shown.FullScreen)
        Console.WriteLine($"screen: projectile view full screen, alpha {shown.Alpha:F2}");
    else
    {
        var w = shown.Window;
        // The corner comes from comparing the window's centre with the screen's. For x 1514, y
        // 642, 384x216 on 1920x1080: 1514 + 192 = 1706 > 960 gives right, and 642 + 108 = 750 >
        // 540 gives top, so a larger y counts as higher.
        var corner = (w.y + w.height / 2 > Screen.height / 2f ? "top " : "bottom ") + (w.x + w.width / 2 > Screen.width / 2f ? "right" : "left");
        var frame = shown.Frame is { } c ? $"frame {shown.FrameWidth:F0} px {c}" : "no frame";
        Console.WriteLine($"screen: projectile view in a window, {corner} corner, {w}; {frame}, alpha {shown.Alpha:F2}");
    }
    // Every camera not tagged MainCamera is listed as a projectile camera. Disabled ones are
    // included and shown as off.
    foreach (var cam in UnityEngine.Object.FindObjectsOfType<Camera>().Where(c => c.gameObject.tag != "MainCamera"))
        Console.WriteLine($"screen: projectile camera {(cam.enabled ? "on" : "off")} at {cam.transform.position} looking {cam.transform.forward}, " +
                          $"field of view {cam.fieldOfView:F0}" + (cam.targetTexture is { } t ? $", picture {t.width}x{t.height}" : ""));
}
