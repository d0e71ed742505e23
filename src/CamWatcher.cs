using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Ballistics;
using Il2CppInterop.Runtime.Attributes;
using ProjectileCam.Logic;
using Sons.Gui;
using Sons.Weapon;
using TheForest.Utils;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Sons.Ai.Vail;
using Sons.StatSystem;
using BelneTro.SotfCommon;

namespace ProjectileCam;

/// <summary>
/// Follows the player's shots with a second camera shown in a window or full screen,
/// and previews the predicted landing while a chosen ranged weapon is aimed.
/// </summary>
public partial class CamWatcher : MonoBehaviour
{
    /// <summary>
    /// A projectile that stays still for longer than this, in seconds, counts as landed.
    /// </summary>
    private const float StuckSeconds = 0.15f;

    // A first frame of a view slower than this gets logged.
    private const float FirstFrameWarnSeconds = 0.1f;

    // A landing farther than this from the prediction made at the shot gets logged.
    private const float LandingWarnMetres = 2f;

    // An impact farther than this from the followed projectile belongs to another projectile.
    private const float ImpactMatchMetres = 5f;

    // Radius of the sphere cast that keeps the camera out of walls.
    private const float CameraRadius = 0.2f;

    // Sorting order of the window's canvas.
    private const int CanvasOrder = 500;

    // How long after a new item is held its ranged controller is still looked for.
    private const float ControllerWaitSeconds = 3f;

    // After an error nothing runs for this long, seconds.
    private const float RetrySeconds = 5f;

    /// <summary>
    /// Set in Awake. The static Harmony entry points reach the component through it and do nothing
    /// while it is null.
    /// </summary>
    private static CamWatcher _instance;
    private static readonly HashSet<string> ErrorsLogged = new();
    private float _retryAt;
    private bool Resting => Time.unscaledTime < _retryAt;

    // A shot whose projectile was not recorded yet: retried in the next LateUpdate.
    private RangedWeapon _pending;
    private int _lastShotId;
    private IntPtr _lastShotPtr;
    private Phase _phase = Phase.Idle;
    private View _view;
    private string _item;
    private Bullet _bullet;
    private GameObject _bulletObject;
    private Transform _bulletTransform;
    private int _bulletId;
    private RangedWeaponController _controller;
    private HealthStat _health;
    private int _wallMask;
    private bool _impactKnown;
    private bool _shown = false;
    private bool _snap;
    private bool _wasAiming;
    private bool _aimHeld;
    private Vector3 _impact;
    private Vector3 _incoming;

    private Vector3 _lastPos;
    private Vector3 _dir;
    private Vector3 _offset;
    private Quaternion _rotation;
    private Color _frameColour;
    private float _timer;
    private float _still;
    private float _lastHealth;

    // The held ranged item, read once per change and kept between preview updates.
    private int _heldId = 0;
    private RangedWeapon _heldWeapon;
    private RangedWeaponController _heldController;
    private string _heldItem;
    private bool _heldBow;
    private bool _boxesMade;
    private bool _heldGameLanding;
    private float _nextPreview;

    // When the held item last changed, to look for its controller a while longer.
    private float _heldSince;

    // Where and how the preview points, written by PreviewTick.
    private Vector3 _previewPos;
    private Quaternion _previewRot;
    private string _previewCutBy;

    // Diagnostic counters, logged once per view.
    private float _baseFrameMs;
    private float _frameSum;
    private int _frames;
    private int _stillFrames;
    private int _gameRides;
    private int _lateRides;
    private int _bulletsFrame;
    private int _rodeFrame;
    // The predicted landing of the followed shot, checked at its impact.
    private Vector3? _shotPredicted;
    /// <summary>
    /// Written by Follow and read by AfterBullets, which does not ride while a menu covers the
    /// view.
    /// </summary>
    private bool _covered;

    // Stopwatch ticks spent in the mod's own code during the current view.
    private long _codeTicks;

    // The projectile camera and its picture.
    private Camera _cam;
    private Transform _camTransform;
    private HDAdditionalCameraData _hd;
    private RenderTexture _rt;
    private GameObject _ui;
    private RectTransform _frameRect;
    private RectTransform _imageRect;
    private Image _frame;
    private RawImage _image;

    private IntPtr _shotWeapon;
    private Vector3 _pendingDir;
    private LaunchFrom _previewFrom;
    private Vector3 _launchDir;
    private bool _upscalerLogged;

    // Why the last check refused to show the aim preview.
    private string _noPreview;
    private bool _costlyWarned;

    /// <summary>
    /// The order of these values is relied on: LateUpdate treats every phase from Riding on as a
    /// view in flight and the two before it as no view, so a new phase must go on the correct side
    /// of Riding.
    /// </summary>
    private enum Phase { Idle, Preview, Riding, Lingering, Fading }

    /// <summary>
    /// Il2CppInterop creates the component through this pointer constructor.
    /// </summary>
    public CamWatcher(IntPtr ptr) : base(ptr) { }

    private void Awake()
    {
        _instance = this;
    }

    // Called from Harmony when a ranged weapon fired, with the shot's direction.
    internal static void Fired(RangedWeapon weapon, Vector3 direction)
    {
        var watcher = _instance;
        if (watcher == null || watcher.Resting)
            return;

        try { watcher.OnFired(weapon, direction); }
        catch (Exception e) { watcher.Fail(e); }
    }

    // An impact near the followed projectile freezes the view and lets it linger.
    private void OnHit(Vector3 point)
    {
        // An impact far from the followed projectile belongs to another one.
        if ((point - _lastPos).sqrMagnitude > ImpactMatchMetres * ImpactMatchMetres)
        {
            if (ModLog.Changed(_bulletId, "far impact", 1))
                ModLog.Trace($"{_item}: an impact {Vector3.Distance(point, _lastPos):F1} m from the followed projectile ignored " +
                             $"(farther than {ImpactMatchMetres} m: another projectile)");
            return;
        }

        _phase = Phase.Lingering;
        _timer = 0f;

        // A landing far from the one predicted at the shot is reported.
        if (_shotPredicted is { } expected && Vector3.Distance(expected, point) > LandingWarnMetres)
            Plugin.Logger.LogWarning($"{_item}: landed {Vector3.Distance(expected, point):F1} m from where the game's simulation said at the shot: the aim preview looked elsewhere.");
        // Cleared so that a landing is compared once only.
        _shotPredicted = null;

        if (ModLog.Full)
            ModLog.Trace($"{_item}: game impact {Vector3.Distance(point, _lastPos):F1} m from the followed projectile " +
                         $"after {_frames} frames, view frozen");
    }

