using HarmonyLib;
using Sons.Weapon;
using UnityEngine;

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
        Assert.Equal(36, file.Split("# Default value:").Length - 1);
        Assert.Contains("## Screen corner of the window.\n# Default value: TopRight\nCorner = TopRight\n", file);
        Assert.Equal("75", Session.Setting("Camera", "FieldOfView"));
        Assert.Single(UnityEngine.Object.FindObjectsOfType<CamWatcher>());
        var hooked = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType!.Name}.{m.Name}").ToList();
        Assert.Equal(["BulletHandler.UpdateBullets", "ProjectileImpactObject.Impact", "RangedWeapon.Shoot", "RangedWeapon.Throw"], hooked.Order());
        Assert.Contains("[Info   :ProjectileCam] ProjectileCam 0.1.34 loaded", Session.Log);
    }
}
