using System;

namespace ProjectileCam.Logic;

// Where the launch start of a projectile is taken from.
public enum LaunchFrom
{
    SpawnPoint,
    GameScreenAim,
    AimTransform,
    ProjectilePose,
}

// The launch start of a flight. Kept free of the game.
public static class Launch
{
    // Degrees off past which a preview counts as missed.
    public const float MaxOffDegrees = 1f;

    // Where the launch start is taken from: a distinct spawn point is used by itself; otherwise
    // the laser sight, the modified screen, aiming and the local player decide.
    public static LaunchFrom From(bool sameSpawn, bool laserSight, bool modifiedScreen,
        bool weaponAiming, bool localPlayer)
    {
        // The order matters: a distinct spawn point wins even over a laser sight, and a laser
        // sight wins before the screen is looked at.
        if (!sameSpawn) return LaunchFrom.SpawnPoint;
        if (laserSight) return LaunchFrom.ProjectilePose;
        if (!modifiedScreen) return LaunchFrom.SpawnPoint;
        if (!weaponAiming) return LaunchFrom.GameScreenAim;
        return localPlayer ? LaunchFrom.AimTransform : LaunchFrom.SpawnPoint;
    }

    // Whether the preview missed its target: more than MaxOffDegrees off.
    public static bool PreviewMissed(float offDegrees) => offDegrees > MaxOffDegrees;

    // The angle in degrees between two directions, 0 when either is the null vector.
    public static float AngleDegrees(float ax, float ay, float az, float bx, float by, float bz)
    {
        // The products are taken in float and only the roots are taken in double.
        var lenA = Math.Sqrt(ax * ax + ay * ay + az * az);
        var lenB = Math.Sqrt(bx * bx + by * by + bz * bz);
        // With a null vector there is no angle at all. Returning 0 makes PreviewMissed false for
        // it.
        if (lenA < 1e-9 || lenB < 1e-9)
        {
            return 0f;
        }
        // The clamp keeps rounding from pushing the cosine just past ±1, where Acos would give
        // NaN. For example, (0,0,1) against (0, sin 2.5°, cos 2.5°) gives 2.5.
        return (float)(Math.Acos(Math.Clamp((ax * bx + ay * by + az * bz) / (lenA * lenB), -1.0, 1.0))
            * 180.0 / Math.PI);
    }

    // The table of self tests; called once when the plugin loads, a wrong table stops it.
    public static void SelfCheck()
    {
        if (From(sameSpawn: true, laserSight: false, modifiedScreen: true, weaponAiming: false, localPlayer: true)
                != LaunchFrom.GameScreenAim
            || From(sameSpawn: true, laserSight: false, modifiedScreen: true, weaponAiming: true, localPlayer: true)
                != LaunchFrom.AimTransform
            || From(sameSpawn: true, laserSight: false, modifiedScreen: true, weaponAiming: true, localPlayer: false)
                != LaunchFrom.SpawnPoint
            || From(sameSpawn: true, laserSight: true, modifiedScreen: true, weaponAiming: false, localPlayer: true)
                != LaunchFrom.ProjectilePose
            || From(sameSpawn: true, laserSight: false, modifiedScreen: false, weaponAiming: false, localPlayer: true)
                != LaunchFrom.SpawnPoint
            || From(sameSpawn: false, laserSight: true, modifiedScreen: true, weaponAiming: false, localPlayer: true)
                != LaunchFrom.SpawnPoint)
        {
            throw new InvalidOperationException("Launch.From is wrong.");
        }
        // A stale start 40 degrees aside and 5 down is a miss; the real start, 2.5 degrees up
        // from straight ahead, is not.
        const float OneDeg = MathF.PI / 180f;
        // The real start is tilted 2.5° up. The stale start is yawed 40° and pitched 5° down, so
        // the angle between them comes out at more than 40°.
        var tilt = 2.5f * OneDeg; var yaw = 40f * OneDeg; var pitch = 5f * OneDeg;
        var ex = 0f;
        var ey = (float)Math.Sin(tilt); var ez = (float)Math.Cos(tilt);
        var ox = (float)(Math.Sin(yaw) * Math.Cos(pitch)); var oy = -(float)Math.Sin(pitch);
        var oz = (float)(Math.Cos(yaw) * Math.Cos(pitch));
        var off = AngleDegrees(ox, oy, oz, ex, ey, ez);
        if (!PreviewMissed(off) || off < 40f)
        {
            throw new InvalidOperationException($"Launch replay: stale start only {off:F1}° off.");
        }
        if (From(sameSpawn: true, laserSight: false, modifiedScreen: true,
                    weaponAiming: false, localPlayer: true) != LaunchFrom.GameScreenAim
            || PreviewMissed(AngleDegrees(ex, ey, ez, ex, ey, ez)))
        {
            throw new InvalidOperationException("Launch replay: the new start is not the real one.");
        }
        // Straight ahead against the real start must come out at 2.5°, within 0.01.
        if (Math.Abs(AngleDegrees(0, 0, 1, ex, ey, ez) - 2.5f) > 0.01f)
        {
            throw new InvalidOperationException("Launch.AngleDegrees is wrong.");
        }
    }
}