    // Called from Harmony when a projectile hits something: it ends the followed flight when it
    // comes from the weapon that fired the followed shot.
    internal static void Hit(Vector3 point, RangedWeapon weapon)
    {
        var watcher = _instance;
        if (watcher == null || watcher.Resting)
            return;

        try
        {
            if (watcher._phase == Phase.Riding && weapon != null && weapon.Pointer == watcher._shotWeapon)
                watcher.OnHit(point);
        }
        catch (Exception e) { watcher.Fail(e); }
    }

    // Called from Harmony after the game moved its bullets: the camera is placed
    // right after the projectile moved this frame.
    internal static void AfterBullets()
    {
        var watcher = _instance;
        if (watcher == null || watcher.Resting)
            return;

        watcher._bulletsFrame = Time.frameCount;

        // While covered, Follow stops before doing anything, and the bullet pass does not place
        // the camera either.
        if (watcher._phase != Phase.Riding || watcher._covered)
            return;

        watcher._gameRides++;
        try { watcher.Ride(Time.deltaTime); }
        catch (Exception e) { watcher.Fail(e); }
    }

    // Places the camera after the game placed the bullet this frame.
    private void Ride(float dt)
    {
        _rodeFrame = Time.frameCount;

        // LandedWhy also moves _lastPos and _dir to this frame's position, so it must run before
        // Place.
        if (LandedWhy() is { } why)
        {
            if (ModLog.Full) ModLog.Trace($"{_item}: {why} after {_frames} frames, view frozen");
            _phase = Phase.Lingering;
            _timer = 0f;
            return;
        }

        Place(dt);
    }

    private void LateUpdate()
    {
        if (Resting)
            return;

        long t0 = Stopwatch.GetTimestamp();
        try
        {
            if (_pending != null)
            {
                var weapon = _pending;
                // Cleared before the retry, so that a second miss, which sets it again inside
                // OnFired, can be told apart and dropped: each shot is retried once only.
                _pending = null;
                OnFired(weapon, _pendingDir);
                // OnFired set _pending again: the projectile is still missing, so the shot is
                // dropped.
                if (_pending != null)
                {
                    ModLog.Trace($"Shot by {weapon.name}: projectile still not recorded a frame later, no view");
                    _pending = null;
                }
            }

            // Idle and Preview run the aim preview. The flight phases run the view.
            if (_phase >= Phase.Riding)
                Follow();
            else
                PreviewTick();
        }
        catch (Exception e) { Fail(e); }
        // The time of LateUpdate is added even after an error. Time spent in AfterBullets is not
        // counted.
        _codeTicks += Stopwatch.GetTimestamp() - t0;
    }

    // Every entry point catches its errors here: each error is logged once, the view
    // closes and the mod rests for a while before it tries again.
    [HideFromIl2Cpp]
    private void Fail(Exception e)
    {
        // Unscaled time, so that pausing or slowed time does not stretch the rest.
        _retryAt = Time.unscaledTime + RetrySeconds;

        // Keyed by the full text, stack included, and static, so each distinct error is logged
        // once for the whole session.
        if (ErrorsLogged.Add(e.ToString()))
            Plugin.Logger.LogError($"ProjectileCam error, view closed, trying again in {RetrySeconds} s (this error is not written again): {e}");

        // Errors thrown while closing are swallowed, so Fail itself never throws.
        try { EndView("an error"); }
        catch { /* the view state itself may be what broke */ }
    }

    [HideFromIl2Cpp]
    private void OnFired(RangedWeapon weapon, Vector3 direction)
    {
        // Shots from AI weapons, or fired outside the world, are ignored.
        if (weapon._controlledByAI || !LocalPlayer.IsInWorld)
            return;

        // Only the local player's shots: its own weapon, one under the player, or one under the held item.
        var handItem = LocalPlayer.Inventory.RightHandItem?.ItemObject;
        var isOurs = weapon._isLocalPlayer
            || weapon.transform.IsChildOf(LocalPlayer.Transform)
            || (handItem != null && weapon.transform.IsChildOf(handItem.transform));
        if (!isOurs)
        {
            if (ModLog.Full) ModLog.Trace("Shot ignored, not ours: " + weapon.name);
            return;
        }

        _shotWeapon = weapon.Pointer;

        // The projectile may not be recorded yet: the shot is retried next LateUpdate.
        var b = weapon.LastFiredProjectile;
        if (b == null)
        {
            _pending = weapon;
            _pendingDir = direction;
            // Keeps LateUpdate running so that the retry happens next frame.
            enabled = true;
            return;
        }

        _pending = null;

        // Both the Id and the pointer must match to count as the same shot, so a pooled projectile
        // reused for a new shot (same pointer, new Id) still opens a view.
        if (b.Id == _lastShotId && b.Pointer == _lastShotPtr)
            return;

        _lastShotId = b.Id;
        _lastShotPtr = b.Pointer;

        var controller = weapon._rangedWeaponController;
        // Falls back to the weapon's lookup when the field is not set.
        if (controller == null)
            weapon.TryGetRangedWeaponController(ref controller);

        string item = ItemName(weapon);
        bool chosen = Plugin.IsChosen(item);

        // The trajectory is predicted only for the chosen items.
        var p = chosen ? Predict(weapon, false) : default;
        _launchDir = direction.normalized;
        // Skipped when the game shows its own impact target.
        string launchNote = chosen && weapon._impactTargetInstance == null ? LaunchCheck(weapon, item, _launchDir) : "";

        var view = Decision.Choose(
            chosen, Plugin.FullScreenWhen.Value, Plugin.WindowWhen.Value, p,
            Plugin.SkipMisses.Value, Plugin.MinDistanceMetres.Value, Plugin.FollowEveryShot.Value);

        string why = ModLog.Full
            ? $"Shot: {item} ({weapon.name}, {(controller != null ? controller.GetIl2CppType().Name : "no ranged controller")}), followed={chosen}{Plugin.ChosenWhy(item)}, " +
              $"prediction known={p.Known} hits={p.HitsSomething} creature={p.HitsCreature} distance={p.ImpactDistance:F0} m{launchNote} -> {view}"
            : null;
        // p.HitsSomething keeps a stale _impactKnown from an earlier preview out of this check
        // when Predict did not run for an item that is not chosen. Creature hits get no landing to
        // compare.
        Vector3? landing = p.HitsSomething && !p.HitsCreature && _impactKnown ? _impact : null;

        if (view != View.None)
        {
            StartView(b, view, item, controller, weapon.GetHitMask().value, why);
            // Kept only when a view opened. OnHit compares it with the impact and then clears it.
            _shotPredicted = landing;
        }
        else if (why != null)
            ModLog.Trace(why + ": " + NoViewWhy(chosen, p));
    }

