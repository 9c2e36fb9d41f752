namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// A setting that presets hold; equal by its setting alone, as NSResetSettingEntry is.
    /// </summary>
    public class NSPresetSupportEntry : NSResetSettingEntry
    {
    }
}
