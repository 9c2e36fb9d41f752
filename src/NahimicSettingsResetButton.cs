/*
 * On click, walks ResetSettingList and writes each setting's reported default back as its current
 * value. The static constructor points the default style key at this type, and the instance
 * constructor wires the click handler. Each click takes a service reference before its first call
 * and gives it back in finally, so the reference count stays balanced even when a call throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
    public class NahimicSettingsResetButton : Button
    {
        public static readonly DependencyProperty NSResetSettingListProperty =
            DependencyProperty.Register("ResetSettingList", typeof(NSResetSettingList), typeof(NahimicSettingsResetButton));

        public NSResetSettingList ResetSettingList
        {
            get { return (NSResetSettingList)GetValue(NSResetSettingListProperty); }
            set { SetValue(NSResetSettingListProperty, value); }
        }

        static NahimicSettingsResetButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NahimicSettingsResetButton), new FrameworkPropertyMetadata(typeof(NahimicSettingsResetButton)));
        }

        public NahimicSettingsResetButton()
        {
            Click += new RoutedEventHandler(ResetButtonClick);
        }

        private void ResetButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                NahimicSettingsBaseControl.UseNahimicSettings();
                foreach (NSResetSettingEntry resetSetting in ResetSettingList)
                {
                    float fDefaultValue = 0;
                    float minValue = 0;
                    float maxValue = 0;
                    // GetFloatTraits yields default, minimum and maximum; only the default is used
                    // here, and it becomes the setting's new value.
                    NahimicSettingsBaseControl.s_NahimicSettings.GetFloatTraits(resetSetting.NSetting, out fDefaultValue, out minValue, out maxValue);
                    NahimicSettingsBaseControl.s_NahimicSettings.SetFloatSetting(resetSetting.NSetting, fDefaultValue);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // A COMException stops the loop at the failing entry; settings already reset keep
                // their defaults, and finally still releases the reference.
                Console.Out.WriteLine("Error ! Not supported settings: " + ex.Message);
                return;
            }
            finally
            {
                NahimicSettingsBaseControl.ReleaseNahimicSettings();
            }
        }
    }
}
