// Stand-in for the settings service's interop library, which cannot be had here. The real service
// runs in its own process; here its values live in this process, shared by every service object,
// and are kept in the service's own file while SerializeOnWrite is on. There is no audio device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NahimicSettingsIPCLib
{
    public class NahimicSettings
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);

        private enum Kind { Float, Bool, String, VUMeter }

        private class Setting
        {
            public Kind Kind;
            public float Default;
            public float Minimum;
            public float Maximum;
            public object Value;
        }

        private static readonly object s_Lock = new object();
        private static readonly Dictionary<ENahimicSetting, Setting> s_Settings = new Dictionary<ENahimicSetting, Setting>();
        private static readonly List<INahimicSettingsObserver> s_Observers = new List<INahimicSettingsObserver>();
        private static readonly string s_ServiceFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NahimicSettingsIPCLib", "Settings.txt");
        private static bool s_SerializeOnWrite = true;

        static NahimicSettings()
        {
            // Speaker angles in degrees: 0 front, negative to the left.
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_LEFT_PHASE_ANGLE, -30, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_FRONT_RIGHT_PHASE_ANGLE, 30, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_CENTER_PHASE_ANGLE, 0, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_LEFT_PHASE_ANGLE, -135, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_REAR_RIGHT_PHASE_ANGLE, 135, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_LEFT_PHASE_ANGLE, -90, -180, 180);
            AddFloat(ENahimicSetting.NSETTING_AUDIO_3D_SPEAKER_CHANNEL_SIDE_RIGHT_PHASE_ANGLE, 90, -180, 180);
            AddFloat(ENahimicSetting.NS_SETTING_GAIN, 0, -12, 12);
            s_Settings[ENahimicSetting.NS_SETTING_GAIN_VUMETER] = new Setting { Kind = Kind.VUMeter, Minimum = 0, Maximum = 1 };
            s_Settings[ENahimicSetting.NS_SETTING_VOICE_UI] = new Setting { Kind = Kind.Bool, Value = false };
            s_Settings[ENahimicSetting.NS_SETTING_PRESET_SAVE_STATE] = new Setting { Kind = Kind.Bool, Value = true };
            s_Settings[ENahimicSetting.NS_SETTING_CURRENT_PRESET] = new Setting { Kind = Kind.String, Value = "" };

            Directory.CreateDirectory(Path.GetDirectoryName(s_ServiceFile));
            if (File.Exists(s_ServiceFile))
            {
                Read(s_ServiceFile, s_Settings.Keys.ToArray());
            }
        }

        private static void AddFloat(ENahimicSetting eSetting, float defaultValue, float minimum, float maximum)
        {
            s_Settings[eSetting] = new Setting { Kind = Kind.Float, Default = defaultValue, Minimum = minimum, Maximum = maximum, Value = defaultValue };
        }

        public void RegisterObserver(INahimicSettingsObserver observer)
        {
            lock (s_Lock)
            {
                s_Observers.Add(observer);
            }
        }

        public void UnregisterObserver(INahimicSettingsObserver observer)
        {
            lock (s_Lock)
            {
                s_Observers.Remove(observer);
            }
        }

        public void GetFloatTraits(ENahimicSetting eSetting, out float defaultValue, out float minimum, out float maximum)
        {
            lock (s_Lock)
            {
                Setting setting = Find(eSetting, Kind.Float, Kind.VUMeter);
                defaultValue = setting.Default;
                minimum = setting.Minimum;
                maximum = setting.Maximum;
            }
        }

        public void GetFloatSetting(ENahimicSetting eSetting, out float value)
        {
            value = (float)Get(eSetting, Kind.Float);
        }

        public void SetFloatSetting(ENahimicSetting eSetting, float value)
        {
            Write(eSetting, Kind.Float, value);
        }

        public void GetBoolSetting(ENahimicSetting eSetting, out bool value)
        {
            value = (bool)Get(eSetting, Kind.Bool);
        }

        public void SetBoolSetting(ENahimicSetting eSetting, bool value)
        {
            Write(eSetting, Kind.Bool, value);
        }

        public void GetStringSetting(ENahimicSetting eSetting, out string value)
        {
            value = (string)Get(eSetting, Kind.String);
        }

        public void SetStringSetting(ENahimicSetting eSetting, string value)
        {
            Write(eSetting, Kind.String, value);
        }

        /// <summary>
        /// There is no audio device here, so the reading is always silence: its minimum.
        /// </summary>
        public void GetVUMeterEnergy(ENahimicSetting eSetting, out float energy)
        {
            lock (s_Lock)
            {
                energy = Find(eSetting, Kind.VUMeter).Minimum;
            }
        }

        public void SerializeOnWrite(bool serialize)
        {
            lock (s_Lock)
            {
                s_SerializeOnWrite = serialize;
            }
        }

        /// <summary>
        /// Writes the listed settings to the file as plain text, a "NAME=value" line each.
        /// </summary>
        public void SaveParameters(string path, ENahimicSetting[] settings)
        {
            lock (s_Lock)
            {
                Save(path, settings);
            }
        }

        /// <summary>
        /// Writes each listed setting that the file holds, notifying as any write does.
        /// </summary>
        public void LoadParameters(string path, ENahimicSetting[] settings)
        {
            List<ENahimicSetting> changed;
            lock (s_Lock)
            {
                changed = Read(path, settings);
                if (changed.Count > 0 && s_SerializeOnWrite)
                {
                    Save(s_ServiceFile, s_Settings.Keys);
                }
            }
            foreach (ENahimicSetting eSetting in changed)
            {
                Notify(eSetting);
            }
        }

        private static Setting Find(ENahimicSetting eSetting, params Kind[] kinds)
        {
            Setting setting;
            if (!s_Settings.TryGetValue(eSetting, out setting) || !kinds.Contains(setting.Kind))
            {
                throw new COMException(eSetting + " is not a " + kinds[0] + " setting", E_INVALIDARG);
            }
            return setting;
        }

        private static object Get(ENahimicSetting eSetting, Kind kind)
        {
            lock (s_Lock)
            {
                return Find(eSetting, kind).Value;
            }
        }

        private static void Write(ENahimicSetting eSetting, Kind kind, object value)
        {
            bool changed;
            lock (s_Lock)
            {
                changed = Store(Find(eSetting, kind), value);
                if (changed && s_SerializeOnWrite)
                {
                    Save(s_ServiceFile, s_Settings.Keys);
                }
            }
            if (changed)
            {
                Notify(eSetting);
            }
        }

        /// <summary>
        /// Holds a float within its traits; returns whether the value changed.
        /// </summary>
        private static bool Store(Setting setting, object value)
        {
            if (setting.Kind == Kind.Float)
            {
                value = Math.Max(setting.Minimum, Math.Min(setting.Maximum, (float)value));
            }
            if (Equals(setting.Value, value))
            {
                return false;
            }
            setting.Value = value;
            return true;
        }

        /// <summary>
        /// Calls the observers on the writing thread, outside the lock, so that they may call back.
        /// </summary>
        private static void Notify(ENahimicSetting eSetting)
        {
            INahimicSettingsObserver[] observers;
            lock (s_Lock)
            {
                observers = s_Observers.ToArray();
            }
            foreach (INahimicSettingsObserver observer in observers)
            {
                if (observer.IsObserving(eSetting))
                {
                    observer.SettingChanged(eSetting);
                }
            }
        }

        private static void Save(string path, IEnumerable<ENahimicSetting> settings)
        {
            File.WriteAllLines(path, settings
                .Where(eSetting => s_Settings[eSetting].Value != null)
                .Select(eSetting => string.Format(CultureInfo.InvariantCulture, "{0}={1:R}", eSetting, s_Settings[eSetting].Value)));
        }

        private static List<ENahimicSetting> Read(string path, ENahimicSetting[] settings)
        {
            List<ENahimicSetting> changed = new List<ENahimicSetting>();
            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                ENahimicSetting eSetting;
                if (separator > 0 && Enum.TryParse(line.Substring(0, separator), out eSetting) && settings.Contains(eSetting))
                {
                    Setting setting = s_Settings[eSetting];
                    if (Store(setting, Parse(setting.Kind, line.Substring(separator + 1))))
                    {
                        changed.Add(eSetting);
                    }
                }
            }
            return changed;
        }

        private static object Parse(Kind kind, string text)
        {
            switch (kind)
            {
                case Kind.Bool:
                    return bool.Parse(text);
                case Kind.String:
                    return text;
                default:
                    return float.Parse(text, CultureInfo.InvariantCulture);
            }
        }
    }
}
