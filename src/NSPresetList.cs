/*
 * A plain list of presets that adds nothing to List<NSPreset>.
 */
using System.Collections.Generic;

namespace NahimicSettingsWPFControls
{
    public class NSPresetList : List<NSPreset>
    {
    }
}
