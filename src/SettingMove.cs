using BepInEx.Configuration;

namespace ProjectileCam;

// Settings that older versions kept under another section or key are moved onto the entry that
// took their place.
internal static class SettingMove
{
    // When the file holds the old line, its text is set on the target. The file is saved either
    // way, so neither the old line nor the probe that read it stays in the file.
    internal static void Move<T>(ConfigFile config, string oldSection, string key, ConfigEntry<T> target)
    {
        var text = Plugin.FileValue(config, oldSection, key);
        if (text != null)
        {
            target.SetSerializedValue(text);
        }
        config.Save();
    }
}
