/*
 * A button that carries its speaker, plus flags for whether it is being dragged and whether it may
 * move.
 */
using System.Windows.Controls;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// A speaker of NahimicSettings3DSpeakers.
    /// </summary>
    public class NahimicSettingsSpeakerButton : Button
    {
        public NSSpeaker Speaker { get; set; }
        public bool IsDragging { get; set; }
        public bool IsMovable { get; set; }
    }
}
