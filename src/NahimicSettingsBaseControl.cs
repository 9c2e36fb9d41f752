using System;
using System.Windows;
using System.Windows.Controls;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// Base of the settings controls: holds the shared link to the settings service and observes
    /// the control's setting through the shared observer handler.
    /// </summary>
    public class NahimicSettingsBaseControl : UserControl, INahimicSettingsObserver
    {
        public static NahimicSettings s_NahimicSettings;
        public static NahimicSettingsObserverHandler s_NahimicSettingsObserverHandler = new NahimicSettingsObserverHandler();

        private static readonly object s_UseLock = new object();
        private static int s_UseCount = 0;

        public static readonly DependencyProperty NSettingProperty =
            DependencyProperty.Register("NSetting", typeof(ENahimicSetting), typeof(NahimicSettingsBaseControl),
                new PropertyMetadata((d, e) => ((NahimicSettingsBaseControl)d).m_NSetting = (ENahimicSetting)e.NewValue));

        /// <summary>
        /// NSetting as last set, for IsObserving, which the service calls on the writing thread.
        /// </summary>
        private volatile ENahimicSetting m_NSetting;

        public ENahimicSetting NSetting
        {
            get { return (ENahimicSetting)GetValue(NSettingProperty); }
            set { SetValue(NSettingProperty, value); }
        }

        public bool IsBlind { get; set; }
        public bool IsMuted { get; set; }
        public bool IsAcceptAllSettings { get; set; }

        /// <summary>
        /// Takes a reference on the service; the first one creates it and registers the handler.
        /// </summary>
        public static void UseNahimicSettings()
        {
            lock (s_UseLock)
            {
                if (s_UseCount++ == 0)
                {
                    s_NahimicSettings = new NahimicSettings();
                    s_NahimicSettings.RegisterObserver(s_NahimicSettingsObserverHandler);
                }
            }
        }

        /// <summary>
        /// Gives a reference back; the last one unregisters the handler and lets the service go.
        /// </summary>
        public static void ReleaseNahimicSettings()
        {
            lock (s_UseLock)
            {
                if (--s_UseCount == 0)
                {
                    s_NahimicSettings.UnregisterObserver(s_NahimicSettingsObserverHandler);
                    s_NahimicSettings = null;
                }
            }
        }

        /// <summary>
        /// Maps value linearly from fromMin..fromMax onto toMin..toMax.
        /// </summary>
        public static double Scale(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        public void SubscribeToNSetting()
        {
            UseNahimicSettings();
            s_NahimicSettingsObserverHandler.Subscribe(this);
        }

        public void UnsubscribeFromNSetting()
        {
            s_NahimicSettingsObserverHandler.Unsubscribe(this);
            ReleaseNahimicSettings();
        }

        public virtual void Notify(ENahimicSetting eSetting)
        {
        }

        public bool IsObserving(ENahimicSetting eSetting)
        {
            return IsAcceptAllSettings || eSetting == m_NSetting;
        }

        public void SettingChanged(ENahimicSetting eSetting)
        {
            if (!IsBlind)
            {
                Dispatcher.BeginInvoke(new Action(() => Notify(eSetting)));
            }
        }

        public void StreamListChanged()
        {
        }
    }
}