    // The reason no view is shown, for the log.
    [HideFromIl2Cpp]
    private static string NoViewWhy(bool chosen, Prediction p)
    {
        if (!chosen)
            return !Plugin.Enabled.Value ? "the mod is off" : "its [Weapons] box is off";

        if (!Plugin.FollowEveryShot.Value && Decision.Skip(p, Plugin.SkipMisses.Value, Plugin.MinDistanceMetres.Value))
            return !p.HitsSomething ? "its predicted path hits nothing ([Skip] SkipMisses)" : "it lands closer than [Skip] MinDistanceMetres";

        return "no view set for it (Never, or AimedAtCreature and no creature aimed at)";
    }

    // The item's name for the settings lists: the item data's name, or the game
    // object's when the item data is missing (Decision.BoxKey).
    private static string ItemName(RangedWeapon w)
    {
        var item = w.ItemData;
        return Decision.BoxKey(item != null ? item._name : w.gameObject.name);
    }

    // The landing of the loaded shot from the game's own trajectory simulation; without
    // ammo data, a ray along the player's camera.
    [HideFromIl2Cpp]
    private Prediction Predict(RangedWeapon weapon, bool aiming)
    {
        _impactKnown = false;

        var ammo = weapon.GetAmmo();
        var spawn = weapon.physicalSpawnPoint;
        if (ammo != null && ammo._properties != null && spawn != null)
        {
            // The simulation uses the cached bullet info: set it for the loaded ammo.
            weapon._simulatedBulletInfo = ammo._properties.ProjectileInfo;

            Vector3 from;
            Vector3 dir;
            Ballistics.BulletHandler.TrajectoryData path;
            if (aiming)
            {
                _previewFrom = PreviewStart(weapon, spawn, out from, out dir, out path);
                // When PreviewStart already took the game's simulated path, it is reused rather
                // than simulated again.
                var res = path ?? weapon.SimulateTrajectory(from, dir);
                // A path that hits nothing counts as known, with no hit.
                if (!res.surfaceImpactDetected)
                    return new Prediction(known: true, hitsSomething: false, hitsCreature: false, impactDistance: 0f);

                var pts = res.arcPoints;
                int count = pts.Count;
                // The direction of the last arc segment. With fewer than two points, the launch
                // direction is used.
                _incoming = count >= 2 ? (pts[count - 1] - pts[count - 2]).normalized : dir;

                var hit = res.resultingSurfaceImpactInfo.rayHit;
                return Landing(hit.point, hit.collider, from);
            }

            weapon.SimulateTrajectory();
            from = spawn.position;
            dir = spawn.forward;
            var data = weapon.SimulateTrajectory(from, dir);
            if (!data.surfaceImpactDetected)
                return new Prediction(known: true, hitsSomething: false, hitsCreature: false, impactDistance: 0f);

            var points = data.arcPoints;
            int n = points.Count;
            _incoming = n >= 2 ? (points[n - 1] - points[n - 2]).normalized : dir;

            var h = data.resultingSurfaceImpactInfo.rayHit;
            return Landing(h.point, h.collider, from);
        }

        // No ammo data: a ray along the player's camera.
        var cam = Camera.main;
        if (cam != null)
        {
            var t = cam.transform;
            if (Physics.Raycast(t.position, t.forward, out var rayHit, Plugin.CreatureCheckMetres.Value, weapon.GetHitMask().value))
            {
                _incoming = t.forward;
                return Landing(rayHit.point, rayHit.collider, t.position);
            }
        }

        // Neither ammo data nor a ray hit: the landing is unknown.
        return new Prediction(known: false, hitsSomething: false, hitsCreature: false, impactDistance: 0f);
    }

    // Where the aim preview's trajectory starts and in which direction: the game's own
    // simulated path when it launches from the screen aim, otherwise a transform of
    // the weapon chosen by Launch.From.
    [HideFromIl2Cpp]
    private LaunchFrom PreviewStart(RangedWeapon weapon, Transform spawn, out Vector3 start, out Vector3 dir, out Ballistics.BulletHandler.TrajectoryData gamePath)
    {
        var from = Launch.From(
            spawn == weapon._projectilePhysicalSpawnPoint,
            weapon.HasLaserSight(),
            weapon._useModifiedScreenPostion,
            weapon.IsAiming,
            weapon._isLocalPlayer);

        var g = weapon.SimulateTrajectory();

        gamePath = null;
        var t = spawn;
        switch (from)
        {
            case LaunchFrom.GameScreenAim:
                // The game's own path, from its first point; otherwise the spawn point.
                var path = g.arcPoints;
                // Two points are needed to get a direction.
                if (path != null && path.Count >= 2)
                {
                    start = path[0];
                    dir = (path[1] - path[0]).normalized;
                    gamePath = g;
                    return from;
                }
                break;

            case LaunchFrom.ProjectilePose:
                t = weapon.GetProjectileTransform() ?? spawn;
                break;

            case LaunchFrom.AimTransform:
                t = weapon._aimTransform != null ? weapon._aimTransform
                    : weapon._projectileTransform != null ? weapon._projectileTransform : spawn;
                break;
        }

        start = t.position;
        dir = t.forward;
        return from;
    }

    // How far the preview's start direction lies from the direction the shot was
    // really launched in: a large difference is warned about, the rest goes to the log.
    [HideFromIl2Cpp]
    private string LaunchCheck(RangedWeapon weapon, string item, Vector3 real)
    {
        var spawn = weapon.physicalSpawnPoint;

        // No spawn point or no launch direction: nothing to compare.
        if (spawn == null || real.sqrMagnitude < 0.5f)
            return "";

        var from = PreviewStart(weapon, spawn, out _, out var dir, out _);
        float off = Launch.AngleDegrees(dir.x, dir.y, dir.z, real.x, real.y, real.z);

        if (Launch.PreviewMissed(off))
            Plugin.Logger.LogWarning($"{item}: the aim preview's start ({from}) is {off:F1}° off the real shot: the preview looked elsewhere.");

        var cam = Camera.main;
        return ModLog.Full ? $", launched {(cam != null ? Vector3.Angle(real, cam.transform.forward) : -1f):F1}° from the camera's aim, preview start {from} {off:F1}° off" : "";
    }

