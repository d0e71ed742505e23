/*
 * Runs the plugin against the StandIns scene and checks what the player would see through
 * ScreenView. Each scenario starts with Session.Load, which takes a settings text in INI form,
 * then sets up the weapon and scene with TheGame and fires. It then advances frames with
 * TheGame.Run or Session.RunUntil, and reads Session.Screen, Session.Camera and Session.Log. Every
 * assertion depends on how many frames have run since the shot, so inserting or removing a Run
 * call changes what a later check sees. Loops and helpers call Session.Load again for each case
 * rather than sharing one scene.
 */
using Ballistics;
using Sons.Gui;
using Sons.Items.Core;
using Sons.Weapon;
using StandIns;
using TheForest.Utils;
using UnityEngine;

namespace ProjectileCam.Tests;

// Jobs 4, 5 and 9: a shot followed in the window or full screen, and the rest after an error.
public class FollowTests
{
    /// <summary>
    /// Prepended to the settings wherever a test asserts on detailed log lines, such as the freeze
    /// reason or the closing frame counts.
    /// </summary>
    private const string FullLogging = "[Debug]\nFullLogging = true\n";

    [Fact]
    public void A_shot_is_ridden_in_the_window_then_frozen_at_its_impact_lingers_fades_and_closes()
    {
        Session.Load();
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 5);
        var bullet = Session.Fire(10);

        var view = Session.Screen!;
        Assert.False(view.FullScreen);
        Assert.Equal("x 1514, y 642, 384x216", view.Window.ToString());
        Assert.Equal((384, 216), (view.Picture!.width, view.Picture.height));
        var cam = view.Camera!;
        Assert.Equal(60f, cam.fieldOfView);
        // Ride: 0.8 m behind and 0.15 m above the projectile where the game moved it this frame.
        var seat = Quaternion.Inverse(cam.transform.rotation) * (cam.transform.position - bullet.transform.position);
        Assert.Equal((0f, 0.15f, -0.8f), (MathF.Round(seat.x, 2), MathF.Round(seat.y, 2), MathF.Round(seat.z, 2)));

