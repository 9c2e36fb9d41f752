using System.Windows.Controls;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// A speaker of NahimicSettings3DSpeakers. IsDragging is set from the drag timer's own thread,
    /// so it is a plain property.
    /// </summary>
    public class NahimicSettingsSpeakerButton : Button
    {
        public NSSpeaker Speaker { get; set; }
        public bool IsDragging { get; set; }
        public bool IsMovable { get; set; }
    }
}