    // The predicted landing, and whether a creature is aimed at.
    [HideFromIl2Cpp]
    private Prediction Landing(Vector3 point, Collider collider, Vector3 from)
    {
        _impactKnown = true;
        _impact = point;
        // A hit counts as a creature when the collider has a VailActor above it.
        bool creature = collider != null && collider.GetComponentInParent<VailActor>() != null;
        return new Prediction(known: true, hitsSomething: true, creature, impactDistance: Vector3.Distance(from, point));
    }

    [HideFromIl2Cpp]
    private void StartView(Bullet b, View view, string item, RangedWeaponController controller, int wallMask, string shot)
    {
        // A new shot starts with an empty window: the old view, if any, ends now.
        EndView("a new shot is followed");

        if (!PrepareCamera(view, Plugin.FieldOfView.Value))
        {
            if (shot != null)
                ModLog.Trace(shot + ": not opened, no player camera");
            return;
        }

        _view = view;
        _item = item;
        _bullet = b;
        _bulletObject = b.gameObject;
        _bulletTransform = b.transform;
        _stillFrames = 0;
        _gameRides = 0;
        _lateRides = 0;
        _bulletId = b.Id;
        _controller = controller;
        _wallMask = wallMask;
        _health = LocalPlayer.Vitals != null ? LocalPlayer.Vitals.Health : null;
        _lastHealth = _health != null ? _health._currentValue : 0f;
        _wasAiming = controller != null && controller.IsAiming;

        // Whether the player still aims as the shot leaves: only a new aim takes over.
        _aimHeld = HeldAimed();

        if (shot != null)
        {
            var rb = _bulletObject.GetComponentInChildren<Rigidbody>();
            ModLog.Trace($"{shot}: opened; projectile {(rb == null ? "without Rigidbody" : $"Rigidbody kinematic={rb.isKinematic}, interpolation={rb.interpolation}")}, " +
                         $"forward axis {(Camera.main != null ? Vector3.Angle(_bulletTransform.forward, Camera.main.transform.forward) : -1f):F0}° from the aim " +
                         $"(above a few degrees it tumbles or flies sideways), still aimed as it left={_aimHeld}");
        }

        _lastPos = _bulletTransform.position;
        // The launch direction rather than the projectile's own axis, which may tumble.
        _dir = _launchDir.sqrMagnitude > 0.5f ? _launchDir
             : Camera.main != null ? Camera.main.transform.forward : _bulletTransform.forward;
        _still = 0f;
        _timer = 0f;
        _phase = Phase.Riding;
        // The first Place after a shot jumps straight to the seat (k = 1), instead of sliding from
        // the offset and rotation the previous view left behind.
        _snap = true;

        Place(0f);

        // Forces Show to apply, because Show does nothing when the state it is given matches
        // _shown.
        _shown = false;
        Show(true);
    }

    // Copies the player's camera onto the projectile camera, applies the options and
    // the layout, building the camera and window on first use. False when there is
    // no player camera.
    [HideFromIl2Cpp]
    private bool PrepareCamera(View view, float fov)
    {
        var main = Camera.main;
        if (main == null)
            return false;

        if (_cam == null)
            Build();

        // CopyFrom replaces every camera setting of the projectile camera, including its target
        // texture, so the field of view, depth and target texture are all set after it.
        _cam.CopyFrom(main);
        if (fov > 0f && fov < 180f)
            _cam.fieldOfView = fov;
        else
            ModLog.Once($"fov {fov}", $"Field of view {fov} refused (must be between 0 and 180 degrees): using your own view's angle",
                        LogLevel.Warning);
        // One below the player's camera, so it renders before it.
        _cam.depth = main.depth - 1f;

        // The player's HD settings are copied, then the upscalers are turned off:
        // with a texture smaller than the screen they show black.
        var mainHd = main.GetComponent<HDAdditionalCameraData>();
        if (mainHd != null)
            mainHd.CopyTo(_hd);

        if (!_upscalerLogged)
            ModLog.Trace($"Upscaler turned off for the projectile camera (player's view: dynamic resolution {main.allowDynamicResolution}/" +
                         $"{mainHd != null && mainHd.allowDynamicResolution}, DLSS {mainHd != null && mainHd.allowDeepLearningSuperSampling})");
        // The upscaler line is logged for the first view only.
        _upscalerLogged = true;
        _cam.allowDynamicResolution = false;
        _hd.allowDynamicResolution = false;
        _hd.allowDeepLearningSuperSampling = false;
        if (Plugin.LightRendering.Value)
            TurnOffCostlyEffects();

        Layout(view);
        _cam.targetTexture = _rt;
        _image.texture = _rt;
        _frameColour = FrameColour();
        SetAlpha(1f);

        _frames = 0;
        _frameSum = 0f;
        _codeTicks = 0;
        // The frame time from before this view opened, kept to compare with the frame time during
        // it.
        _baseFrameMs = Time.smoothDeltaTime * 1000f;
        return true;
    }

