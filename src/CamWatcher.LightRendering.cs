namespace ProjectileCam;

public partial class CamWatcher
{
    // [Performance] LightRendering: each costly effect is turned off through HDRP's custom frame
    // settings of the projectile camera alone, so the player's own view keeps it.
    private void TurnOffCostlyEffects()
    {
        // Copied out, changed and written back, so this works whether HDRP hands the settings out
        // as fields or as properties.
        var settings = _hd.renderingPathCustomFrameSettings;
        var overrides = _hd.renderingPathCustomFrameSettingsOverrideMask;
        foreach (var field in CostlyEffects)
        {
            // The mask bit makes HDRP take this field from the custom settings, not its defaults.
            overrides.mask[(uint)field] = true;
            settings.SetEnabled(field, false);
        }
        _hd.renderingPathCustomFrameSettings = settings;
        _hd.renderingPathCustomFrameSettingsOverrideMask = overrides;
        _hd.customRenderingSettings = true;

        if (!_costlyWarned)
            Plugin.Logger.LogWarning($"[Performance] LightRendering: {string.Join(", ", CostlyEffects)} turned off on the " +
                                     "projectile camera only (flatter and foggier than your own view).");
        _costlyWarned = true;
    }
}
