using System.Collections.Generic;
using NahimicSettingsIPCLib;

namespace NahimicSettingsWPFControls
{
    /// <summary>
    /// The one observer registered with the settings service: hands each change on to the
    /// subscribed controls and the preset manager.
    /// </summary>
    public class NahimicSettingsObserverHandler : INahimicSettingsObserver
    {
        private readonly object m_Lock = new object();

        /// <summary>
        /// Replaced, never changed, so that a hand-on under way keeps walking its own copy while
        /// another thread or a callback subscribes or unsubscribes.
        /// </summary>
        private volatile List<INahimicSettingsObserver> m_Observers = new List<INahimicSettingsObserver>();

        public void Subscribe(INahimicSettingsObserver observer)
        {
            lock (m_Lock)
            {
                List<INahimicSettingsObserver> observers = new List<INahimicSettingsObserver>(m_Observers);
                observers.Add(observer);
                m_Observers = observers;
            }
        }

        public void Unsubscribe(INahimicSettingsObserver observer)
        {
            lock (m_Lock)
            {
                List<INahimicSettingsObserver> observers = new List<INahimicSettingsObserver>(m_Observers);
                observers.Remove(observer);
                m_Observers = observers;
            }
        }

        public bool IsObserving(ENahimicSetting eSetting)
        {
            return true;
        }

        public void SettingChanged(ENahimicSetting eSetting)
        {
            foreach (INahimicSettingsObserver observer in m_Observers)
            {
                if (observer.IsObserving(eSetting))
                {
                    observer.SettingChanged(eSetting);
                }
            }
        }

        public void StreamListChanged()
        {
            foreach (INahimicSettingsObserver observer in m_Observers)
            {
                observer.StreamListChanged();
            }
        }
    }
}