    // The aim preview: while a chosen ranged weapon is aimed and its landing is
    // predicted, the window shows the landing from a seat back along the incoming
    // path and above it, pulled in if a wall is in the way.
    private void PreviewTick()
    {
        if (_phase == Phase.Preview)
        {
            // Smoothed toward the preview's place, rendering every PreviewRenderEveryFrames frames.
            float k = Decision.SmoothStep(Plugin.Smoothing.Value, Time.deltaTime);
            _camTransform.SetPositionAndRotation(Vector3.Lerp(_camTransform.position, _previewPos, k), Quaternion.Slerp(_camTransform.rotation, _previewRot, k));
            int every = Plugin.PreviewRenderEveryFrames.Value;
            // With 3, for example, the camera renders on one frame in three. Any value of 1 or
            // less renders every frame.
            _cam.enabled = every <= 1 || Time.frameCount % every == 0;
            _frames++;
            _frameSum += Time.unscaledDeltaTime;
            FirstFrames("aim preview");
        }

        // The landing is predicted again every PreviewUpdateSeconds only.
        if (Time.unscaledTime < _nextPreview)
            return;
        _nextPreview = Time.unscaledTime + Plugin.PreviewUpdateSeconds.Value;

        if (!_boxesMade)
            _boxesMade = Plugin.BoxRangedItems();

        bool aimed = HeldAimed();

        // No preview: closed, or the reason logged once when it changes.
        if (!aimed || !PredictionWanted())
        {
            // The reason's hash is the key for "changed", so each new reason is logged once. The
            // reset to 0 below lets the same reason be logged again after a preview has been
            // shown.
            bool changed = ModLog.Changed(_heldId, "preview", _noPreview.GetHashCode());
            if (_phase == Phase.Preview)
                EndView(_noPreview);
            else if (aimed && changed)
                ModLog.Trace("Aim preview not opened for " + _heldItem + ": " + _noPreview);
            return;
        }

        ModLog.Changed(_heldId, "preview", 0);
        // The seat: back along the incoming path and above the landing, pulled in if a wall would hide it.
        var p = _impact - _incoming * Plugin.PreviewDistance.Value + Vector3.up * Plugin.PreviewHeight.Value;

        // The sphere cast starts one camera radius above the landing, so the sphere does not begin
        // inside the ground.
        var from = _impact + Vector3.up * CameraRadius;
        var seat = p - from;
        float seatMetres = seat.magnitude;
        string cutBy = null;
        if (Plugin.AvoidWalls.Value && seatMetres > 0.001f
            && Physics.SphereCast(from, CameraRadius, seat / seatMetres, out var wall, seatMetres, _wallMask))
        {
            // The camera stops 0.1 m short of the wall, and never goes past the start. A wall hit
            // at 3 m puts the seat 2.9 m out.
            p = from + seat / seatMetres * Mathf.Max(wall.distance - 0.1f, 0f);
            cutBy = ModLog.Full && wall.collider != null ? wall.collider.name : "a wall";
        }

        _previewPos = p;

        var look = _impact - p;
        // When the seat was pulled onto the landing itself, the camera looks along the incoming
        // path instead.
        _previewRot = Quaternion.LookRotation(look.sqrMagnitude > 0.000001f ? look : _incoming);

        // Logged when the preview opens or the wall that pulls it in changes.
        var why = ModLog.Full && (_phase != Phase.Preview || cutBy != _previewCutBy)
            ? PreviewSight(p, cutBy) : null;
        _previewCutBy = cutBy;

        if (_phase != Phase.Preview)
        {
            if (!PrepareCamera(View.Window, Plugin.PreviewFieldOfView.Value))
            {
                if (ModLog.Changed(_heldId, "preview camera", 0))
                    ModLog.Trace("Aim preview not opened for " + _heldItem + ": no player camera");
                return;
            }

            _phase = Phase.Preview;
            _view = View.Window;
            _item = _heldItem;
            _camTransform.SetPositionAndRotation(_previewPos, _previewRot);
            _shown = false;
            Show(true);

            if (why != null)
                ModLog.Trace($"Aim preview opened: {_heldItem}{Plugin.ChosenWhy(_heldItem)}, start {(_heldGameLanding ? "the game's own target" : _previewFrom.ToString())}, " +
                             $"landing {Vector3.Distance(LocalPlayer.Transform.position, _impact):F0} m away; {why}");
        }
        else if (why != null)
            ModLog.Trace("Aim preview of " + _heldItem + " moved: " + why);
    }

    // For the log: the camera's distance from the preview landing, the wall that
    // pulled it in, and the first thing on the line of sight to the landing.
    [HideFromIl2Cpp]
    private string PreviewSight(Vector3 camPos, string cutBy)
    {
        float gap = Vector3.Distance(camPos, _impact);
        var hits = Physics.Linecast(camPos, _impact, out var hit, ~0, QueryTriggerInteraction.Ignore)
            ? $"{(hit.collider != null ? hit.collider.name : "?")} (layer {(hit.collider != null ? hit.collider.gameObject.layer : -1)}), " +
              $"{Vector3.Distance(hit.point, _impact):F2} m before the landing"
            : "nothing";

        return $"camera {gap:F1} m from the landing{(gap <= 0.4f ? " (pulled onto it: the landing is at or behind the camera)" : "")}, " +
               $"pulled in by a wall: {cutBy ?? "no"}, first thing on the line of sight: {hits}";
    }

    // Keeps why the aim preview is not shown, and reports no.
    [HideFromIl2Cpp]
    private bool No(string why)
    {
        _noPreview = why;
        return false;
    }

    // A bow counts as aimed while its string is drawn.
    private static bool Aimed(RangedWeaponController c, bool bow)
    {
        return bow ? c._isCharging && c._attackState == RangedWeaponController.AttackState.Draw
                   : c.IsAiming;
    }

    // The held ranged item is aimed: the preview is on, no menu is open, and the
    // game shows its own landing target or the item's controller is aimed.
    private bool HeldAimed()
    {
        if (Plugin.PreviewWhen.Value == When.Never || !Plugin.Enabled.Value)
            return No("off in the settings (PreviewWhen Never, or the mod off)");
        if (!LocalPlayer.IsInWorld || PauseMenu.IsActive || LocalPlayer.IsInInventory)
            return No("a menu or the backpack is open");

        var held = LocalPlayer.Inventory.RightHandItem?.ItemObject;
        // An empty hand has id 0. The cached weapon, controller and name are refreshed only when
        // this id changes.
        int heldId = held == null ? 0 : held.GetInstanceID();
        if (heldId != _heldId)
        {
            _heldId = heldId;
            _heldSince = Time.unscaledTime;
            _heldWeapon = held == null ? null : held.GetComponentInChildren<RangedWeapon>(true);
            _heldController = null;
            _heldBow = false;
            _heldItem = _heldWeapon == null ? null : ItemName(_heldWeapon);
        }
        if (_heldWeapon == null)
            return No("no ranged weapon in hand");

        // The controller may come up a little after the item: looked for a while.
        if (_heldController == null && Time.unscaledTime - _heldSince <= ControllerWaitSeconds)
        {
            _heldController = held.GetComponentInChildren<RangedWeaponController>(true);
            _heldBow = _heldController != null && _heldController.TryCast<BowWeaponController>() != null;
        }

        // The game shows its own landing target for some weapons.
        var target = _heldWeapon._impactTargetInstance;
        _heldGameLanding = target != null && target.activeInHierarchy;
        // A visible game target counts as aimed even when there is no controller.
        if (!_heldGameLanding && (_heldController == null || !Aimed(_heldController, _heldBow)))
            return No("not aimed");

        // When the item is not chosen, the reason is stored and false is returned.
        return Plugin.IsChosen(_heldItem) || No("its [Weapons] box is off");
    }

