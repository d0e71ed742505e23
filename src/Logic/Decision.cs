using System;

namespace ProjectileCam.Logic;

// The landing of a shot, as far as the predictor could say.
public readonly struct Prediction
{
    // False when no landing could be said: nothing to show.
    public readonly bool Known;
    // The shot reaches something.
    public readonly bool HitsSomething;
    // What it reaches is a creature: the AimedAtCreature conditions then hold.
    public readonly bool HitsCreature;
    // How far away that is, in metres.
    public readonly float ImpactDistance;

    /// <summary>
    /// ImpactDistance only has a meaning when Known and HitsSomething are both true.
    /// </summary>
    public Prediction(bool known, bool hitsSomething, bool hitsCreature, float impactDistance)
    {
        Known = known;
        HitsSomething = hitsSomething;
        HitsCreature = hitsCreature;
        ImpactDistance = impactDistance;
    }
}

// The decision side of ProjectileCam, kept free of the game.
public static class Decision
{
    // The 0.1.23 family boxes, read from an old file when a box is made.
    public static readonly string[] OldBoxes = { "Bow", "Spear", "FlareGun", "Thrown", "Firearm" };

    // The items whose default changed to off in 0.1.27.
    public static readonly string[] GunsOffSince0127 = { "Flare", "StunGun" };

    // The 0.1.23 family box of an item, null when it had none.
    public static string? OldBox(string item) => item switch
    {
        "CraftedBow" or "TacticalBow" => "Bow",
        "CraftedSpear" => "Spear",
        "Flare" => "FlareGun",
        "SeveredArm" or "SeveredLeg" or "Grenade" or "Molotov" or "TimeBomb" or "SmallRock" => "Thrown",
        "Rifle" or "Revolver" or "CompactPistol" or "ShotgunPumpAction" => "Firearm",
        _ => null
    };

    // The value a new box gets: off for the firearms, the flare gun and the stun gun, on for the rest.
    public static bool OnByDefault(string item)
        => OldBox(item) != "Firearm" && System.Array.IndexOf(GunsOffSince0127, item) < 0;

