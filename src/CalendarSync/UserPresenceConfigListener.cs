using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.UserPresence;
using System.Timers;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    /// <summary>
    /// Connects to UserPresence service and listens to changes
    /// of user presence configuration, affecting the calendar synchronizer.
    /// </summary>
    internal class UserPresenceConfigListener
    {
        /// <summary>
        /// retry timer to establish connection to the service (15 seconds)
        /// </summary>
        private Timer m_retryStart;


        private AUPUserPresenceServices m_userPresenceServices = null; 

        public void Start()
        {
            StartListenPresence();
        }
        public void Stop()
        {
        }

        /// <summary>
        /// Can be called again by the retry timer, so the handler is removed before it is added,
        /// keeping it attached only once on repeated calls.
        /// </summary>
        private void StartListenPresence()
        {
            bool doStartRetryTimer = false;
            try
            {
                if (null == m_userPresenceServices) { m_userPresenceServices = new AUPUserPresenceServices(); }

                AUPEventFilter eventFilter = AUPEventFilter.ConfigChanged;

                if (m_userPresenceServices.EventFilter != eventFilter)
                {
                    m_userPresenceServices.EventFilter = eventFilter;
                }
                m_userPresenceServices.OnConfigChanged -= m_userPresenceServices_OnConfigChanged;
                m_userPresenceServices.OnConfigChanged += m_userPresenceServices_OnConfigChanged;
             }
            catch (Exception)
            {
                // The timer is created once and is one-shot, so each failure plans exactly one new
                // attempt 15 seconds later, and retrying goes on until a start succeeds.
                doStartRetryTimer = true;

                if (m_retryStart == null)
                {
                    m_retryStart = new Timer();
                    m_retryStart.AutoReset = false;
                    m_retryStart.Elapsed += new ElapsedEventHandler(m_retryStart_Elapsed);
                    m_retryStart.Interval = 15000;
                    m_retryStart.Enabled = false;
                }
            }

            if (doStartRetryTimer)
            {
                m_retryStart.Start();
            }
        }


        void m_retryStart_Elapsed(object a_sender, ElapsedEventArgs a_e)
        {
            // Runs on a thread-pool thread; clears any authentication context left on that thread
            // before connecting again.
            CALBEREL.Atlas.Security.AuthenticationCallContext.DeleteContext();
            StartListenPresence();
        }

        /// <summary>
        /// Callback function for change notification of user presence configurations.
        /// </summary>
        /// <param name="a_guidsUser">Object guids of the users whose configuration changed</param>
        void m_userPresenceServices_OnConfigChanged(ATGuidCollection a_guidsUser)
        {
            RaiseConfigChanged(a_guidsUser);
        }
        #region Events

        /// <summary>
        /// to be registered by the UserPresenceCalendarSynchronizer
        /// </summary>
        public event EventHandler<CalendarSyncEventArgsConfigChanged> ConfigChanged;


        /// <summary>
        /// Raise <see cref="ConfigChanged"/> event.
        /// </summary>
        private void RaiseConfigChanged(ATGuidCollection a_changedUsers)
        {
            // Exceptions from subscribers are swallowed so that a failing handler never reaches
            // the presence service callback.
            try
            {
                EventHandler<CalendarSyncEventArgsConfigChanged> localEvent = ConfigChanged;
                if (null != localEvent)
                {
                    localEvent(this, new CalendarSyncEventArgsConfigChanged() { UserGuids = a_changedUsers });
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion Events
    }
}