    // The landing at the game's own target, the incoming direction from the end of
    // its drawn path, and the collider at the target found by a short ray.
    [HideFromIl2Cpp]
    private Prediction GameLanding(RangedWeapon weapon, int mask)
    {
        var target = weapon._impactTargetInstance.transform.position;
        var path = weapon._trajectoryPathInstance;
        int n = path != null ? path.positionCount : 0;
        var player = LocalPlayer.Transform.position;
        _incoming = n >= 2 ? (path.GetPosition(n - 1) - path.GetPosition(n - 2)).normalized : (target - player).normalized;

        // This short ray covers one camera radius on each side of the target along the incoming
        // path. When it hits nothing, the collider is null and no creature counts as aimed at.
        Physics.Raycast(target - _incoming * CameraRadius, _incoming,
            out var hit, CameraRadius * 2f, mask);
        return Landing(target, hit.collider, player);
    }

    // Sets the landing and the wall mask, from the game or from the simulation,
    // and checks whether the settings want a preview of it.
    private bool PredictionWanted()
    {
        _wallMask = _heldWeapon.GetHitMask().value;
        var p = _heldGameLanding ? GameLanding(_heldWeapon, _wallMask) : Predict(_heldWeapon, true);
        if (!_impactKnown)
            return No("no landing predicted (no ammo, or the path hits nothing in range)");
        // FullScreenWhen is passed as Never, so Choose can only answer Window or None here.
        return Decision.Choose(true, When.Never, Plugin.PreviewWhen.Value, p,
                   Plugin.SkipMisses.Value, Plugin.MinDistanceMetres.Value, Plugin.FollowEveryShot.Value) == View.Window
            || No(NoViewWhy(true, p));
    }

    // Runs the view each frame: hidden behind menus, ended early when the player
    // dies, is hurt or aims again, then riding, lingering and fading.
    private void Follow()
    {
        if (LocalPlayer.Inventory == null)
        {
            EndView("left the game");
            return;
        }

        bool covered = _covered = PauseMenu.IsActive || !LocalPlayer.IsInWorld || LocalPlayer.IsInInventory;
        if (covered && _view == View.FullScreen)
        {
            EndView("a menu or the backpack opened");
            return;
        }

        // covered equal to _shown means the visibility is about to change: only those transitions
        // are logged.
        if (covered == _shown)
            ModLog.Trace($"{_item}: {_view} view {(covered ? "hidden behind a menu or the backpack" : "shown again")}");
        Show(!covered);

        if (covered)
            return;

        // When the health stat is missing, the last value is reused, so neither death nor damage
        // is seen.
        float health = _health != null ? _health._currentValue : _lastHealth;
        bool aiming = _controller != null && _controller.IsAiming;
        bool died = _health != null && health <= 0f;
        // Compared with the last frame only: healing never ends the view.
        bool hurt = health < _lastHealth;
        // Only a fresh aim, one that starts during the view, counts. An aim that is held from
        // before the shot does not.
        bool leave = Decision.LeaveEarly(_view, died, hurt, aiming && !_wasAiming);
        _lastHealth = health;
        _wasAiming = aiming;

        if (leave)
        {
            EndView(died ? "you died" : hurt ? "you lost health" : "you aimed again");
            return;
        }

        if (AimTakesOver())
            return;

        float dt = Time.deltaTime;
        _timer += dt;
        _frames++;
        _frameSum += Time.unscaledDeltaTime;
        FirstFrames(_view + " view");

        switch (_phase)
        {
            case Phase.Riding:
                // Fallback placement when the game ran no bullet pass this frame or the last.
                if (_rodeFrame != Time.frameCount && _bulletsFrame < Time.frameCount - 1)
                {
                    _lateRides++;
                    Ride(dt);
                }
                break;

            case Phase.Lingering:
                if (_timer >= Plugin.LingerSeconds.Value)
                {
                    // The camera stops while the view fades, so the window keeps its last rendered
                    // picture while SetAlpha lowers its alpha.
                    _cam.enabled = false;
                    _phase = Phase.Fading;
                    _timer = 0f;
                }
                break;

            case Phase.Fading:
                float fade = Plugin.FadeSeconds.Value;
                if (_timer >= fade)
                    EndView("faded out after the impact");
                else
                    SetAlpha(1f - _timer / fade);
                break;
        }
    }

    // Aiming again during a view hands the window to the aim preview when a preview
    // is wanted; otherwise the view is kept with its own landing. True when the view ended.
    private bool AimTakesOver()
    {
        if (!Plugin.PreviewTakesOver.Value || Time.unscaledTime < _nextPreview)
            return false;
        _nextPreview = Time.unscaledTime + Plugin.PreviewUpdateSeconds.Value;

        if (!HeldAimed())
        {
            _aimHeld = false;
            return false;
        }
        if (_aimHeld)
            return false; // still the aim the shot left with

        // The preview's prediction overwrites the followed shot's landing: kept to restore it.
        bool impactKnown = _impactKnown;
        var impact = _impact;
        var incoming = _incoming;
        int wallMask = _wallMask;
        if (!PredictionWanted())
        {
            _impactKnown = impactKnown;
            _impact = impact;
            _incoming = incoming;
            _wallMask = wallMask;
            if (ModLog.Changed(_bulletId, "takeover", _noPreview.GetHashCode()))
                ModLog.Trace($"{_item}: aimed again during the {_view} view ({_phase}), the view is kept: no aim preview, {_noPreview}");
            return false;
        }
        EndView($"aimed again during the {_phase} phase: the aim preview takes over");
        // Zeroed so that PreviewTick predicts right away instead of waiting out the interval that
        // was just set above.
        _nextPreview = 0f;
        PreviewTick(); // the preview opens in this same frame
        return true;
    }

