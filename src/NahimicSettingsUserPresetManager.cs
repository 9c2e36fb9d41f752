/*
 * Keeps the list of presets found as .nsx files in a user folder and an optional default folder.
 * It tracks the current preset through the service's NS_SETTING_CURRENT_PRESET name and whether
 * that preset is saved through NS_SETTING_PRESET_SAVE_STATE. A single lazily created instance
 * subscribes as an observer. Changed settings mark the preset unsaved and a load marks it saved,
 * each after a short delay, using one one-shot timer and a lock-guarded pending state. Most file
 * operations rescan the folders afterwards, so the list is rebuilt rather than edited; the
 * constructor's service reference is given back in Dispose.
 */
using NahimicSettingsIPCLib;
using NahimicSettingsWPFControls;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace NahimicSettingsWPFControls
{
    public class NahimicSettingsUserPresetManager : INahimicSettingsObserver, IDisposable
    {
        public class PresetEventArgs : EventArgs
        {
            public NSPreset Preset { get; set; }
        }

        /// <summary>
        /// Raised by SelectPreset with the preset being left, and only when a different preset is
        /// selected.
        /// </summary>
        public event EventHandler<PresetEventArgs> PresetUnselected;

        private static NahimicSettingsUserPresetManager _instance;
        /// <summary>
        /// Created on first access. The constructor creates the preset folder, scans it and
        /// subscribes to the service.
        /// </summary>
        public static NahimicSettingsUserPresetManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NahimicSettingsUserPresetManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// When set, SelectPreset and Dispose first save the current preset to its file.
        /// </summary>
        public bool IsAutoSave;
        public bool IsBlind { get; set; }
        public bool IsMuted { get; set; }

        private NSPresetList _presets = new NSPresetList();
        private String _nsPresetDirectory;
        private String _nsDefaultPresetDirectory;

        /// <summary>
        /// Pending value for NS_SETTING_PRESET_SAVE_STATE: true after a load, false after a
        /// supported setting changes, and null once SetCurrentSavedState has published it; guarded
        /// by _saveStateLock.
        /// </summary>
        private bool? _saveState = true;
        private readonly object _saveStateLock = new object();
        /// <summary>
        /// One-shot timer, created on the first load or change and then re-armed with Change.
        /// </summary>
        private Timer _saveStateTimer;
        /// <summary>
        /// Signalled by Timer.Dispose once any callback that is running has finished.
        /// </summary>
        private WaitHandle _saveStateWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        /// <summary>
        /// Starts true, so a constructor that throws leaves Dispose with nothing to release (the
        /// constructor takes the service reference last); it is set to false only after setup has
        /// finished.
        /// </summary>
        private bool _bDisposed = true;

        /// <summary>
        /// The folder must exist before InitPresetList, because Directory.GetFiles throws on a
        /// missing folder.
        /// </summary>
        private NahimicSettingsUserPresetManager()
        {
            IsBlind = false;
            IsMuted = false;

            if (!Directory.Exists(NSPresetDirectory))
            {
                Directory.CreateDirectory(NSPresetDirectory);
            }
            InitPresetList();

            NahimicSettingsBaseControl.UseNahimicSettings();
            NahimicSettingsBaseControl.s_NahimicSettingsObserverHandler.Subscribe(this);

            _bDisposed = false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_bDisposed)
            {
                // Stops the timer and waits for a running callback, then publishes what the timer
                // still had pending.
                if (_saveStateTimer != null && _saveStateTimer.Dispose(_saveStateWaitHandle))
                {
                    _saveStateWaitHandle.WaitOne();
                    SetCurrentSavedState(null);
                }
                _saveStateWaitHandle.Dispose();
                // Undoes the constructor's Subscribe and UseNahimicSettings.
                NahimicSettingsBaseControl.s_NahimicSettingsObserverHandler.Unsubscribe(this);
                NahimicSettingsBaseControl.ReleaseNahimicSettings();
                _bDisposed = true;
            }
        }
        /// <summary>
        /// Autosave runs before teardown because SavePreset still needs the service. A second call
        /// repeats the autosave, but _bDisposed keeps the release from running twice.
        /// </summary>
        public void Dispose()
        {
            if(IsAutoSave)
            {
                SavePreset(CurrentPreset);
            }

            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            if (!_bDisposed)
            {
                _bDisposed = true;
            }
            GC.SuppressFinalize(this);
        }

        // Subscriber info

        public bool IsObserving(ENahimicSetting eSetting)
        {
            return true;
        }

        // Preset management

        private void InitPresetList()
        {
            // First load user presets
            var files = Directory.GetFiles(NSPresetDirectory, "*.nsx");
            foreach (String file in files)
            {
                NSPreset preset = new NSPreset(file);
                preset.IsDefault = false;
                _presets.Add(preset);
            }

            // Now load default presets
            if (NSDefaultPresetDirectory != null)
            {
                files = Directory.GetFiles(NSDefaultPresetDirectory, "*.nsx");
                foreach (String file in files)
                {
                    NSPreset preset = new NSPreset(file);
                    preset.IsDefault = true;
                    _presets.Add(preset);
                }
            }
        }
        /// <summary>
        /// Rebuilds the list from disk with new NSPreset objects, so callers write files before
        /// calling it.
        /// </summary>
        private void ResetPresetList()
        {
            _presets.Clear();
            InitPresetList();
        }

        /// <summary>
        /// Finds the position by == comparison, or returns -1 when the preset is absent.
        /// </summary>
        private int GetPresetIndex(NSPreset preset)
        {
            int nIndex = 0;
            foreach (NSPreset testPreset in _presets)
            {
                if (testPreset == preset)
                {
                    return nIndex;
                }
                ++nIndex;
            }
            return -1;
        }

        /// <summary>
        /// Compares names exactly and case-sensitively; the first match wins.
        /// </summary>
        public bool IsPresetPresent(string presetName)
        {
            foreach (NSPreset preset in _presets)
            {
                if (preset.Name == presetName)
                {
                    return true;
                }
            }
            return false;
        }

        public NSPreset GetPreset(string presetName)
        {
            foreach (NSPreset preset in _presets)
            {
                if (preset.Name == presetName)
                {
                    return preset;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the service's flag directly, so a state still pending in _saveState is not
        /// reflected until the timer publishes it.
        /// </summary>
        public bool IsCurrentPresetSaved
        {
            get
            {
                bool currentSaveState = true;

                NahimicSettingsBaseControl.UseNahimicSettings();
                NahimicSettingsBaseControl.s_NahimicSettings.GetBoolSetting(ENahimicSetting.NS_SETTING_PRESET_SAVE_STATE, out currentSaveState);
                NahimicSettingsBaseControl.ReleaseNahimicSettings();

                return currentSaveState;
            }
            set
            {
                NS_SetCurrentPresetSaveState(value);
            }
        }

        private void NS_SetCurrentPresetSaveState(bool saved)
        {
            NahimicSettingsBaseControl.UseNahimicSettings();
            NahimicSettingsBaseControl.s_NahimicSettings.SetBoolSetting(ENahimicSetting.NS_SETTING_PRESET_SAVE_STATE, saved);
            NahimicSettingsBaseControl.ReleaseNahimicSettings();
        }
        /// <summary>
        /// A null preset publishes an empty name. The write is skipped when the service already
        /// holds that name, unless force is set.
        /// </summary>
        private void NS_SetCurrentPresetName(NSPreset preset, bool force)
        {
            String presetName = "";
            if (preset != null)
            {
                presetName = preset.Name;
            }

            NahimicSettingsBaseControl.UseNahimicSettings();
            String currentPresetName = null;
            NahimicSettingsBaseControl.s_NahimicSettings.GetStringSetting(ENahimicSetting.NS_SETTING_CURRENT_PRESET, out currentPresetName);
            if(currentPresetName != presetName || force)
            {
                NahimicSettingsBaseControl.s_NahimicSettings.SetStringSetting(ENahimicSetting.NS_SETTING_CURRENT_PRESET, presetName);
            }
            NahimicSettingsBaseControl.ReleaseNahimicSettings();
        }

        /// <summary>
        /// Autosaves the old current preset, raises the unselect, publishes the new name and then
        /// loads it; with a null preset an empty name is published.
        /// </summary>
        public void SelectPreset(NSPreset preset, bool force)
        {
            if (IsAutoSave)
            {
                SavePreset(CurrentPreset);
            }

            NSPreset curPreset = CurrentPreset;
            if (curPreset != null && PresetUnselected != null && curPreset != preset)
            {
                PresetEventArgs args = new PresetEventArgs();
                args.Preset = curPreset;
                PresetUnselected(this, args);
            }

            NS_SetCurrentPresetName(preset, force);
            // LoadCurrentPreset reads the name back from the service and loads the preset that
            // name resolves to.
            LoadCurrentPreset();
        }
        public void SelectPreset(NSPreset preset)
        {
            SelectPreset(preset, false);
        }

        /// <summary>
        /// Applies the file's supported settings and then schedules the saved mark: the pending
        /// state becomes true and the timer is armed for 400 ms. A SettingChanged arriving in that
        /// window finds true pending, keeps it and re-arms 400 ms, so changes that follow a load
        /// end as saved.
        /// </summary>
        public void LoadCurrentPreset()
        {
            NSPreset preset = CurrentPreset;
            if (preset == null)
            {
                return;
            }

            string absolutePath = System.IO.Path.GetFullPath(preset.FileName);
            NahimicSettingsUserPresetLoader.LoadPreset(absolutePath, NSPresetSupportSettings);

            IsBlind = true;
            lock (_saveStateLock)
            {
                _saveState = true;
            }

            if(_saveStateTimer != null)
            {
                // Change restarts the countdown; a period of Infinite makes it fire once.
                _saveStateTimer.Change(400, Timeout.Infinite);
            }
            else
            {
                _saveStateTimer = new Timer(SetCurrentSavedState, null, 400, Timeout.Infinite);
            }

            IsBlind = false;
        }

        /// <summary>
        /// Runs on a thread-pool thread, and from Dispose. It publishes the pending state once and
        /// then clears it, so a later change starts a new unsaved cycle.
        /// </summary>
        private void SetCurrentSavedState(object state)
        {
            lock (_saveStateLock)
            {
                if (_saveState != null)
                {
                    NS_SetCurrentPresetSaveState(_saveState.Value);
                    _saveState = null;
                }
            }
        }

        /// <summary>
        /// Default presets are never written. The saved flag is set at once here rather than
        /// through the pending state.
        /// </summary>
        public void SavePreset(NSPreset preset)
        {
            if (preset == null || preset.IsDefault)
            {
                return;
            }

            string absolutePath = System.IO.Path.GetFullPath(preset.FileName);
            SavePreset(preset, absolutePath);
            NS_SetCurrentPresetSaveState(true);
        }

        /// <summary>
        /// Writes only the settings listed in NSPresetSupportSettings, in list order, to the given
        /// path, with no default check.
        /// </summary>
        private void SavePreset(NSPreset preset, string absolutePath)
        {
            if (preset == null)
            {
                return;
            }

            ENahimicSetting[] settingsToSave = new ENahimicSetting[NSPresetSupportSettings.Count];
            for (int nSetting = 0; nSetting < NSPresetSupportSettings.Count; nSetting++)
            {
                settingsToSave[nSetting] = NSPresetSupportSettings[nSetting].NSetting;
            }

            NahimicSettingsBaseControl.UseNahimicSettings();
            NahimicSettingsBaseControl.s_NahimicSettings.SaveParameters(absolutePath, settingsToSave);
            NahimicSettingsBaseControl.ReleaseNahimicSettings();
        }

        /// <summary>
        /// Picks the first free file name. For example, if New Preset.nsx and New Preset 0.nsx both
        /// exist, the loop tries New Preset 0.nsx and then New Preset 1.nsx and stops there. The
        /// preset is made current and then saved, so its file captures the current settings.
        /// </summary>
        public void AddNewPreset()
        {
            string fileName = NSPresetDirectory + @"\New Preset.nsx";

            int newPresetIndex = 0;
            while (File.Exists(fileName))
            {
                fileName = String.Format(@"{0}\New Preset " + newPresetIndex + ".nsx", NSPresetDirectory);
                ++newPresetIndex;
            }
            NSPreset preset = new NSPreset(fileName);

            _presets.Add(preset);
            NS_SetCurrentPresetSaveState(true);
            NS_SetCurrentPresetName(preset, false);
            SavePreset(preset);
            // Rescans once SavePreset has written the preset's file, so the list holds it.
            ResetPresetList();
        }

        /// <summary>
        /// The index is taken before the rescan and reused after it, so the preset that followed
        /// the deleted one becomes current. For example, deleting index 2 of 5 selects the new
        /// index 2, while deleting index 4 of 5 clamps to 3. Only the name is published; the file
        /// is not loaded.
        /// </summary>
        public void DeleteCurrentPreset()
        {
            NSPreset preset = CurrentPreset;
            if (preset == null || preset.IsDefault)
            {
                return;
            }
            NS_SetCurrentPresetSaveState(true);
            int presetIndex = GetPresetIndex(preset);

            string absolutePath = System.IO.Path.GetFullPath(preset.FileName);
            File.Delete(absolutePath);

            ResetPresetList();

            // Select another preset if possible
            NSPreset newCurrentPreset = null;
            if (_presets.Count > 0)
            {
                int indexToUse = System.Math.Max(System.Math.Min(presetIndex, _presets.Count - 1), 0);
                newCurrentPreset = _presets[indexToUse];
            }

            NS_SetCurrentPresetName(newCurrentPreset, false);
            NS_SetCurrentPresetSaveState(true);
        }

        public String RenameCurrentPreset(String sNewPresetName)
        {
            NSPreset preset = CurrentPreset;
            if (preset == null)
            {
                return null;
            }

            // Returns null when there is no current preset, else the preset's name, which differs
            // from the input when that was rejected or made unique. Default presets are read-only,
            // so their name stays.
            sNewPresetName = sNewPresetName.Trim();
            if (!preset.IsDefault && !sNewPresetName.Equals(preset.Name))
            {
                // A name shorter than 3 characters comes back null and the old name stays; a name
                // already taken gets a " (n)" suffix.
                String validPresetName = validatePresetName(sNewPresetName);
                if (validPresetName != null)
                {
                    preset.Name = validPresetName;
                    preset.RenameFile();
                }
            }

            ResetPresetList();
            NS_SetCurrentPresetName(preset, false);

            return preset.Name;
        }
        /// <summary>
        /// Writes the current settings to exportPath for any current preset, default or not; with
        /// no current preset nothing is written.
        /// </summary>
        public void ExportCurrentPreset(string exportPath)
        {
            NSPreset preset = CurrentPreset;

            SavePreset(preset, exportPath);
        }
        /// <summary>
        /// The name comes from the source file name, made unique among listed presets, and falls
        /// back to Imported when it is under 3 characters. The copy overwrites any file at the
        /// target path, and the listed preset with that name, or null, is returned.
        /// </summary>
        public NSPreset ImportPreset(string absolutePath, bool replaceIfExist)
        {
            String baseName = validatePresetName(Path.GetFileNameWithoutExtension(absolutePath));

            if (baseName == null)
            {
                baseName = validatePresetName("Imported");
            }

            string targetPath = NSPresetDirectory + @"\" + baseName + ".nsx";
            File.Copy(absolutePath, targetPath, true);

            ResetPresetList();
            return GetPreset(baseName);
        }

        /// <summary>
        /// Returns null under 3 characters, the name itself if unused, and otherwise a base plus "
        /// (n)". A '(' at index 3 or later is cut off together with the character before it. For
        /// example, with Rock (1) taken, '(' is at 5, the base is Rock, and the loop tries Rock (1)
        /// and then Rock (2).
        /// </summary>
        private String validatePresetName(String newPresetName)
        {
            if (newPresetName.Length < 3)
            {
                return null;
            }

            String baseName = newPresetName;
            int endPos = baseName.LastIndexOf('(');
            if (endPos >= 3)
            {
                baseName = baseName.Substring(0, endPos - 1);
            }
            int copyIndex = 1;

            while (IsPresetPresent(newPresetName))
            {
                newPresetName = baseName + " (" + copyIndex + ")";
                copyIndex++;
            }
            return newPresetName;
        }

        public NSPresetList Presets
        {
            get { return _presets; }
        }

        /// <summary>
        /// Resolved by name on every read, and null when the service's name matches no listed
        /// preset.
        /// </summary>
        public NSPreset CurrentPreset
        {
            get
            {
                String currentPresetName = null;

                NahimicSettingsBaseControl.UseNahimicSettings();
                NahimicSettingsBaseControl.s_NahimicSettings.GetStringSetting(ENahimicSetting.NS_SETTING_CURRENT_PRESET, out currentPresetName);
                NahimicSettingsBaseControl.ReleaseNahimicSettings();

                if (currentPresetName == null)
                {
                    return null;
                }

                foreach (NSPreset preset in _presets)
                {
                    if (preset.Name == currentPresetName)
                    {
                        return preset;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// The first preset named Flat; user presets are scanned first, so a user file with that
        /// name wins.
        /// </summary>
        public NSPreset DefaultPreset
        {
            get
            {
                String presetName = "Flat";
                foreach (NSPreset preset in _presets)
                {
                    if (preset.Name == presetName)
                    {
                        return preset;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Falls back to a fixed folder under the local application data folder when unset or
        /// empty.
        /// </summary>
        public String NSPresetDirectory
        {
            get
            {
                if (_nsPresetDirectory == null || _nsPresetDirectory.Length == 0)
                {
                    _nsPresetDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\nhBriveriaU51.0.5" + @"\Presets";
                }

                return _nsPresetDirectory;
            }
            // Creates the folder and rescans; a null or empty value reverts to the fallback on the
            // next read.
            set
            {
                _nsPresetDirectory = value;
                if (!Directory.Exists(NSPresetDirectory))
                {
                    Directory.CreateDirectory(NSPresetDirectory);
                }
                ResetPresetList();
            }
        }
        public String NSDefaultPresetDirectory
        {
            get { return _nsDefaultPresetDirectory; }
            // Rescans at once, so a folder that does not exist makes Directory.GetFiles throw
            // here.
            set
            {
                _nsDefaultPresetDirectory = value;
                ResetPresetList();
            }
        }
        public NSPresetSupportList NSPresetSupportSettings { get; set; }

        /// <summary>
        /// Only supported settings of a non-default current preset count, and Contains relies on
        /// entry equality. Once the state has been published, pending is null, so the first change
        /// sets false and arms 300 ms; further changes keep false and re-arm 400 ms.
        /// </summary>
        public void SettingChanged(ENahimicSetting value)
        {
            NSPreset currentPreset = CurrentPreset;
            if (NSPresetSupportSettings.Contains(new NSPresetSupportEntry() { NSetting = value }) && currentPreset != null && !currentPreset.IsDefault)
            {
                int newTimerValue = 400;
                lock (_saveStateLock)
                {
                    if (_saveState == null)
                    {
                        newTimerValue = 300;
                        _saveState = false;
                    }
                }

                if(_saveStateTimer != null)
                {
                    _saveStateTimer.Change(newTimerValue, Timeout.Infinite);
                }
                else
                {
                    _saveStateTimer = new Timer(SetCurrentSavedState, null, newTimerValue, Timeout.Infinite);
                }
            }
        }

        public void StreamListChanged()
        {

        }
    }
}
