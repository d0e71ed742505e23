/*
 * Drives TheGame and Session through whole aiming and shooting scenes and checks the aim preview
 * against values the test works out itself. It checks where the preview camera sits and looks,
 * when the preview opens and closes, how often it draws, how it hands over to or from a followed
 * shot, and what the log and warnings say. Each test calls Session.Load, with settings text when
 * needed, then sets the held item, the look and any scene objects. It then aims, fires or releases
 * and advances frames with Run or RunUntil. Session.Screen is null whenever no view shows. With
 * default settings the preview uses a 50° field of view and a followed shot 60°.
 */
using StandIns;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ProjectileCam.Tests;

// Jobs 6 to 8: the aim preview, its take-over of a followed shot, the log and the warnings.
public class PreviewTests
{
    /// <summary>
    /// Holds the crafted bow, sets the pitch, aims and runs one frame so the preview can open;
    /// callers run any further frames they need.
    /// </summary>
    private static void AimBow(float pitch = 5)
    {
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, pitch);
        TheGame.Aim();
        TheGame.Run(1);
    }

    /// <summary>
    /// Counts log lines that contain the text, so a warning repeated on two shots counts 2; the
    /// once-only tests expect exactly 1.
    /// </summary>
    private static int Lines(string text) => Session.Log.Split('\n').Count(l => l.Contains(text));

    [Fact]
    public void Aiming_a_chosen_weapon_previews_its_landing_from_back_along_the_incoming_path_until_the_aim_ends()
    {
        Session.Load();
        AimBow();

        // Works out the expected landing with the weapon's own simulation from its spawn point, so
        // the check follows any change in the arc.
        var spawn = TheGame.Weapon!.physicalSpawnPoint!;
        var path = TheGame.Weapon.SimulateTrajectory(spawn.position, spawn.forward);
        var landing = path.resultingSurfaceImpactInfo!.rayHit.point;
        // The last arc segment gives the direction the shot arrives along. Stepping 4 m back
        // against it and 1.5 m up gives the seat the camera must reach within 1 cm.
        var incoming = (path.arcPoints[^1] - path.arcPoints[^2]).normalized;
        var seat = landing - incoming * 4f + Vector3.up * 1.5f;
        var cam = Session.Screen!.Camera!;
        Assert.Equal(50f, cam.fieldOfView);
        Assert.InRange(Vector3.Distance(seat, cam.transform.position), 0f, 0.01f);
        // The camera must face the landing to within half a degree.
        Assert.InRange(Vector3.Angle(landing - seat, cam.transform.forward), 0f, 0.5f);

        // Releasing ends the aim, and after six frames no view may remain.
        TheGame.Release();
        TheGame.Run(6);
        Assert.Null(Session.Screen);
    }

    [Fact]
    public void A_preview_opens_only_for_a_chosen_weapon_aimed_outside_menus_with_a_landing_that_PreviewWhen_and_Skip_want()
    {
        // Reloads on every call so cases share no state. The optional scene action runs before
        // aiming, so menus, walls, creatures or a steep look are already in place when the preview
        // decides. Two frames pass before the check for an open view.
        static bool Previews(string settings, string item = "CraftedBow", Action? scene = null, bool aim = true)
        {
            Session.Load(settings);
            TheGame.Hold(item);
            TheGame.Look(0, 0);
            scene?.Invoke();
            if (aim)
                TheGame.Aim();
            TheGame.Run(2);
            return Session.Screen != null;
        }

        Assert.True(Previews("", "Crossbow"));
        Assert.True(Previews("", "CraftedSpear"));
        // Holding the bow without aiming must show nothing.
        Assert.False(Previews("", aim: false));
        // Rifle has no box turned on by default, so no preview opens for it.
        Assert.False(Previews("", "Rifle"));
        Assert.False(Previews("[General]\nPreviewWhen = Never"));
        Assert.False(Previews("", scene: TheGame.Menu));
        // The straight-up look and the wall 6 m ahead are scenes that must stop the preview with
        // default settings.
        Assert.False(Previews("", scene: () => TheGame.Look(0, 90)));
        Assert.False(Previews("", scene: () => TheGame.Wall(new Vector3(0, 2, 6))));
        // With AimedAtCreature the preview stays shut until a creature stands straight ahead, here
        // at z 20.
        Assert.False(Previews("[General]\nPreviewWhen = AimedAtCreature"));
        Assert.True(Previews("[General]\nPreviewWhen = AimedAtCreature", scene: () => TheGame.Creature(new Vector3(0, 1, 20))));
    }

    /// <summary>
    /// Each row sets the laser sight and whether the controller reports aiming, then names the
    /// start the log must report: laser gives ProjectilePose, neither gives GameScreenAim, aiming
    /// without a laser gives AimTransform.
    /// </summary>
    [Theory]
    [InlineData(true, true, "ProjectilePose")]
    [InlineData(false, false, "GameScreenAim")]
    [InlineData(false, true, "AimTransform")]
    public void The_preview_starts_where_the_weapon_launches_from(bool laserSight, bool weaponAiming, string start)
    {
        // Each start points another way, so each lands elsewhere: the spawn point 10° down, the
        // projectile's pose 6° down, the aim transform 3° down, the player's eyes straight ahead.
        Session.Load("[Debug]\nFullLogging = true");
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 0);
        TheGame.Aim();
        var w = TheGame.Weapon!;
        // Builds a child of the weapon at the spawn point's local position, pitched down by the
        // given degrees, so only the direction differs between starts.
        Transform Turned(float down)
        {
            var t = new GameObject("Start").transform;
            t.SetParent(w.transform, false);
            t.localPosition = w.physicalSpawnPoint!.localPosition;
            t.localRotation = Quaternion.Euler(down, 0, 0);
            return t;
        }
        w.physicalSpawnPoint!.localRotation = Quaternion.Euler(10, 0, 0);
        (w._projectileTransform, w._aimTransform) = (Turned(6), Turned(3));
        (w._laserSight, w._useModifiedScreenPostion, w._rangedWeaponController!.IsAiming) = (laserSight, true, weaponAiming);
        TheGame.Run(1);

        // Maps the expected start name back to the transform whose forward the preview should use;
        // GameScreenAim maps to the main camera.
        var from = start switch { "ProjectilePose" => w._projectileTransform, "AimTransform" => w._aimTransform, _ => Camera.main!.transform };
        // The launch position is always the spawn point, so the landing distance logged in whole
        // metres tells which direction was used.
        var landing = w.SimulateTrajectory(w.physicalSpawnPoint.position, from.forward).resultingSurfaceImpactInfo!.rayHit.point;
        Assert.Contains($"Aim preview opened: CraftedBow, start {start}, landing {landing.magnitude:F0} m away;", Session.Log);
    }

    [Fact]
    public void The_preview_seat_is_pulled_in_front_of_a_wall_between_it_and_the_landing()
    {
        // Runs once without and once with AvoidWalls; the wall at height 4.5 and 54 m out stands
        // between the 4 m high seat and the landing.
        foreach (var avoidWalls in new[] { false, true })
        {
            Session.Load($"[Preview]\nHeight = 4\n[Camera]\nAvoidWalls = {avoidWalls}");
            TheGame.Wall(new Vector3(0, 4.5f, 54));
            AimBow();
            var p = Session.Camera.transform.position;
            // With AvoidWalls off the camera sits inside the 2 m box around the wall; with it on
            // the camera must be outside that box.
            Assert.Equal(!avoidWalls, MathF.Abs(p.x) < 2 && MathF.Abs(p.y - 4.5f) < 2 && MathF.Abs(p.z - 54) < 2);
        }
    }

    [Fact]
    public void The_preview_draws_every_PreviewRenderEveryFrames_frames_and_glides_to_a_new_landing()
    {
        Session.Load("[Performance]\nPreviewRenderEveryFrames = 3");
        AimBow();
        // With PreviewRenderEveryFrames = 3 the camera is enabled on one frame in three, so 9
        // frames give 3 drawn.
        var drawn = Enumerable.Range(0, 9).Count(_ =>
        {
            TheGame.Run(1);
            return Session.Camera.enabled;
        });
        Assert.Equal(3, drawn);

        var before = Session.Camera.transform.position;
        // Turning 20° sideways moves the landing. After 7 frames the camera has moved at least 0.5
        // m yet is still at least 0.5 m from where it rests 60 frames later, which is a glide, not
        // a jump.
        TheGame.Look(20, 5);
        TheGame.Run(7);
        var between = Session.Camera.transform.position;
        TheGame.Run(60);
        Assert.InRange(Vector3.Distance(before, between), 0.5f, float.MaxValue);
        Assert.InRange(Vector3.Distance(between, Session.Camera.transform.position), 0.5f, float.MaxValue);
    }

    [Fact]
    public void Aiming_again_during_a_followed_shot_drops_it_and_opens_the_preview_in_the_same_frame()
    {
        Session.Load();
        TheGame.Hold("Crossbow");
        TheGame.Look(0, 3);
        TheGame.Aim();
        // Two aimed frames let the preview open before the shot.
        TheGame.Run(2);
        Session.Fire();
        // Firing switches at once to the followed shot's 60° view.
        Assert.Equal(60f, Session.Screen!.Camera!.fieldOfView);
        // Still aimed as the bolt left: that aim does not take over.
        TheGame.Run(30);
        Assert.Equal(60f, Session.Camera.fieldOfView);

        // Only a fresh aim after release takes over. RunUntil stops at the first frame showing the
        // 50° preview or no view, and the NotNull check then rules out the second.
        TheGame.Release();
        TheGame.Run(10);
        TheGame.Aim();
        Assert.True(Session.RunUntil(() => Session.Screen != null && Session.Camera.fieldOfView == 50f || Session.Screen == null, 20));
        Assert.NotNull(Session.Screen);
    }

    [Fact]
    public void With_TakesOver_off_or_no_preview_wanted_aiming_again_keeps_the_followed_shot_and_its_landing()
    {
        // Runs the same scene with TakesOver off and with a PreviewWhen that no creature meets.
        foreach (var settings in new[] { "[Preview]\nTakesOver = false", "[General]\nPreviewWhen = AimedAtCreature" })
        {
            // Chase turns to the shot's landing over its whole flight.
            Session.Load(settings + "\n[Camera]\nFraming = Chase\nTurnMetres = 1000");
            TheGame.Hold("CraftedBow");
            TheGame.Look(0, 5);
            Session.Fire(5);
            // The 60° turn before the new aim must not move the chase camera: it stays in the
            // followed view, looking along the original line with forward x within ±0.05.
            TheGame.Look(60, 5);
            TheGame.Aim();
            TheGame.Run(20);
            Assert.Equal(60f, Session.Screen!.Camera!.fieldOfView);
            Assert.InRange(Session.Camera.transform.forward.x, -0.05f, 0.05f);
        }
    }

    [Fact]
    public void Full_logging_tells_each_shot_preview_and_view_cost_and_without_it_only_the_load_is_logged()
    {
        // Aims for ten frames, fires and waits until every view has closed, so each logged stage
        // from preview to fade-out happens once.
        static void Play()
        {
            AimBow();
            TheGame.Run(10);
            TheGame.Fire();
            Assert.True(Session.RunUntil(() => Session.Screen == null));
        }

        Session.Load("[Debug]\nFullLogging = true");
        Play();
        Assert.Contains("Aim preview opened: CraftedBow, start SpawnPoint, landing 59 m away;", Session.Log);
        Assert.Contains("CraftedBow aim preview closed: a new shot is followed;", Session.Log);
        Assert.Contains("Shot: CraftedBow (CraftedBow, BowWeaponController), followed=True, prediction known=True hits=True creature=False distance=59 m", Session.Log);
        Assert.Contains("-> Window: opened;", Session.Log);
        // The frame count varies, so only the shape of the line is matched.
        Assert.Matches(@"CraftedBow Window view closed: faded out after the impact; \d+ frames, frame time", Session.Log);

        // Loading again with no settings turns full logging off, and the log must then hold only
        // the load line.
        Session.Load();
        Play();
        Assert.Equal(["[Info   :ProjectileCam] ProjectileCam 0.1.34 loaded"], Session.Log.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void A_refused_frame_colour_or_field_of_view_is_warned_about_once_and_falls_back()
    {
        // Both values are refused, so the frame falls back to black and the field of view to the
        // main camera's, set to 70 just below.
        Session.Load("[Window]\nFrameColor = pink\n[Camera]\nFieldOfView = 200");
        Camera.main!.fieldOfView = 70f;
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 5);
        // Two shots, so a warning repeated on each shot would leave two lines.
        for (var shot = 0; shot < 2; shot++)
        {
            Session.Fire();
            Assert.Equal(Color.black, Session.Screen!.Frame);
            Assert.Equal(70f, Session.Camera.fieldOfView);
            Assert.True(Session.RunUntil(() => Session.Screen == null));
        }
        Assert.Equal(1, Lines("[Warning:ProjectileCam] [Window] FrameColor \"pink\" refused (not #RRGGBB or #RRGGBBAA): black frame"));
        Assert.Equal(1, Lines("[Warning:ProjectileCam] Field of view 200 refused"));
    }

    [Fact]
    public void A_shot_launched_off_the_preview_start_is_warned_about_and_so_is_its_landing_far_from_the_prediction()
    {
        Session.Load();
        TheGame.Hold("CraftedBow");
        TheGame.Look(0, 5);
        var w = TheGame.Weapon!;
        // Shoots 5° to the side of the spawn point's forward, so the real launch differs from the
        // SpawnPoint start by exactly that angle.
        w.Shoot(Quaternion.Euler(0, 5, 0) * w.physicalSpawnPoint!.forward, 1f, 0);
        Assert.Contains("[Warning:ProjectileCam] CraftedBow: the aim preview's start (SpawnPoint) is 5.0° off the real shot", Session.Log);
        Assert.True(Session.RunUntil(() => Session.Log.Contains("CraftedBow: landed ")));
        // The gap to the predicted landing is only known within a range, so the pattern accepts
        // 5.0 to 6.9 m.
        Assert.Matches(@"\[Warning:ProjectileCam\] CraftedBow: landed [5-6]\.\d m from where the game's simulation said at the shot", Session.Log);
    }

    [Fact]
    public void LightRendering_turns_the_costly_effects_off_on_the_projectile_camera_only_and_says_so_once()
    {
        Session.Load("[Performance]\nLightRendering = true\n[Debug]\nFullLogging = false");
        var main = Camera.main!.GetComponent<HDAdditionalCameraData>()!;
        // Turns every frame setting on for the main camera first, so any change to it would show
        // up as a disabled field.
        foreach (var field in Enum.GetValues<FrameSettingsField>())
            main.renderingPathCustomFrameSettings.SetEnabled(field, true);
        TheGame.Hold("CraftedBow");
        // A second shot after the first view has closed checks that the warning is not repeated.
        Session.Fire();
        Assert.True(Session.RunUntil(() => Session.Screen == null));
        Session.Fire();

        var hd = Session.Camera.GetComponent<HDAdditionalCameraData>()!;
        Assert.True(hd.customRenderingSettings);
        Assert.False(main.customRenderingSettings);
        foreach (var field in Enum.GetValues<FrameSettingsField>())
        {
            // On the projectile camera every field must be both overridden by the mask and
            // disabled, while the main camera keeps them all and no custom settings of its own.
            Assert.True(hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field]);
            Assert.False(hd.renderingPathCustomFrameSettings.IsEnabled(field));
            Assert.True(main.renderingPathCustomFrameSettings.IsEnabled(field));
        }
        Assert.Equal(1, Lines("[Warning:ProjectileCam] [Performance] LightRendering:"));
    }
}
