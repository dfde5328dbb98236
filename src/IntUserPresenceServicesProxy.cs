/*
 * Wraps another IAUPUserPresenceServices instance and forwards each interface method, property and
 * event subscription to it unchanged, adding no state of its own beyond that one reference. The
 * wrapped instance is set once in the constructor and never replaced. As an IntEvents subclass,
 * its RegisterEvent, UnregisterEvent and KeepAlive overrides reach the wrapped object only when it
 * is an IntUserPresenceServices; for any other implementation those three calls do nothing.
 */
using System;

namespace CALBEREL.Atlas.UserPresence
{
    public class IntUserPresenceServicesProxy : IntEvents, IAUPUserPresenceServices
    {
        /// <summary>
        /// a_services must be non-null, because every member dereferences it without a check.
        /// </summary>
        public IntUserPresenceServicesProxy(IAUPUserPresenceServices a_services)
        {
            m_services = a_services;
        }

        #region Events

            /// <summary>
            /// Handlers attached here are attached to the wrapped object's events.
            /// </summary>
            public event AUPOnAppointmentStatusChangedEventHandler OnAppointmentStatusChanged
            {
                // No handler list is kept here, so a handler added through the proxy can be
                // removed either through the proxy or directly on the wrapped object, with the
                // same effect.
                add { m_services.OnAppointmentStatusChanged += value; }
                remove { m_services.OnAppointmentStatusChanged -= value; }
            }
            public event AUPOnConfigChangedEventHandler OnConfigChanged
            {
                add { m_services.OnConfigChanged += value; }
                remove { m_services.OnConfigChanged -= value; }
            }

        #endregion

        #region IAUPUserPresenceServices Members

            public void SaveAppointmentStatus(AUPAppointmentStatus a_status)
            {
                m_services.SaveAppointmentStatus(a_status);
            }

            public AUPAppointmentStatus GetAppointmentStatus(ATGuid a_statusGuid)
            {
                return m_services.GetAppointmentStatus(a_statusGuid);
            }

            /// <summary>
            /// Read from the wrapped object on each access rather than cached, so consecutive reads
            /// can differ if the wrapped object changes it.
            /// </summary>
            public AUPKeepAliveInfo KeepAliveInfo
            {
                get { return m_services.KeepAliveInfo; }
            }

            public IAUPUserPresence CurrentUserPresence
            {
                get { return m_services.CurrentUserPresence; }
            }

            public void DeleteAppointmentStatus(ATGuid a_statusGuid)
            {
                m_services.DeleteAppointmentStatus(a_statusGuid);
            }

            public AUPAppointmentStatusCollection AppointmentStatusList
            {
                get { return m_services.AppointmentStatusList; }
            }

            public ATGuidCollection AppointmentStatusGuids
            {
                get { return m_services.AppointmentStatusGuids; }
            }

            public IAUPUserPresence GetUserPresence(ATGuid a_userGuid)
            {
                return m_services.GetUserPresence(a_userGuid);
            }

            public AUPResourceInfo ResourceInfo
            {
                get { return m_services.ResourceInfo; }
                // The setter writes straight through, so the new value is visible to anyone
                // holding the wrapped object directly.
                set { m_services.ResourceInfo = value; }
            }

            /// <summary>
            /// Each standard status id is fetched from the wrapped object on every read.
            /// </summary>
            public ATGuid StdSignedOffStatusGuid
            {
                get { return m_services.StdSignedOffStatusGuid; }
            }

            public ATGuid StdAwayStatusGuid
            {
                get { return m_services.StdAwayStatusGuid; }
            }

            public ATGuid StdSignedOnStatusGuid
            {
                get { return m_services.StdSignedOnStatusGuid; }
            }

            public ATGuid StdBookedStatusGuid
            {
                get { return m_services.StdBookedStatusGuid; }
            }

            public ATGuid StdDontDisturbStatusGuid
            {
                get { return m_services.StdDontDisturbStatusGuid; }
            }

            public ATGuid StdPauseStatusGuid
            {
                get { return m_services.StdPauseStatusGuid; }
            }

            public ATGuid StdHolidayStatusGuid
            {
                get { return m_services.StdHolidayStatusGuid; }
            }

            public ATGuid StdSickStatusGuid
            {
                get { return m_services.StdSickStatusGuid; }
            }

            public bool CheckUserStatusAndGetDateTimeBack(ATGuid a_userGuid, ATStringCollection a_filterAppointmentStatus, DateTime a_dtCallUTC, out DateTime a_dtBackUTC, out DateTime a_dtBackFirstUTC, out DateTime a_dtBackConcatUTC)
            {
                // The out values are whatever the wrapped call assigns; the proxy neither checks
                // nor adjusts them, and the boolean result passes through as is.
                return m_services.CheckUserStatusAndGetDateTimeBack(a_userGuid, a_filterAppointmentStatus, a_dtCallUTC, out a_dtBackUTC, out a_dtBackFirstUTC, out a_dtBackConcatUTC);
            }

            /// <summary>
            /// C# resolves optional-parameter defaults from the static type at the call site, so
            /// these null defaults apply only to callers holding a proxy reference; callers going
            /// through the interface get the interface's defaults.
            /// </summary>
            public Nullable<bool> AutoConfigProfileAgentData(ATGuid a_userGuid, string a_agentProvider, string a_agentId = null, string a_agentPwd = null)
            {
                return m_services.AutoConfigProfileAgentData(a_userGuid, a_agentProvider, a_agentId, a_agentPwd);
            }

        #endregion

        #region IntUserPresenceServices Members

            public override void RegisterEvent(Delegate a_delegate)
            {
                // The as-cast yields null for any other implementation, and the registration is
                // then silently dropped.
                IntUserPresenceServices intServices = m_services as IntUserPresenceServices;
                if (intServices != null)
                {
                    intServices.RegisterEvent(a_delegate);
                }
            }

            public override void UnregisterEvent(Delegate a_delegate)
            {
                IntUserPresenceServices intServices = m_services as IntUserPresenceServices;
                if (intServices != null)
                {
                    intServices.UnregisterEvent(a_delegate);
                }
            }

            public override void KeepAlive()
            {
                // Forwarding the keep-alive works only for an IntUserPresenceServices; otherwise
                // the call has no effect.
                IntUserPresenceServices intServices = m_services as IntUserPresenceServices;
                if (intServices != null)
                {
                    intServices.KeepAlive();
                }
            }

        #endregion

        #region Members

            /// <summary>
            /// Set only in the constructor; it is the sole target of every forwarded call.
            /// </summary>
            private IAUPUserPresenceServices m_services;

        #endregion
    }
}
