/*
 * Checks what Session.Load does to the settings file. Every setting must be written with its
 * default and description, values given in the starting text must survive, and older sections and
 * keys must be carried over. [Weapons] boxes must appear once TheGame has run a frame. Load takes
 * the starting text, the names of marker files already present, and an optional item list.
 * Session.Setting reads a key back, or null when it is missing. Session.Marker gives the path of a
 * marker file whose presence stops a one-time change from running again.
 */
using HarmonyLib;
using StandIns;

namespace ProjectileCam.Tests;

// Jobs 1 to 3: the load, the settings carried over from older files, the [Weapons] boxes.
public class SettingsTests
{
    [Fact]
    public void Load_writes_every_setting_with_its_default_and_description_keeps_the_users_values_and_hooks_the_game()
    {
        Session.Load("""
            [Camera]
            FieldOfView = 75
            """);

        var file = Session.Settings;
        foreach (var section in new[] { "General", "Window", "Camera", "Preview", "Skip", "Performance", "Debug" })
            Assert.Contains($"[{section}]", file);
        // Counts the default-value lines, one per setting, so adding or removing a setting changes
        // the expected 36.
        Assert.Equal(36, file.Split("# Default value:").Length - 1);
        Assert.Contains("## Screen corner of the window.\n# Default value: TopRight\nCorner = TopRight\n", file);
        Assert.Equal("75", Session.Setting("Camera", "FieldOfView"));
        // Exactly one CamWatcher must exist after the load.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<CamWatcher>());
        var hooked = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType!.Name}.{m.Name}").ToList();
        // The four patched game methods, compared in sorted order.
        Assert.Equal(["BulletHandler.UpdateBullets", "ProjectileImpactObject.Impact", "RangedWeapon.Shoot", "RangedWeapon.Throw"], hooked.Order());
        Assert.Contains("[Info   :ProjectileCam] ProjectileCam 0.1.34 loaded", Session.Log);
    }

    [Fact]
    public void An_older_file_gets_the_new_defaults_and_its_View_lines_move_to_General()
    {
        Session.Load("""
            [View]
            FullScreenWhen = AimedAtCreature
            WindowWhen = Never
            [Performance]
            WindowResolution = 0.5
            FullScreenResolution = 0.5
            LightRendering = true
            """);

        // Performance values from an older file are reset to the new defaults of 1, 1 and false,
        // even though the file set them.
        Assert.Equal(["1", "1", "false"], new[] { "WindowResolution", "FullScreenResolution", "LightRendering" }.Select(k => Session.Setting("Performance", k)));
        Assert.Equal("AimedAtCreature", Session.Setting("General", "FullScreenWhen"));
        Assert.Equal("Never", Session.Setting("General", "WindowWhen"));
        // The old [View] section is removed once its lines have moved.
        Assert.DoesNotContain("[View]", Session.Settings);
    }

    [Fact]
    public void Values_the_user_changed_stay_and_a_file_with_Debug_is_not_moved_to_the_new_defaults()
    {
        Session.Load("""
            [Performance]
            WindowResolution = 0.75
            FullScreenResolution = 0.5
            """);
        // 0.75 stays as the user set it, while FullScreenResolution at 0.5 moves to the default 1.
        Assert.Equal("0.75", Session.Setting("Performance", "WindowResolution"));
        Assert.Equal("1", Session.Setting("Performance", "FullScreenResolution"));

        // With a [Debug] section the file counts as current, so 0.5 and true are kept.
        Session.Load("""
            [Performance]
            WindowResolution = 0.5
            LightRendering = true
            [Debug]
            FullLogging = false
            """);
        Assert.Equal("0.5", Session.Setting("Performance", "WindowResolution"));
        Assert.Equal("true", Session.Setting("Performance", "LightRendering"));
    }

    [Fact]
    public void LogShots_moves_to_FullLogging_and_a_FullLogging_already_on_stays_on()
    {
        Session.Load("""
            [Debug]
            LogShots = true
            """);
        // LogShots true sets FullLogging true, and the old key is removed.
        Assert.Equal("true", Session.Setting("Debug", "FullLogging"));
        Assert.Null(Session.Setting("Debug", "LogShots"));

        Session.Load("""
            [Debug]
            FullLogging = true
            LogShots = false
            """);
        // A false LogShots does not turn off a FullLogging that is already true, and the key is
        // still removed.
        Assert.Equal("true", Session.Setting("Debug", "FullLogging"));
        Assert.Null(Session.Setting("Debug", "LogShots"));
    }

    [Fact]
    public void Each_ranged_item_gets_a_box_once_the_database_holds_items()
    {
        Session.Load();
        // Boxes are written only after the first frame, once the item database holds items.
        Assert.Null(Session.Setting("Weapons", "CraftedBow"));

        TheGame.Run(1);

        Assert.Contains("## Follow the projectiles of this item (CraftedBow, item id 1) and show its aim preview. Default true.", Session.Settings);
        var boxes = TheGame.DefaultItems.ToDictionary(i => i.Name, i => Session.Setting("Weapons", i.Name));
        // Bows and RopeGun default on and the listed guns off; Stick, not a ranged item, gets no
        // box.
        Assert.Equal("true", boxes["CraftedBow"]);
        Assert.Equal("true", boxes["RopeGun"]);
        Assert.All(new[] { "Rifle", "Revolver", "ShotgunPumpAction", "StunGun", "Flare" }, gun => Assert.Equal("false", boxes[gun]));
        Assert.Null(boxes["Stick"]);
        // Writing the boxes also leaves the guns marker, so the one-time gun change does not run
        // again.
        Assert.True(File.Exists(Session.Marker("guns-0.1.27")));
    }

    [Fact]
    public void A_files_own_line_wins_over_its_family_box_and_Thrown_left_off_reads_on_without_the_0122_marker()
    {
        const string Old = """
            [Weapons]
            Firearm = true
            Rifle = false
            Thrown = false
            """;
        Session.Load(Old);
        TheGame.Run(1);
        // Rifle's own false wins over Firearm, and Revolver, with no line of its own, takes
        // Firearm's true. Grenade reads on despite Thrown = false because the thrown marker is
        // absent.
        Assert.Equal("false", Session.Setting("Weapons", "Rifle"));
        Assert.Equal("true", Session.Setting("Weapons", "Revolver"));
        Assert.Equal("true", Session.Setting("Weapons", "Grenade"));

        // With the marker present, Thrown = false now holds for Grenade.
        Session.Load(Old, ["thrown-0.1.22"]);
        TheGame.Run(1);
        Assert.Equal("false", Session.Setting("Weapons", "Grenade"));
    }

    [Fact]
    public void Flare_and_StunGun_still_on_are_turned_off_once_after_a_full_pass_over_a_filled_list()
    {
        const string Old = """
            [Weapons]
            FlareGun = true
            StunGun = true
            """;
        // An empty item list is not a full pass, so no marker is written and the change can still
        // run later.
        Session.Load(Old, items: []);
        TheGame.Run(1);
        Assert.False(File.Exists(Session.Marker("guns-0.1.27")));

        Session.Load(Old);
        TheGame.Run(1);
        // Both boxes still on are turned off once, the change is logged and the marker is written.
        Assert.Equal("false", Session.Setting("Weapons", "Flare"));
        Assert.Equal("false", Session.Setting("Weapons", "StunGun"));
        Assert.Contains("[Weapons] Flare: off, the new default", Session.Log);
        Assert.True(File.Exists(Session.Marker("guns-0.1.27")));

        // With the marker present, boxes the user turns back on stay on.
        Session.Load(Old.Replace("FlareGun = true", "Flare = true"), ["guns-0.1.27"]);
        TheGame.Run(1);
        Assert.Equal("true", Session.Setting("Weapons", "Flare"));
        Assert.Equal("true", Session.Setting("Weapons", "StunGun"));
    }

    [Fact]
    public void An_item_name_with_reserved_characters_gets_a_valid_key_that_reads_back()
    {
        (string, Kind)[] modded = [(" Sling=shot [mk2] ", Kind.Bow)];
        Session.Load(items: modded);
        TheGame.Run(1);
        Assert.Equal("true", Session.Setting("Weapons", "Sling_shot _mk2_"));

        // A file that already holds false under the cleaned key must read back false instead of
        // getting a fresh default.
        Session.Load("""
            [Weapons]
            Sling_shot _mk2_ = false
            """, items: modded);
        TheGame.Run(1);
        Assert.Equal("false", Session.Setting("Weapons", "Sling_shot _mk2_"));
    }
}