    // The name of an item as a [Weapons] line key: the file-format reserved characters turned into
    // underscores, nothing empty.
    public static string BoxKey(string name)
    {
        // A null name is treated like an empty one and becomes "Unnamed".
        var chars = (name ?? "").ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // The replacement is done before Trim, so " a=b[c] " gives "a_b_c_", keeping the
            // trailing underscore. A name of only spaces gives "Unnamed".
            if ("=\n\t\\\"'[]".IndexOf(chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }
        var key = new string(chars).Trim();
        return key.Length > 0 ? key : "Unnamed";
    }

    // True if a When value asks for this shot.
    private static bool Meets(When when, bool aimedAtCreature)
        => when == When.AllShots || (when == When.AimedAtCreature && aimedAtCreature);

    // True when a shot is skipped before any view: either nothing is hit, or the impact is closer
    // than minDistance (in metres, <= 0 to show every shot). A shot with no prediction is never
    // skipped.
    public static bool Skip(Prediction p, bool skipMisses, float minDistance)
    {
        // The checks run in order: an unknown landing is never skipped, and a miss ignores
        // minDistance.
        if (!p.Known)
        {
            return false;
        }
        if (!p.HitsSomething)
        {
            return skipMisses;
        }
        // A distance equal to minDistance is shown. For example, 8 against 8 is not skipped.
        return minDistance > 0f && p.ImpactDistance < minDistance;
    }

    // The view for a shot: None when the weapon is not chosen or the shot is skipped. With
    // everyShot no shot is skipped and AimedAtCreature counts as every shot; Never still says no.
    public static View Choose(bool weaponChosen, When fullScreen, When window, Prediction p,
        bool skipMisses, float minDistance, bool everyShot)
    {
        // Full screen is tested before the window, so a shot it takes never also opens the window.
        if (!weaponChosen || (!everyShot && Skip(p, skipMisses, minDistance)))
        {
            return View.None;
        }
        // everyShot makes every shot count as aimed at a creature, so AimedAtCreature matches.
        // Never still matches nothing.
        var creature = everyShot || p.HitsCreature;
        return Meets(fullScreen, creature) ? View.FullScreen
            : Meets(window, creature) ? View.Window
            : View.None;
    }

    // True when the projectile camera should stop showing right away: the player has gone down.
    // A full-screen view also ends when health is lost or aiming begins (a window view does not:
    // it would barely show).
    public static bool LeaveEarly(View view, bool dead, bool lostHealth, bool startedAiming)
        => dead || (view == View.FullScreen && (lostHealth || startedAiming));

    // Chase: the part (0 to 1) of the last turnDistance metres before the impact spent on the turn
    // to the predicted impact, 0 = it has not started. turnDistance <= 0 = no turn.
    public static float TurnBlend(float distanceLeft, float turnDistance)
        => turnDistance <= 0f ? 0f : Math.Clamp(1f - distanceLeft / turnDistance, 0f, 1f);

    // Portion of the gap from the shown camera to the wanted one closed each frame, so the camera
    // settles over about smoothingSeconds. <= 0 = 1, no smoothing.
    public static float SmoothStep(float smoothingSeconds, float deltaTime)
        => smoothingSeconds <= 0f
            ? 1f
            : 1f - (float)Math.Exp(-deltaTime / smoothingSeconds);

    // The table of self tests; called once when the plugin loads, a wrong table stops it.
    public static void SelfCheck()
    {
        // Any mismatch below throws. Load does not catch it, so the plugin stops loading.
        var noData = new Prediction(known: false, hitsSomething: false, hitsCreature: false, 0f);
        var miss = new Prediction(known: true, hitsSomething: false, hitsCreature: false, 0f);          // a shot that hits nothing
        var close = new Prediction(known: true, hitsSomething: true, hitsCreature: false, 3f);          // a shot landing close by
        var shot = new Prediction(known: true, hitsSomething: true, hitsCreature: false, 30f);          // a shot that lands somewhere
        var shotOnCreature = new Prediction(known: true, hitsSomething: true, hitsCreature: true, 30f); // a shot that lands on an animal

        // The defaults: guns off, the rope gun on, a modded launcher on, the family boxes known.
        if (!OnByDefault("CraftedBow") || !OnByDefault("CraftedSpear") || OnByDefault("Rifle")
            || OnByDefault("ShotgunPumpAction") || !OnByDefault("Grenade")
            || !OnByDefault("RopeGun") || OnByDefault("StunGun") || OnByDefault("Flare")
            || !OnByDefault("SomeModdedLauncher")
            || OldBox("SeveredLeg") != "Thrown" || OldBox("Crossbow") != null)
        {
            throw new InvalidOperationException("Decision defaults are wrong.");
        }
        if (BoxKey("Crafted Bow") != "Crafted Bow" || BoxKey(" a=b[c] ") != "a_b_c_" || BoxKey("") != "Unnamed")
        {
            throw new InvalidOperationException("Decision.BoxKey is wrong.");
        }
        if (Skip(noData, skipMisses: true, 8f) || !Skip(miss, skipMisses: true, 8f)
            || Skip(miss, skipMisses: false, 8f) || !Skip(close, skipMisses: true, 8f)
            || Skip(close, skipMisses: true, 0f) || Skip(shot, skipMisses: true, 8f))
        {
            throw new InvalidOperationException("Decision.Skip is wrong.");
        }
        // everyShot lifts the skips and the AimedAtCreature condition, not Never; an unchosen
        // weapon shows nothing.
        if (Choose(weaponChosen: false, When.AllShots, When.AllShots, shotOnCreature, skipMisses: true, 8f, everyShot: false) != View.None
            || Choose(true, When.Never, When.AllShots, shot, true, 8f, false) != View.Window
            || Choose(true, When.AimedAtCreature, When.AllShots, shot, true, 8f, false) != View.Window
            || Choose(true, When.AimedAtCreature, When.AllShots, shotOnCreature, true, 8f, false) != View.FullScreen
            || Choose(true, When.Never, When.AimedAtCreature, shot, true, 8f, false) != View.None
            || Choose(true, When.AllShots, When.Never, noData, true, 8f, false) != View.FullScreen
            || Choose(true, When.AllShots, When.AllShots, miss, true, 8f, false) != View.None
            || Choose(true, When.Never, When.AllShots, miss, true, 8f, true) != View.Window
            || Choose(true, When.Never, When.AimedAtCreature, close, true, 8f, true) != View.Window
            || Choose(true, When.AimedAtCreature, When.AllShots, shot, true, 8f, true) != View.FullScreen
            || Choose(true, When.Never, When.Never, shotOnCreature, true, 8f, true) != View.None
            || Choose(weaponChosen: false, When.AllShots, When.AllShots, shotOnCreature, true, 8f, true) != View.None)
        {
            throw new InvalidOperationException("Decision.Choose is wrong.");
        }
        if (LeaveEarly(View.Window, dead: false, lostHealth: true, startedAiming: true)
            || !LeaveEarly(View.Window, dead: true, lostHealth: false, startedAiming: false)
            || !LeaveEarly(View.FullScreen, dead: false, lostHealth: true, startedAiming: false)
            || !LeaveEarly(View.FullScreen, dead: false, lostHealth: false, startedAiming: true)
            || LeaveEarly(View.FullScreen, dead: false, lostHealth: false, startedAiming: false))
        {
            throw new InvalidOperationException("Decision.LeaveEarly is wrong.");
        }
        // Chase blend: nothing until turnDistance is reached, then 1 at the impact (or with no
        // turn).
        if (TurnBlend(20f, 6f) != 0f || TurnBlend(0f, 6f) != 1f
            || TurnBlend(3f, 6f) != 0.5f || TurnBlend(1f, 0f) != 0f)
        {
            throw new InvalidOperationException("Decision.TurnBlend is wrong.");
        }
        // Smoothing step: no smoothing is 1, a positive value is a part in (0, 1).
        if (SmoothStep(0f, 0.016f) != 1f || SmoothStep(0.1f, 0.016f) <= 0f || SmoothStep(0.1f, 0.016f) >= 1f)
        {
            throw new InvalidOperationException("Decision.SmoothStep is wrong.");
        }
    }
}
