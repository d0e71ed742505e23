/*
 * Loads the BepInEx plugin. It runs the Decision and Launch self tests, binds every setting, moves
 * older defaults and older settings forward, then puts the CamWatcher component on a hidden
 * persistent object and applies the Harmony patches. The per-weapon [Weapons] switches are made
 * lazily by Box. Each one reads its own file line through a FileValue probe and falls back to its
 * 0.1.23 family line through OldValue. The one-time Flare and StunGun switch to off is tracked by
 * a marker file. BoxRangedItems walks the game's item list once it is filled and makes one switch
 * per ranged item. Box and its helpers rely on _config, which is only set near the end of Load.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Sons.Items.Core;
using UnityEngine;

namespace ProjectileCam;

/// <summary>
/// The plugin id string is also the Harmony id, and it prefixes the names of both marker files.
/// </summary>
[BepInPlugin("galteno.sotf.projectilecam", "ProjectileCam", Version)]
public class Plugin : BasePlugin
{
    internal const string Version = "0.1.34";
    /// <summary>
    /// Null until Load assigns it from Log, so nothing may log through it before Load starts.
    /// </summary>
    internal static ManualLogSource Logger = null!;
    /// <summary>
    /// Cache from an item key to its bound entry. A key asked for again gets the same entry back,
    /// so each key is bound, read and migrated only once per load.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, ConfigEntry<bool>> Boxes = new();
    /// <summary>
    /// Assigned only after all the Bind calls and setting moves in Load. Box, OldValue and
    /// BoxRangedItems use it and so must not run earlier.
    /// </summary>
    private static ConfigFile _config = null!;
    internal static ConfigEntry<Logic.When> FullScreenWhen = null!;
    internal static ConfigEntry<Logic.When> WindowWhen = null!;
    internal static ConfigEntry<Logic.When> PreviewWhen = null!;
    internal static ConfigEntry<Logic.Corner> WindowCorner = null!;
    internal static ConfigEntry<Logic.Framing> CameraFraming = null!;
    internal static ConfigEntry<int> PreviewRenderEveryFrames = null!;
    internal static ConfigEntry<int> WindowWidth = null!;
    internal static ConfigEntry<int> WindowHeight = null!;
    internal static ConfigEntry<int> MarginX = null!;
    internal static ConfigEntry<int> MarginY = null!;
    internal static ConfigEntry<int> FrameThickness = null!;
    internal static ConfigEntry<string> FrameColor = null!;
    internal static ConfigEntry<float> FieldOfView = null!;
    internal static ConfigEntry<float> Distance = null!;
    internal static ConfigEntry<float> Height = null!;
    internal static ConfigEntry<float> LingerSeconds = null!;
    internal static ConfigEntry<float> FadeSeconds = null!;
    internal static ConfigEntry<float> MaxFlightSeconds = null!;
    internal static ConfigEntry<float> CreatureCheckMetres = null!;
    internal static ConfigEntry<float> PreviewDistance = null!;
    internal static ConfigEntry<float> PreviewHeight = null!;
    internal static ConfigEntry<float> PreviewFieldOfView = null!;
    internal static ConfigEntry<float> PreviewUpdateSeconds = null!;
    internal static ConfigEntry<float> WindowResolution = null!;
    internal static ConfigEntry<float> FullScreenResolution = null!;
    internal static ConfigEntry<float> TurnMetres = null!;
    internal static ConfigEntry<float> SideMetres = null!;
    internal static ConfigEntry<float> Smoothing = null!;
    internal static ConfigEntry<float> MinDistanceMetres = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<bool> FollowEveryShot = null!;
    internal static ConfigEntry<bool> LightRendering = null!;
    internal static ConfigEntry<bool> AvoidWalls = null!;
    internal static ConfigEntry<bool> SkipMisses = null!;
    internal static ConfigEntry<bool> FullLogging = null!;
    internal static ConfigEntry<bool> PreviewTakesOver = null!;

    // True once the Flare and StunGun boxes were moved to their 0.1.27 default (the marker file).
    private static bool? _gunsMigrated;
    /// <summary>
    /// Lives in the BepInEx config folder. If the file exists, the Flare and StunGun migration
    /// already ran, and Box leaves those switches as the file has them.
    /// </summary>
    private static readonly string GunsMarker = Path.Combine(Paths.ConfigPath,
        "galteno.sotf.projectilecam.guns-0.1.27.done");
    /// <summary>
    /// Null until OldValue first runs. Keys are family names from Decision.OldBoxes, and values are
    /// the raw serialized texts found under [Weapons].
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string>? _oldBoxes;

    // True while anything may open a view.
    internal static bool IsChosen(string item)
        => Enabled.Value && (FollowEveryShot.Value || Box(item).Value);

    // Empty unless only FollowEveryShot chooses the item: then a note that its box is off.
    internal static string ChosenWhy(string item)
        => FollowEveryShot.Value && !Box(item).Value
            ? " (FollowEveryShot on, its [Weapons] box is off)"
            : "";

    // The [Weapons] box of an item, made the first time it is asked for: the file's own line,
    // else its 0.1.23 family box, else the default.
    internal static ConfigEntry<bool> Box(string item, int id = 0)
    {
        // The id only shapes the description at the first Bind, so an id passed on a later call
        // for the same item has no effect.
        if (Boxes.TryGetValue(item, out var hit))
        {
            return hit;
        }

        // Saving on set is switched off during the Bind, SetSerializedValue and migration steps,
        // so the single Save below writes the file once. The finally block restores the caller's
        // setting even if a step throws.
        var writing = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try
        {
            // The line's serialized text as the file holds it, or null when the file has no line
            // for this item.
            var fileValue = FileValue(_config, "Weapons", item);
            // For example, "Rifle" has family Firearm, so it gets false. "RopeGun" has no family
            // and is not in GunsOffSince0127, so it gets true.
            var on = Logic.Decision.OnByDefault(item);
            var box = _config.Bind("Weapons", item, on,
                $"Follow the projectiles of this item ({item}{(id != 0 ? $", item id {id}" : "")})"
                + $" and show its aim preview. Default {(on ? "true" : "false: guns are off by default, the rope gun excepted")}.");
            // Precedence: the item's own line first, then its family's old line, then nothing,
            // which leaves the Bind default. For example, a "CraftedBow" with no line takes the
            // text of an old "Bow" line.
            var serialized = fileValue ?? OldValue(Logic.Decision.OldBox(item));
            if (serialized != null)
            {
                box.SetSerializedValue(serialized);
            }

            // Applies only to a value that came from the file or a family line and is on, while
            // the marker is absent, for Flare or StunGun. A switch made from the default is
            // already off. For example, "Flare = true" with no marker becomes false and is logged.
            if (serialized != null && box.Value && !GunsMigrated()
                && Array.IndexOf(Logic.Decision.GunsOffSince0127, item) >= 0)
            {
                // Older files hold these two on; the new default is off, moved once.
                box.Value = false;
                Logger.LogInfo($"[Weapons] {item}: off, the new default (was still on, the old default)");
            }

            // Cached before saving, so a later call returns this entry even if Save fails.
            Boxes[item] = box;
            // Writes the whole file once, including the new line and any migrated value, even
            // though saving on set is off.
            _config.Save();
            BelneTro.SotfCommon.ModLog.Trace(
                $"[Weapons] {item}: box made, {box.Value} ({(fileValue != null ? "from the file" : serialized != null ? "from its 0.1.23 family box" : "default")})");
            return box;
        }
        finally
        {
            // Runs on every exit path, including the early throw of a failed Bind.
            _config.SaveOnConfigSet = writing;
        }
    }

    // One switch per item of the game's item list carrying the ranged flag.
    internal static bool BoxRangedItems()
    {
        // False tells the caller that no switches were made yet, because the item database does
        // not exist yet.
        if (ItemDatabaseManager._instance == null)
        {
            return false;
        }

        var items = ItemDatabaseManager.Items;
        // An empty list counts like a missing one: nothing is boxed and the result is false.
        if (items == null || items.Count == 0)
        {
            // the game fills the list when its database is made.
            return false;
        }

        var found = 0;
        for (var i = 0; i < items.Count; i++)
        {
            // Null entries are skipped, and so is any item whose type lacks the flag bit tested
            // below.
            var data = items[i];
            // 512: the ranged flag of the item type.
            if (data == null || ((int)data._type & 512) == 0)
            {
                continue;
            }

            // BoxKey turns the name into a valid line key, for example " a=b[c] " into "a_b_c_".
            // Names that map to the same key share one cached switch.
            Box(Logic.Decision.BoxKey(data._name), data._id);
            // Counts ranged items, not distinct switches, so duplicate keys are counted more than
            // once.
            found++;
        }

        BelneTro.SotfCommon.ModLog.Trace($"[Weapons] {found} ranged items found in the game's item list");
        // Every ranged switch has been made above, so any Flare or StunGun migration already
        // happened inside Box. The marker is written only when it was absent.
        if (!GunsMigrated())
        {
            File.WriteAllText(GunsMarker, "Flare and StunGun boxes moved to their 0.1.27 default (off) once.");
        }
        // From here on, switches made later with an on value from the file stay on.
        _gunsMigrated = true;
        // True once the list has been walked, even when no item carried the flag.
        return true;
    }

    // The file's own value of the line, if it has one: a probe bound with a marker default reads
    // it out of the file, and is removed again.
    internal static string? FileValue(ConfigFile config, string section, string key)
    {
        // If the file has a line under this section and key, the probe takes its text. Otherwise
        // it keeps the marker default, which is read below as "no line".
        var probe = config.Bind(section, key, "\u0001", "Probe of an old line.");
        // The probe is removed at once so it does not stay bound under the key. The value is then
        // read from the probe entry itself.
        config.Remove(probe.Definition);
        return probe.Value == "\u0001" ? null : probe.Value;
    }

    // Whether the marker file of the gun migration exists; asked once, then cached.
    private static bool GunsMigrated()
        => _gunsMigrated ??= File.Exists(GunsMarker);

    // The family box a box would have had in 0.1.23, read off the file once. A Thrown box left
    // off counts as on unless the 0.1.22 marker file exists. The file keeps the old lines.
    private static string? OldValue(string? family)
    {
        // Built once per load. Later calls only look families up in the dictionary.
        if (_oldBoxes == null)
        {
            _oldBoxes = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var old in Logic.Decision.OldBoxes)
            {
                // Only families that have a line in the file are recorded. A missing family later
                // yields null.
                var fileValue = FileValue(_config, "Weapons", old);
                if (fileValue != null)
                {
                    _oldBoxes[old] = fileValue;
                }
            }

            // With no 0.1.22 marker, a Thrown line reading false (parsed after trimming, in any
            // letter case) is replaced by "true". Text that does not parse as a bool is kept as it
            // is.
            if (!File.Exists(Path.Combine(Paths.ConfigPath, "galteno.sotf.projectilecam.thrown-0.1.22.done"))
                && _oldBoxes.TryGetValue("Thrown", out var thrownBox)
                && bool.TryParse(thrownBox.Trim(), out var thrownOn)
                && !thrownOn)
            {
                _oldBoxes["Thrown"] = "true";
            }
        }

        // Null for an item with no family, such as "RopeGun", and for a family with no line.
        return family != null && _oldBoxes.TryGetValue(family, out var value) ? value : null;
    }

    /// <summary>
    /// Order matters. Self tests run first, then settings are bound, then moved, then _config is
    /// set, the watcher created and the patches applied.
    /// </summary>
    public override void Load()
    {
        Logger = Log;
        // The self tests stop the load when a rule is wrong.
        Logic.Decision.SelfCheck();
        Logic.Launch.SelfCheck();
        // Computed before the [Debug] entry is bound below, since that binding adds the [Debug]
        // section to the file. True only for a file written without it.
        var wasInstalled = File.Exists(Config.ConfigFilePath)
            && !File.ReadAllText(Config.ConfigFilePath).Contains("[Debug]");
        Enabled = Config.Bind("General", "Enabled", true,
            "True = shots of the weapons ticked in [Weapons] (or all weapons with FollowEveryShot) " +
            "are followed by the camera. False = no camera from this mod.");
        // Defaults to Never, so full screen is off unless chosen. Window shots default to
        // AllShots.
        FullScreenWhen = Config.Bind("General", "FullScreenWhen", Logic.When.Never,
            "Which shots take your whole view along with the projectile (it comes back at once if " +
            "you lose health or aim again). AimedAtCreature = the predicted path hits an animal or " +
            "enemy.");
        // Read by IsChosen and passed to Decision.Choose as everyShot. Never still blocks a view.
        FollowEveryShot = Config.Bind("General", "FollowEveryShot", false,
            "True = every shot of every weapon is followed: all conditions are lifted at once (the " +
            "[Weapons] boxes, shots that hit nothing, shots landing close in [Skip], and " +
            "AimedAtCreature, which then counts as all shots). FullScreenWhen or WindowWhen set to " +
            "Never still never opens that view. Default false.");
        WindowWhen = Config.Bind("General", "WindowWhen", Logic.When.AllShots,
            "Which shots open the small window that follows the projectile (when the full-screen " +
            "view does not already take them).");
        PreviewWhen = Config.Bind("General", "PreviewWhen", Logic.When.AllShots,
            "While you aim (bow drawn, other weapons aimed), the window shows where the shot will " +
            "land, seen from where the projectile will come. Never = no preview. AimedAtCreature = " +
            "only when the predicted landing is on an animal or enemy. AllShots = whenever a " +
            "landing is predicted. Weapons with the game's own indicator (thrown spear, thrown " +
            "items, rope gun, flare gun) look at the game's own landing target. Default AllShots.");
        WindowCorner = Config.Bind("Window", "Corner", Logic.Corner.TopRight,
            "Screen corner of the window.");
        WindowWidth = Config.Bind("Window", "Width", 384,
            "Window width, in pixels of a 1080p screen (scales with your resolution). Advised: 64 to 1920.");
        WindowHeight = Config.Bind("Window", "Height", 216,
            "Window height, in pixels of a 1080p screen. Advised: 36 to 1080.");
        MarginX = Config.Bind("Window", "MarginX", 20,
            "Gap between the window and the left or right screen edge, in pixels of a 1080p screen. Advised: 0 to 1920.");
        MarginY = Config.Bind("Window", "MarginY", 220,
            "Gap between the window and the top or bottom screen edge, in pixels of a 1080p screen. " +
            "Advised: 0 to 1080.");
        FrameThickness = Config.Bind("Window", "FrameThickness", 2,
            "Frame around the window, in pixels of a 1080p screen (scales with your resolution). " +
            "0 = no frame. Advised: 0 to 20.");
        FrameColor = Config.Bind("Window", "FrameColor", "#000000BF",
            "Frame colour, as #RRGGBB or #RRGGBBAA (the last two digits are opacity).");
        CameraFraming = Config.Bind("Camera", "Framing", Logic.Framing.Ride,
            "Ride (default) = fixed on the projectile, Distance behind and Height above it along its flight, no smoothing (like ArrowCam for Valheim). " +
            "Chase = behind the projectile, turning to the predicted impact near the end. " +
            "Side = beside the path, keeping projectile and target in frame. Behind = along the flight only.");
        TurnMetres = Config.Bind("Camera", "TurnMetres", 6f,
            "Chase: over the last metres before the predicted impact, the camera turns to face it. " +
            "0 = never turns. Advised: 0 to 50.");
        SideMetres = Config.Bind("Camera", "SideMetres", 2.5f,
            "Side: how far beside the path the camera rides, in metres. Advised: 0.5 to 20.");
        Smoothing = Config.Bind("Camera", "Smoothing", 0.08f,
            "Seconds the camera takes to settle on its new place each moment: higher = smoother, " +
            "lags more. 0 = no smoothing. Advised: 0 to 1.");
        AvoidWalls = Config.Bind("Camera", "AvoidWalls", true,
            "Keep the camera in front of trees, rocks and walls instead of seeing through them.");
        FieldOfView = Config.Bind("Camera", "FieldOfView", 60f,
            "Field of view of the projectile camera, in degrees. Advised: 20 to 120.");
        Distance = Config.Bind("Camera", "Distance", 0.8f,
            "How far behind the projectile the camera rides, in metres. Advised: 0 to 10.");
        Height = Config.Bind("Camera", "Height", 0.15f,
            "How far above the projectile the camera rides, in metres. Advised: -2 to 5.");
        LingerSeconds = Config.Bind("Camera", "LingerSeconds", 1.5f,
            "Seconds the view stays on the impact before fading. Advised: 0 to 10.");
        FadeSeconds = Config.Bind("Camera", "FadeSeconds", 0.4f,
            "Seconds the view takes to fade out. Advised: 0 to 5.");
        MaxFlightSeconds = Config.Bind("Camera", "MaxFlightSeconds", 8f,
            "Longest flight followed; past it the view stops as if the projectile had landed. Advised: 1 to 60.");
        CreatureCheckMetres = Config.Bind("Camera", "CreatureCheckMetres", 150f,
            "For weapons the game cannot predict (thrown spear): how far the screen centre is checked for what the shot is aimed at. " +
            "Advised: 5 to 500.");
        PreviewDistance = Config.Bind("Preview", "Distance", 4f,
            "How far back from the landing point the preview camera stands, along the path " +
            "the projectile will come by, in metres. Default 4. Advised: 1 to 20.");
        PreviewHeight = Config.Bind("Preview", "Height", 1.5f,
            "How far above the landing point the preview camera stands, in metres. " +
            "Default 1.5. Advised: 0 to 10.");
        PreviewFieldOfView = Config.Bind("Preview", "FieldOfView", 50f,
            "Field of view of the preview camera, in degrees. Default 50. Advised: 20 to 90.");
        PreviewUpdateSeconds = Config.Bind("Preview", "UpdateSeconds", 0.1f,
            "Seconds between two checks of your aim and of the predicted landing point; the " +
            "camera glides between them. Lower = follows your aim more closely, costs a little " +
            "more. Default 0.1. Advised: 0.05 to 0.5.");
        PreviewTakesOver = Config.Bind("Preview", "TakesOver", true,
            "True = aiming again while a shot is still followed (window or full screen) switches at " +
            "once to the aim preview; the followed shot is dropped. A weapon still aimed as its shot " +
            "leaves (slingshot, crossbow) counts once you aim it again. False = the followed shot " +
            "keeps the view until it ends, the preview comes after. Default true.");
        SkipMisses = Config.Bind("Skip", "SkipMisses", true,
            "No view for a shot whose predicted path hits nothing.");
        // Passed to Decision.Skip. A value of 0 or less skips no shot for distance. For example,
        // with 8, a predicted impact at 3 metres opens no view.
        MinDistanceMetres = Config.Bind("Skip", "MinDistanceMetres", 8f,
            "No view when the predicted impact is closer than this, in metres " +
            "(the flight would be too short to see). 0 = always. Advised: 0 to 100.");
        WindowResolution = Config.Bind("Performance", "WindowResolution", 1.0f,
            "Sharpness of the window: 1 = one image pixel per screen pixel (default, as sharp as " +
            "your own view), 0.5 = half (cheaper, blurrier). The projectile camera only draws " +
            "while a projectile is followed. Advised: 0.5 to 1.");
        FullScreenResolution = Config.Bind("Performance", "FullScreenResolution", 1.0f,
            "Same, for the full-screen view (default 1). Advised: 0.5 to 1.");
        PreviewRenderEveryFrames = Config.Bind("Performance", "PreviewRenderEveryFrames", 1,
            "The aim preview draws the scene once every this many frames: 1 = every frame " +
            "(smoothest), 2 = every other frame (half the cost of the preview). Default 1. Advised: 1 to 4.");
        LightRendering = Config.Bind("Performance", "LightRendering", false,
            "True = skip the costliest effects (volumetric fog, screen-space reflections and " +
            "shadows, ambient occlusion, motion blur, depth of field) on the projectile camera " +
            "only: cheaper, but flatter and foggier than your own view. Default false.");
        FullLogging = Config.Bind("Debug", "FullLogging", false,
            "True = the BepInEx log gets every step useful to diagnose a problem: each shot seen, " +
            "its prediction and why it opened a view or not, and what each view cost (frame time " +
            "before and during, mod code per frame). False = only loading, version and errors. " +
            "Default false.");
        // Needs FullLogging already bound, which is why it comes after the last Bind.
        BelneTro.SotfCommon.ModLog.Init(Logger, FullLogging);

        // Only values still equal to the old 0.5 default are raised. For example, a window
        // resolution of 0.75 is kept.
        if (wasInstalled)
        {
            // An older file (one without [Debug]) still holding the old defaults is moved to the
            // new ones, once. A value changed since does not match and is left as it is.
            if (WindowResolution.Value == 0.5f)
            {
                WindowResolution.Value = 1.0f;
            }
            if (FullScreenResolution.Value == 0.5f)
            {
                FullScreenResolution.Value = 1.0f;
            }
            // Light rendering now defaults to off.
            if (LightRendering.Value)
            {
                // Any older file with light rendering on is switched off, since its value cannot
                // be told apart from the old default.
                LightRendering.Value = false;
            }
        }

        SettingMove.Move(Config, "View", "FullScreenWhen", FullScreenWhen);
        SettingMove.Move(Config, "View", "WindowWhen", WindowWhen);

        // Captured before the LogShots move, so a FullLogging value already on is set back to on
        // whatever the move leaves.
        var wasOn = FullLogging.Value;
        SettingMove.Move(Config, "Debug", "LogShots", FullLogging);
        if (wasOn)
        {
            FullLogging.Value = true;
        }

        // From this point on, Box, OldValue and BoxRangedItems can run.
        _config = Config;

        // Registration with IL2CPP must come before AddComponent below, or the injected type
        // cannot be added.
        ClassInjector.RegisterTypeInIl2Cpp<CamWatcher>();
        var host = new GameObject("ProjectileCam");
        // The host survives scene loads, and its hide flags keep it out of the hierarchy and out
        // of saved scenes.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.hideFlags = HideFlags.HideAndDontSave;
        host.AddComponent<CamWatcher>();

        // A patch failure is logged and the load still finishes. The watcher then exists but
        // receives no shots.
        try
        {
            new Harmony("galteno.sotf.projectilecam").PatchAll(typeof(Patches.ShotPatches).Assembly);
        }
        catch (Exception e)
        {
            Logger.LogError($"Shot patches not installed, no view will open: {e.Message}");
        }
        Logger.LogInfo($"ProjectileCam {Version} loaded");
    }
}
