/*
 * Wires the example window to the preset manager singleton. The constructor builds the settings
 * that presets hold from the reset button's entries, points the manager at a Presets folder, and
 * binds the list box to the manager's presets. Picking an item hands that preset to the manager,
 * and closing the window disposes it. Once the speakers control has loaded, it gets the ID of the
 * default playback device.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using NahimicSettingsWPFControls;

namespace NahimicSettingsExample
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Presets hold the settings that the window shows, which the reset button lists.
            NSPresetSupportList supportSettings = new NSPresetSupportList();
            foreach (NSResetSettingEntry entry in ResetButton.ResetSettingList)
            {
                supportSettings.Add(new NSPresetSupportEntry { NSetting = entry.NSetting });
            }
            NahimicSettingsUserPresetManager manager = NahimicSettingsUserPresetManager.Instance;
            manager.NSPresetSupportSettings = supportSettings;
            // BaseDirectory is the program's own folder, so presets are looked for beside the
            // executable, whatever the working directory is.
            manager.NSDefaultPresetDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Presets");
            PresetList.ItemsSource = manager.Presets;
        }

        /// <summary>
        /// Runs after the control's own Loaded, which creates the speakers that MMDeviceID updates.
        /// </summary>
        private void Speakers_Loaded(object sender, RoutedEventArgs e)
        {
            Speakers.MMDeviceID = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
        }

        private void PresetList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast of a null SelectedItem gives null, so clearing the selection passes null to
            // SelectPreset.
            NahimicSettingsUserPresetManager.Instance.SelectPreset((NSPreset)PresetList.SelectedItem);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            NahimicSettingsUserPresetManager.Instance.Dispose();
        }
    }
}
