using System.Linq;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
    public static class NahimicSettingsUserPresetLoader
    {
        /// <summary>
        /// Writes the listed settings from the preset file into the settings service.
        /// </summary>
        public static void LoadPreset(string path, NSPresetSupportList settings)
        {
            ENahimicSetting[] settingsToLoad = settings.Select(entry => entry.NSetting).ToArray();

            NahimicSettingsBaseControl.UseNahimicSettings();
            NahimicSettingsBaseControl.s_NahimicSettings.LoadParameters(path, settingsToLoad);
            NahimicSettingsBaseControl.ReleaseNahimicSettings();
        }
    }
}