    // Null while the bullet is alive and moving; otherwise why the flight ended.
    [HideFromIl2Cpp]
    private string LandedWhy()
    {
        // The null checks come before any access to the object.
        if (_bullet == null || _bulletTransform == null)
            return "projectile gone (recycled by the game)";
        if (!_bulletObject.activeInHierarchy)
            return "projectile hidden by the game";
        if (_bullet.Id != _bulletId)
            return "projectile reused for another shot";

        if (_timer > Plugin.MaxFlightSeconds.Value)
            return "flight longer than [Camera] MaxFlightSeconds";

        var pos = _bulletTransform.position;
        var moved = pos - _lastPos;
        _lastPos = pos;

        if (moved.sqrMagnitude <= 1e-6f)
            _stillFrames++;

        if (moved.sqrMagnitude > 1e-6f)
        {
            _dir = moved.normalized;
            _still = 0f;
            return null;
        }

        _still += Time.deltaTime;
        // _still only grows while the projectile moves less than 1 mm per frame (squared 1e-6). At
        // 60 fps, 0.15 s is about 9 still frames before the flight counts as stuck.
        return _still > StuckSeconds ? "projectile stopped moving (stuck in something)" : null;
    }

    // Places the camera behind or beside the projectile, kept out of walls, turning
    // toward the predicted landing as the projectile nears it.
    private void Place(float dt)
    {
        var framing = Plugin.CameraFraming.Value;
        if (framing == Framing.Ride)
        {
            // A fixed offset behind the flight, no smoothing.
            var alongFlight = Quaternion.LookRotation(_dir, Vector3.up);
            // The offset is in the flight's own frame: Height up, Distance back along the flight
            // direction.
            _camTransform.SetPositionAndRotation(_lastPos + alongFlight * new Vector3(0f, Plugin.Height.Value, -Plugin.Distance.Value), alongFlight);
            _snap = false;
            return;
        }

        var up = Vector3.up * Plugin.Height.Value;
        var seat = -_dir * Plugin.Distance.Value + up;
        if (framing == Framing.Side)
        {
            // To the side of the flight.
            var side = Vector3.Cross(Vector3.up, _dir);
            // A flight straight up or down has no sideways direction: world right is used instead.
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
            seat += side * Plugin.SideMetres.Value;
        }
        // Position and rotation are smoothed by the same k.
        float k = _snap ? 1f : Decision.SmoothStep(Plugin.Smoothing.Value, dt);
        _offset = Vector3.Lerp(_offset, seat, k);

        var pos = _lastPos + _offset;
        float metres = _offset.magnitude;
        if (Plugin.AvoidWalls.Value && metres > 0.001f
            && Physics.SphereCast(_lastPos, CameraRadius, _offset / metres, out var hit, metres, _wallMask))
        {
            // As in the preview: 0.1 m short of the wall hit, never behind the projectile.
            pos = _lastPos + _offset / metres * Mathf.Max(hit.distance - 0.1f, 0f);
        }

        // From the side the camera looks at the projectile, otherwise along the flight;
        // except behind, it turns toward the landing near the end (Decision.TurnBlend).
        var look = framing == Framing.Side ? _lastPos - pos : _dir;
        if (framing != Framing.Behind && _impactKnown)
        {
            float blend = Decision.TurnBlend(Vector3.Distance(_lastPos, _impact), Plugin.TurnMetres.Value);
            if (blend > 0f)
                look = Vector3.Slerp(look.normalized, (_impact - pos).normalized, blend);
        }
        if (look.sqrMagnitude < 0.000001f)
            look = _dir;

        _rotation = Quaternion.Slerp(_rotation, Quaternion.LookRotation(look), k);
        _camTransform.SetPositionAndRotation(pos, _rotation);
        _snap = false;
    }

    // Checks the first frames of a view: a slow frame is warned about, and an
    // upscaler that came back on is reported once.
    [HideFromIl2Cpp]
    private void FirstFrames(string what)
    {
        // Only frames 2 and 3 of a view are checked.
        if (_frames < 2 || _frames > 3)
            return;

        if (Time.unscaledDeltaTime > FirstFrameWarnSeconds)
            Plugin.Logger.LogWarning($"{_item} {what}: frame {_frames} took {Time.unscaledDeltaTime * 1000f:F0} ms as the camera appeared (usual {_baseFrameMs:F0} ms).");

        if (_frames == 2
            && (_cam.allowDynamicResolution || _hd.allowDynamicResolution || _hd.allowDeepLearningSuperSampling))
            ModLog.Once("upscaler back", "Projectile camera: the player's upscaler (dynamic resolution or DLSS) is on again: the window may show black " +
                                         "with the image in a corner.", LogLevel.Warning);
    }

    // Closes the view, logging what it cost: frames, frame time before and during,
    // and the mod's own code per frame.
    [HideFromIl2Cpp]
    private void EndView(string why)
    {
        if (_phase != Phase.Idle && ModLog.Full)
        {
            // At least 1, so a view closed before its first frame does not divide by zero.
            int averaged = Math.Max(_frames, 1);
            ModLog.Trace($"{_item} {(_phase == Phase.Preview ? "aim preview" : _view + " view")} closed: {why}; " +
                         $"{_frames} frames, frame time {_baseFrameMs:F1} ms before, {_frameSum * 1000f / averaged:F1} ms during, " +
                         $"mod code {_codeTicks * 1e6 / Stopwatch.Frequency / averaged:F0} \u00B5s per frame" +
                         (_phase == Phase.Preview ? ""
                                                  : $", {_stillFrames} frames where the projectile did not move, " +
                                                    $"camera placed right after the game moved the projectile on {_gameRides} flight frames, " +
                                                    $"by our LateUpdate fallback on {_lateRides}"));
        }

        // Only for flight views that were placed by the fallback on every frame.
        if (_phase != Phase.Idle && _phase != Phase.Preview && _gameRides == 0 && _lateRides > 0)
            Plugin.Logger.LogWarning($"{_item} {_view} view: {_lateRides} flight frames placed by our LateUpdate fallback, none right after the game moved the projectile: it may stutter.");

        // _view and _item are kept: the next view or preview sets them.
        _phase = Phase.Idle;
        _bullet = null;
        _bulletObject = null;
        _bulletTransform = null;
        _controller = null;
        _health = null;

        if (_cam != null)
            _cam.enabled = false;

        if (_ui != null)
            _ui.SetActive(false);

        _shown = false;
    }