        var impact = bullet.GetComponent<ProjectileImpactObject>()!;
        // After the impact the view freezes. For 80 frames the camera keeps the position it had at
        // the impact, stays on and stays fully opaque.
        Assert.True(Session.RunUntil(() => impact.LastImpact != null));
        var frozen = cam.transform.position;
        TheGame.Run(80);
        Assert.Equal(frozen, cam.transform.position);
        Assert.True(cam.enabled);
        Assert.Equal(1f, Session.Screen!.Alpha);
        // Twenty frames later the camera is off and the window is partly faded. Twenty more and
        // nothing is shown.
        TheGame.Run(20);
        Assert.False(cam.enabled);
        Assert.InRange(Session.Screen!.Alpha, 0.1f, 0.9f);
        TheGame.Run(20);
        Assert.Null(Session.Screen);
    }

    [Fact]
    public void A_shot_at_a_creature_takes_the_whole_screen_with_FullScreenWhen_AimedAtCreature()
    {
        // FullScreenResolution 0.5 halves the 1920x1080 screen, so the picture is 960x540.
        Session.Load(FullLogging + "[General]\nFullScreenWhen = AimedAtCreature\n[Performance]\nFullScreenResolution = 0.5\n");
        // The creature stands 30 m ahead at eye height, and pitch 3 aims at it. The second shot at
        // yaw 40 misses it, so that shot gets only a window.
        TheGame.Creature(new Vector3(0, 1.7f, 30));
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 3);
        Session.Fire();

        var view = Session.Screen!;
        Assert.True(view.FullScreen);
        Assert.Null(view.Frame);
        Assert.Equal((960, 540), (view.Picture!.width, view.Picture.height));

        Assert.True(Session.RunUntil(() => Session.Screen == null));
        TheGame.Look(40, 5);
        Session.Fire();
        Assert.False(Session.Screen!.FullScreen);
    }

    [Fact]
    public void An_error_in_a_hook_is_logged_once_closes_the_view_and_the_plugin_rests_five_seconds()
    {
        Session.Load();
        TheGame.Hold("CraftedBow");
        Session.Fire();
        Assert.NotNull(Session.Screen);
        var inventory = LocalPlayer.Inventory;
        // A second rifle that is not in hand. Its shot runs the plugin's hook while the inventory
        // is null.
        var other = TheGame.MakeItem(new ItemData { _name = "Rifle" }, Kind.Gun, null).GetComponent<RangedWeapon>()!;
        void Fail()
        {
            // The game lets go of the inventory while another weapon fires.
            LocalPlayer.Inventory = null;
            other.Shoot(Vector3.forward, 1f, 0);
            LocalPlayer.Inventory = inventory;
        }

        Fail();
        Assert.Null(Session.Screen);
        // Two hundred forty frames after the failure, a shot still opens nothing. After 60 more
        // frames, one does.
        TheGame.Run(240);
        Session.Fire();
        Assert.Null(Session.Screen);
        TheGame.Run(60);
        Session.Fire();
        Assert.NotNull(Session.Screen);
        Fail();
        Assert.Null(Session.Screen);
        // The view failed twice, but the error line must appear only once in the log.
        Assert.Single(Session.Log.Split('\n'), l => l.Contains("[Error  :ProjectileCam] ProjectileCam error, view closed, trying again in 5 s"));
    }

    [Fact]
    public void Shots_open_no_view_off_unticked_not_ours_skipped_or_Never_and_FollowEveryShot_lifts_the_box_and_skips()
    {
        // Reloads with the given settings, holds the item, looks 5 degrees up, and runs any scene
        // change. It then fires (by default TheGame.Fire), runs two frames, and reports whether
        // any view is shown.
        static bool Opens(string settings, string item = "CraftedBow", Action? scene = null, Action? fire = null)
        {
            Session.Load(settings);
            TheGame.Hold(item);
            TheGame.Look(0, 5);
            scene?.Invoke();
            (fire ?? (() => TheGame.Fire()))();
            TheGame.Run(2);
            return Session.Screen != null;
        }
        void Wall() => TheGame.Wall(new Vector3(0, 2, 6));

        Assert.True(Opens(""));
        Assert.False(Opens("[General]\nEnabled = false"));
        // A rifle shot opens no view under the default settings.
        Assert.False(Opens("", "Rifle"));
        Assert.False(Opens("", scene: () => TheGame.Weapon!._controlledByAI = true));
        // Another's bow at eye height, aimed as the player's: only its owner refuses it.
        Assert.False(Opens("", fire: () =>
        {
            var stranger = TheGame.MakeItem(new ItemData { _name = "CraftedBow" }, Kind.Bow, null);
            stranger.transform.SetPositionAndRotation(new Vector3(3, 1.7f, 0), Quaternion.Euler(-5, 0, 0));
            stranger.GetComponent<RangedWeapon>()!.Shoot(stranger.transform.forward, 1f, 0);
        }));
        // Pitch 90 aims the shot away from anything it could be followed to, so no view opens.
        Assert.False(Opens("", scene: () => TheGame.Look(0, 90)));
        // A wall 6 m ahead at 2 m height is in the way of the shot.
        Assert.False(Opens("", scene: Wall));
        Assert.False(Opens("[General]\nWindowWhen = Never"));
        Assert.False(Opens("[General]\nWindowWhen = AimedAtCreature"));
        // FollowEveryShot opens a view even for a rifle shot into that wall. WindowWhen = Never
        // still wins over it on the next line.
        Assert.True(Opens("[General]\nFollowEveryShot = true", "Rifle", Wall));
        Assert.False(Opens("[General]\nFollowEveryShot = true\nWindowWhen = Never"));
    }

    [Theory]
    [InlineData("", "game impact")]
    [InlineData("stuck", "projectile stopped moving (stuck in something)")]
    [InlineData("gone", "projectile gone (recycled by the game)")]
    [InlineData("hidden", "projectile hidden by the game")]
    [InlineData("reused", "projectile reused for another shot")]
    [InlineData("long", "flight longer than [Camera] MaxFlightSeconds")]
    public void A_flight_ends_at_its_own_impact_and_otherwise_when_stuck_gone_hidden_reused_or_too_long(string how, string why)
    {
        // MaxFlightSeconds is 0.5 only in the "long" case. The 8 used otherwise leaves room for
        // the other endings.
        Session.Load(FullLogging + "[Camera]\nMaxFlightSeconds = " + (how == "long" ? "0.5" : "8"));
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, how == "stuck" ? -5 : 5);
        // A projectile this fast lands farther than 5 m from where it was a frame before: its
        // impact is taken for another projectile's.
        if (how == "stuck")
            TheGame.Weapon!._projectile.speed = 600f;
        var bullet = Session.Fire(5);
        var other = TheGame.MakeItem(new ItemData { _name = "Rifle" }, Kind.Gun, null).GetComponent<RangedWeapon>()!;
        other._controlledByAI = true;
        // Impacts of another weapon, or far from the followed projectile, are not its own.
        var impact = bullet.GetComponent<ProjectileImpactObject>()!;
        // Two impacts the plugin must ignore. The first is at the projectile but comes from
        // another weapon. The second is from the followed weapon but 10 m above the projectile.
        // The log must name the second as too far away.
        impact.Impact(new SurfaceImpactInfo { rayHit = new RaycastHit { point = bullet.transform.position }, weapon = other });
        impact.Impact(new SurfaceImpactInfo { rayHit = new RaycastHit { point = bullet.transform.position + Vector3.up * 10 }, weapon = TheGame.Weapon! });
        // Each case ends the flight its own way: destroyed, hidden, or hidden and then fired again
        // by the other weapon. The empty case and the "stuck" case leave the projectile to the
        // game.
        if (how == "gone")
            UnityEngine.Object.Destroy(bullet.gameObject);
        if (how is "hidden" or "reused")
            bullet.gameObject.SetActive(false);
        if (how == "reused")
            other.Shoot(Vector3.up, 1f, 0);

        Assert.True(Session.RunUntil(() => Session.Log.Contains("view frozen")));
        Assert.Contains($"CraftedBow: {why}", Session.Log);
        // However the flight ends, the freeze is logged exactly once.
        Assert.Single(Session.Log.Split('\n'), l => l.Contains("view frozen"));
        Assert.Contains("m from the followed projectile ignored (farther than 5 m: another projectile)", Session.Log);
    }

    [Fact]
    public void Without_the_games_bullet_pass_LateUpdate_places_the_camera_and_the_closing_line_counts_those_frames()
    {
        Session.Load(FullLogging);
        TheGame.Hold("CraftedBow");
        // The game runs no bullet pass: the projectile is moved by hand, 1 m a frame.
        BulletHandler.Instance!.enabled = false;
        TheGame.Run(1);
        TheGame.Fire();
        var bullet = TheGame.Weapon!.LastFiredProjectile!;
        for (var frame = 0; frame < 20; frame++)
        {
            bullet.transform.position += Vector3.forward;
            TheGame.Run(1);
            // The shot flies straight along +z and is moved 1 m each frame. The camera must sit
            // 0.15 m above it and 0.8 m behind it in world axes on that same frame.
            Assert.Equal(bullet.transform.position + new Vector3(0, 0.15f, -0.8f), Session.Camera.transform.position);
        }
        bullet.gameObject.SetActive(false);

        Assert.True(Session.RunUntil(() => Session.Screen == null));
        Assert.Contains("camera placed right after the game moved the projectile on 0 flight frames, by our LateUpdate fallback on 21", Session.Log);
    }

    [Fact]
    public void A_full_screen_view_ends_at_once_when_hurt_dead_aiming_again_or_in_a_menu_or_the_backpack_and_a_window_at_death()
    {
        // The five ways out: a small hurt, aiming again, the pause menu, the backpack, and a hurt
        // of 100.
        foreach (var leave in new Action[] { () => TheGame.Hurt(5), TheGame.Aim, TheGame.Menu, TheGame.Backpack, () => TheGame.Hurt(100) })
        {
            Session.Load("[General]\nFullScreenWhen = AllShots");
            TheGame.Hold("CraftedBow");
            Session.Fire(5);
            Assert.True(Session.Screen!.FullScreen);
            leave();
            TheGame.Run(1);
            Assert.Null(Session.Screen);
            // Only the menu and the backpack leave a state to undo. The second call closes them,
            // and the full-screen view must still not return.
            if (!PauseMenu.IsActive && !LocalPlayer.IsInInventory)
                continue;
            // A window comes back when the menu or the backpack closes; a full-screen view does not.
            leave();
            TheGame.Run(1);
            Assert.Null(Session.Screen);
        }

        // A crossbow still aimed as its bolt leaves keeps the full-screen view; aiming again ends it.
        Session.Load("[General]\nFullScreenWhen = AllShots");
        TheGame.Hold("Crossbow");
        TheGame.Aim();
        TheGame.Run(1);
        // The crossbow was aimed one frame before the shot. It keeps the full-screen view through
        // the release, and only the next aim ends it.
        Session.Fire(20);
        Assert.True(Session.Screen!.FullScreen);
        TheGame.Release();
        TheGame.Run(1);
        TheGame.Aim();
        TheGame.Run(1);
        Assert.Null(Session.Screen);

        Session.Load();
        TheGame.Hold("CraftedBow");
        Session.Fire(5);
        // A window survives a hurt of 5. It closes when a further 95 brings the damage to 100.
        TheGame.Hurt(5);
        TheGame.Run(1);
        Assert.NotNull(Session.Screen);
        TheGame.Hurt(95);
        TheGame.Run(1);
        Assert.Null(Session.Screen);
    }

    [Fact]
    public void A_window_hides_behind_the_pause_menu_and_the_backpack_and_comes_back()
    {
        Session.Load();
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 5);
        Session.Fire(5);
        foreach (var toggle in new Action[] { TheGame.Menu, TheGame.Backpack })
        {
            toggle();
            TheGame.Run(1);
            Assert.Null(Session.Screen);
            Assert.False(Session.Camera.enabled);
            toggle();
            TheGame.Run(1);
            Assert.NotNull(Session.Screen);
            Assert.True(Session.Camera.enabled);
        }
    }

    [Theory]
    [InlineData("Chase", 3f, 6f, 0.15f)]
    [InlineData("Side", 0.15f, 2f, 4f)]
    public void The_seat_of_each_framing_is_kept_out_of_a_wall(string framing, float height, float wallY, float wallX)
    {
        // Chase rides 3 m above the flight, under a wall (Behind takes the same seat); Side rides
        // beside it, by a wall. Ride stays fixed on the path the projectile has just flown.
        bool CameraInWall(bool avoidWalls)
        {
            Session.Load($"[Camera]\nFraming = {framing}\nHeight = {height}\nAvoidWalls = {avoidWalls}");
            TheGame.Wall(new Vector3(wallX, wallY, 20));
            TheGame.Hold("CraftedBow");
            TheGame.Look(0, 5);
            TheGame.Fire();
            var inWall = false;
            for (var frame = 0; frame < 60; frame++)
            {
                TheGame.Run(1);
                var p = Session.Camera.transform.position;
                // The camera counts as inside the wall when it is within 2 m of the wall's centre
                // on all three axes, at any of 60 frames.
                inWall |= MathF.Abs(p.x - wallX) < 2 && MathF.Abs(p.y - wallY) < 2 && MathF.Abs(p.z - 20) < 2;
            }
            return inWall;
        }

        // Without AvoidWalls the seat enters the wall. With it, the seat never does.
        Assert.True(CameraInWall(false));
        Assert.False(CameraInWall(true));
    }

    [Fact]
    public void The_window_sits_in_its_corner_by_the_margins_and_scales_with_the_screen()
    {
        // On 1920x1080 the 384x216 window sits 22 px from the left or right edge and 222 px from
        // the top or bottom edge. For example, 1920 − 384 − 22 = 1514, and 1080 − 216 − 222 = 642.
        foreach (var (corner, expected) in new[] { ("TopRight", "x 1514, y 642"), ("TopLeft", "x 22, y 642"), ("BottomRight", "x 1514, y 222"), ("BottomLeft", "x 22, y 222") })
        {
            Session.Load($"[Window]\nCorner = {corner}");
            TheGame.Hold("CraftedBow");
            Session.Fire();
            Assert.Equal($"{expected}, 384x216", Session.Screen!.Window.ToString());
        }

        Session.Load(FullLogging + "[Performance]\nWindowResolution = 0.5");
        (Screen.width, Screen.height) = (3840, 2160);
        TheGame.Hold("CraftedBow");
        Session.Fire();
        // At 3840x2160 the margins and size double: 3840 − 768 − 44 = 3028 and 2160 − 432 − 444 =
        // 1284. WindowResolution 0.5 halves only the picture, to 384x216.
        Assert.Equal("x 3028, y 1284, 768x432", Session.Screen!.Window.ToString());
        Assert.Equal((384, 216), (Session.Screen.Picture!.width, Session.Screen.Picture.height));
        Assert.Equal(4f, Session.Screen.FrameWidth);
    }
}
