using Ballistics;
using HarmonyLib;
using Sons.Weapon;
using UnityEngine;

namespace ProjectileCam.Patches;

// The hooks: a shot leaving a weapon, a hit, a bullet moving.
public static class ShotPatches
{
    // RangedWeapon.Shoot(Vector3, float, int): the shot leaving the weapon is followed from here.
    [HarmonyPatch(typeof(RangedWeapon), "Shoot", new System.Type[] { typeof(Vector3), typeof(float), typeof(int) })]
    public static class Shoot
    {
        // Harmony fills the parameters by name, so renaming direction breaks the patch. As a
        // Postfix it runs after the game's Shoot has completed.
        private static void Postfix(RangedWeapon __instance, Vector3 direction)
            => CamWatcher.Fired(__instance, direction);
    }

    // RangedWeapon.Throw: the thrown projectile is followed from here.
    [HarmonyPatch(typeof(RangedWeapon), "Throw")]
    public static class Throw
    {
        /// <summary>
        /// This hook has the same by-name rule for direction as Shoot.
        /// </summary>
        private static void Postfix(RangedWeapon __instance, Vector3 direction)
            => CamWatcher.Fired(__instance, direction);
    }

    // After BulletHandler.UpdateBullets every bullet has moved this frame.
    [HarmonyPatch(typeof(BulletHandler), "UpdateBullets")]
    public static class BulletsMoved
    {
        /// <summary>
        /// Called once per UpdateBullets call, after all bullets have moved.
        /// </summary>
        private static void Postfix() => CamWatcher.AfterBullets();
    }

    // A projectile impact: the point where it met something, and the weapon that fired it.
    [HarmonyPatch(typeof(ProjectileImpactObject), "Impact")]
    public static class Impact
    {
        /// <summary>
        /// As a Prefix it runs before the game handles the impact, with the ray hit point and the
        /// firing weapon.
        /// </summary>
        private static void Prefix(Ballistics.SurfaceImpactInfo surfaceImpactInfo)
            => CamWatcher.Hit(surfaceImpactInfo.rayHit.point, surfaceImpactInfo.weapon);
    }
}