    private void Show(bool shown)
    {
        if (shown == _shown)
            return;

        _shown = shown;
        _ui.SetActive(shown);
        // Never renders during Fading: the frozen picture is what fades out.
        _cam.enabled = shown && _phase != Phase.Fading;
    }

    private void SetAlpha(float a)
    {
        var c = _image.color;
        c.a = a;
        _image.color = c;

        // The frame fades with the picture, from its own colour's alpha.
        var f = _frameColour;
        // The frame's own alpha is scaled, so a translucent frame stays translucent in proportion.
        f.a *= a;
        _frame.color = f;
    }

    // The frame's colour from [Window] FrameColor, black when it cannot be read.
    private static Color FrameColour()
    {
        // Accepts #RRGGBB or #RRGGBBAA.
        if (ColorUtility.TryParseHtmlString(Plugin.FrameColor.Value, out var colour))
            return colour;

        ModLog.Once("frame colour " + Plugin.FrameColor.Value,
                    "[Window] FrameColor \"" + Plugin.FrameColor.Value + "\" refused (not #RRGGBB or #RRGGBBAA): black frame",
                    LogLevel.Warning);
        return Color.black;
    }

    // Expensive rendering effects turned off on the projectile camera when LightRendering is on.
    private static readonly FrameSettingsField[] CostlyEffects =
    [
        FrameSettingsField.Volumetrics, FrameSettingsField.ReprojectionForVolumetrics, FrameSettingsField.SSR,
        FrameSettingsField.SSAO, FrameSettingsField.ContactShadows, FrameSettingsField.ScreenSpaceShadows,
        FrameSettingsField.MotionVectors, FrameSettingsField.MotionBlur,
        FrameSettingsField.DepthOfField, FrameSettingsField.SubsurfaceScattering
    ];

    // Lays out the window or the full screen and sizes the render texture to it.
    [HideFromIl2Cpp]
    private void Layout(View view)
    {
        int width, height;
        if (view == View.FullScreen)
        {
            // The whole screen, the render texture at FullScreenResolution of the screen's pixels.
            Stretch(_frameRect, 0);
            Stretch(_imageRect, 0);
            _frame.enabled = false;

            float r = Plugin.FullScreenResolution.Value;
            // For example, a 1920×1080 screen at 0.5 gives a 960×540 texture.
            width = (int)(Screen.width * r);
            height = (int)(Screen.height * r);
        }
        else
        {
            int thickness = Plugin.FrameThickness.Value;
            // Horizontal anchor: 0 for the left corners, 1 for the right. The next value is the
            // vertical anchor: 0 for the bottom corners.
            var anchorX = Plugin.WindowCorner.Value == Corner.TopLeft || Plugin.WindowCorner.Value == Corner.BottomLeft
                ? 0f : 1f;
            var anchorY = Plugin.WindowCorner.Value == Corner.BottomLeft || Plugin.WindowCorner.Value == Corner.BottomRight
                ? 0f : 1f;
            var corner = new Vector2(anchorX, anchorY);

            _frameRect.anchorMin = _frameRect.anchorMax = _frameRect.pivot = corner;
            // The frame's size is the window plus one thickness on each side.
            _frameRect.sizeDelta = new Vector2(Plugin.WindowWidth.Value + 2 * thickness, Plugin.WindowHeight.Value + 2 * thickness);

            // The frame's outer corner sits one margin in from the screen's edges.
            _frameRect.anchoredPosition = new Vector2(anchorX > 0f ? -Plugin.MarginX.Value : Plugin.MarginX.Value,
                                                      anchorY > 0f ? -Plugin.MarginY.Value : Plugin.MarginY.Value);
            Stretch(_imageRect, thickness);
            _frame.enabled = thickness > 0;

            // The canvas is scaled to a height of 1080: the window's size in screen
            // pixels is its size times Screen.height / 1080.
            float scale = Plugin.WindowResolution.Value * Screen.height / 1080f;
            width = (int)(Plugin.WindowWidth.Value * scale);
            height = (int)(Plugin.WindowHeight.Value * scale);
        }

        // Recreated only on an actual size change.
        width = Math.Max(width, 16);
        height = Math.Max(height, 16);

        if (_rt != null && _rt.width == width && _rt.height == height)
            return;

        if (_rt != null)
        {
            // The texture is detached from the camera before it is released and destroyed.
            _cam.targetTexture = null;
            _rt.Release();
            Destroy(_rt);
        }

        // The texture has a 24-bit depth buffer.
        _rt = new RenderTexture(width, height, 24) { name = "ProjectileCam.Texture" };
        _rt.Create();
    }

    private static void Stretch(RectTransform r, int inset)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = Vector2.zero;

        // Inset on all four sides by the frame thickness, or zero for the whole screen.
        r.offsetMin = new Vector2(inset, inset);
        r.offsetMax = new Vector2(-inset, -inset);
    }

    // Builds the projectile camera and its window once; both are kept across scenes.
    private void Build()
    {
        var go = new GameObject("ProjectileCam.Camera");
        UnityEngine.Object.DontDestroyOnLoad(go);
        _cam = go.AddComponent<Camera>();
        // Kept off until the first view enables it.
        _cam.enabled = false;
        _camTransform = go.transform;

        _hd = go.AddComponent<HDAdditionalCameraData>();
        _hd.hasPersistentHistory = true;

        // A screen-space overlay canvas holds the frame and the picture.
        _ui = new GameObject("ProjectileCam.Ui");
        UnityEngine.Object.DontDestroyOnLoad(_ui);

        var canvas = _ui.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = CanvasOrder;

        var scaler = _ui.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Matching height only is what makes the Screen.height / 1080 scale used in Layout
        // correct.
        scaler.matchWidthOrHeight = 1f;

        var frame = new GameObject("Frame");
        frame.transform.SetParent(_ui.transform, false);
        _frameRect = frame.AddComponent<RectTransform>();
        _frame = frame.AddComponent<Image>();
        // Neither image takes clicks, so the window never blocks the game's input.
        _frame.raycastTarget = false;

        var view = new GameObject("View");
        view.transform.SetParent(frame.transform, false);
        _imageRect = view.AddComponent<RectTransform>();
        _image = view.AddComponent<RawImage>();
        _image.raycastTarget = false;

        // Hidden until the first view shows it.
        _ui.SetActive(false);

        ModLog.Trace("Projectile camera built");
    }
}
