/*
 * Wraps one setting identifier so that entries compare equal and hash alike exactly when they name
 * the same setting, letting lists and sets treat them by that identifier alone.
 */
using NahimicSettingsIPCLib;
using System;

namespace NahimicSettingsWPFControls
{
    public class NSResetSettingEntry
    {
        public ENahimicSetting NSetting { get; set; }

        public override bool Equals(object obj)
        {
            NSResetSettingEntry other = obj as NSResetSettingEntry;
            return other != null && other.NSetting.Equals(this.NSetting);
        }

        public override int GetHashCode()
        {
            return this.NSetting.GetHashCode();
        }
    }
}
