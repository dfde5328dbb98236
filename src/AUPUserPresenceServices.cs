using System;

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>The events a presence service client receives.</summary>
    [Flags]
    public enum AUPEventFilter
    {
        None = 0,
        /// <summary>A user's presence configuration changed (OnConfigChanged).</summary>
        ConfigChanged = 0x1,
    }

    /// <summary>
    /// Client-side access to the presence service's events. Inside the server module it subscribes to the
    /// in-process service (IntUserPresenceServices.Instance): while EventFilter holds ConfigChanged and a handler is
    /// attached, the service's config-changed events reach OnConfigChanged.
    /// </summary>
    public class AUPUserPresenceServices
    {
        private readonly object m_lock = new object();
        private readonly IntEvents m_service;
        private readonly AUPOnConfigChangedEventHandler m_configChangedRelay;
        private AUPOnConfigChangedEventHandler m_configChanged;
        private AUPEventFilter m_eventFilter;

        public AUPUserPresenceServices()
        {
            m_service = IntUserPresenceServices.Instance;
            m_configChangedRelay = RelayConfigChanged;
        }

        public AUPEventFilter EventFilter
        {
            get { return m_eventFilter; }
            set
            {
                lock (m_lock)
                {
                    m_eventFilter = value;
                    UpdateSubscription();
                }
            }
        }

        public event AUPOnConfigChangedEventHandler OnConfigChanged
        {
            add
            {
                lock (m_lock)
                {
                    m_configChanged += value;
                    UpdateSubscription();
                }
            }
            remove
            {
                lock (m_lock)
                {
                    m_configChanged -= value;
                    UpdateSubscription();
                }
            }
        }

        /// <summary>Subscribes at the service while the filter and a handler ask for it (the service adds a delegate once).</summary>
        private void UpdateSubscription()
        {
            if ((m_eventFilter & AUPEventFilter.ConfigChanged) != 0 && m_configChanged != null)
                m_service.RegisterEvent(m_configChangedRelay);
            else
                m_service.UnregisterEvent(m_configChangedRelay);
        }

        private void RelayConfigChanged(ATGuidCollection a_userGuids)
        {
            m_configChanged?.Invoke(a_userGuids);
        }
    }
}
