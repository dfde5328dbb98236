/*
 * Serves one connected client's user-presence requests by forwarding them to an IAUPUserPresence
 * chosen in Attach, and passes status and config change notices back through the callback
 * contract. Most members go through the Service property, which throws until Attach finds a user,
 * so Attach must come first; Detach and OnDispose undo its registration. Appointments added with
 * auto-delete yield keep-alive tokens that are tracked both in KeepAlives and in the static
 * KeepAlive set, and all of them are released on detach or disconnect. An away appointment is kept
 * locally under the proxy's own ClientId, so it can be put back when the status moves off the
 * standard away status.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>
    /// Joins the client-facing contract with the lifecycle events of the connection passed to the
    /// constructor, so keep-alives and registrations end with that connection.
    /// </summary>
    public class AUPClientProxy : IAUPClientContract, IATConnectionServerControlEvents
    {
        readonly IATConnectionClientControl ClientControl;
        readonly ATCallbackContractWrapper<IAUPClientCallbackContract> Callback;

        /// <summary>
        /// New for each proxy; it also serves as the guid of the locally kept away appointment,
        /// which lets GetAppointment and DeleteAppointment recognise it.
        /// </summary>
        readonly ATGuid ClientId;
        /// <summary>
        /// Formatted as computer name, a hyphen, then ClientId; it is passed as the origin of every
        /// added appointment and as the workstation key when keep-alives are removed.
        /// </summary>
        readonly string WorkstationAndClientId;

        (AUPAppointment, ATGuid)? m_away = null;

        IAUPUserPresence m_service;
        bool m_enableStatusEvent, m_enableConfigEvent;
        /// <summary>
        /// Keys are keep-alive tokens; the value is null for auto-delete appointments and the
        /// string "AutoSignedOff" for the sign-off token, which is how AddAutoSignedOff and
        /// RemoveAutoSignedOff find it.
        /// </summary>
        readonly ConcurrentDictionary<ATGuid, object> KeepAlives = new ConcurrentDictionary<ATGuid, object>();

        public AUPClientProxy(IATConnectionClientControl a_clientControl, ATCallbackContractWrapper<IAUPClientCallbackContract> a_callback)
        {
            ClientControl = a_clientControl;
            Callback = a_callback;

            ClientId = ATGuid.NewGuid();
            WorkstationAndClientId = string.Format("{0}-{1}", ClientControl.ComputerName, ClientId);
        }

        /// <summary>
        /// Must be set before OnInit runs, since OnInit reads its State.
        /// </summary>
        public UserPresenceModuleInfo Root { get; set; }

        /* private stuff */
        IAUPUserPresence Service
        {
            get
            {
                // Every forwarding member fails here before Attach, after Detach, or when Attach
                // named a user that GetUserPresence did not return.
                if (m_service == null)
                    throw new InvalidOperationException("No User Attached");

                return m_service;
            }
        }

        /// <summary>
        /// Local bookkeeping is cleared at once, while removal on the service runs in a background
        /// task whose errors are ignored.
        /// </summary>
        void RemoveKeepAlives(bool a_timeoutAction)
        {
            // The keys and the service are copied first because the task runs after this method
            // returns, by which time KeepAlives is cleared and Detach has set m_service to null.
            var keepAlives = KeepAlives.Keys.ToList();
            var userPresence = m_service;

            if (userPresence != null)
            {
                Task.Run(() =>
                {
                    try
                    {
                        foreach (var keepAlive in keepAlives)
                            IntUserPresenceServices.Instance.RemoveKeepAlive(userPresence, keepAlive, a_timeoutAction, WorkstationAndClientId);
                        // The workstation entry is removed only after each of its keep-alives.
                        IntUserPresenceServices.Instance.RemoveWorkstation(userPresence, WorkstationAndClientId);
                    }
                    catch
                    {
                    }
                });
            }

            // Runs even when no service is attached, so tokens never linger in the static set.
            KeepAlive.StaticRemove(keepAlives);
            KeepAlives.Clear();
        }

        /// <summary>
        /// Any exception is swallowed, so a failure partway through leaves the remaining matches in
        /// place; a null or empty prefix deletes nothing.
        /// </summary>
        void RemoveAppointmentsWhereOriginStartsWith(string a_startsWith)
        {
            try
            {
                if (m_service?.Appointments == null || string.IsNullOrEmpty(a_startsWith))
                    return;

                foreach (AUPAppointment appointment in m_service.Appointments)
                {
                    if (appointment.OriginName.StartsWith(a_startsWith))
                    {
                        m_service.DeleteAppointment(appointment.AppointmentGuid);
                    }
                }
            }
            catch
            {
            }
        }

        /* IATConnectionServerControlEvents */
        public bool OnInit(IATConnectionClientControl a_client)
        {
            // The connection is accepted only while the module is in the Started state.
            return Root.State == ATModuleState.Started;
        }

        public void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason)
        {
            // Treated the same as Detach: keep-alives are removed with the timeout action.
            RemoveKeepAlives(true);

            if (m_service != null)
                IntUserPresenceServices.Instance.UnregisterClientProxy(m_service.UserGuid, this);
        }

        /// <summary>
        /// Notifies only when status events were enabled, a callback and service exist, and the
        /// changed user is the attached one. Afterwards it puts the stored away appointment back if
        /// something else replaced it; e.g. the client set away, another source set signed-on, so
        /// the current StatusGuid differs from StdAwayStatusGuid and the away appointment is added
        /// again with auto-delete.
        /// </summary>
        public void FireOnStatusChanged(ATGuid a_user)
        {
            try
            {
                if (m_enableStatusEvent == false)
                    return;

                if (Callback == null || m_service == null)
                    return;

                if (m_service.UserGuid != a_user)
                    return;

                Callback.Interface.OnStatusChanged();

                AUPAppointment newCurrentAppointment = Service.CurrentAppointment;
                (AUPAppointment, ATGuid)? away = m_away;

                // A null current appointment also counts as not away, since the null-conditional
                // yields null, which differs from the away guid.
                if (away != null && newCurrentAppointment?.StatusGuid != IntUserPresenceServices.Instance.StdAwayStatusGuid)
                    AddAppointment(away.Value.Item1, AUPAddAppointmentFlags.None, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same filtering as FireOnStatusChanged, but gated by the config flag.
        /// </summary>
        public void FireOnConfigChanged(ATGuid a_user)
        {
            try
            {
                if (m_enableConfigEvent == false)
                    return;

                if (Callback == null || m_service == null)
                    return;

                if (m_service.UserGuid != a_user)
                    return;

                Callback.Interface.OnConfigChanged();
            }
            catch
            {
            }
        }

        /* IAUPClientContract */
        public void Attach(ATGuid? a_user, bool a_enableStatusEvent, bool a_enableConfigEvent)
        {
            // Releases the previous user's keep-alives, registration and away state before
            // switching users.
            Detach();

            m_enableStatusEvent = a_enableStatusEvent;
            m_enableConfigEvent = a_enableConfigEvent;

            // A null or empty guid selects the current user's presence instead of a lookup.
            if (a_user == null || a_user.Value.IsEmptyGuid)
                m_service = IntUserPresenceServices.Instance.CurrentUserPresence;
            else
                m_service = IntUserPresenceServices.Instance.GetUserPresence(a_user.Value);

            if (m_service != null)
            {
                // Registration happens only when at least one event is wanted, so a proxy with
                // both flags false gets no Fire calls.
                if (m_enableStatusEvent || m_enableConfigEvent)
                    IntUserPresenceServices.Instance.RegisterClientProxy(m_service.UserGuid, this);
            }

            // Appointments whose origin starts with "@XPSync:" are deleted each time a user is
            // attached.
            RemoveAppointmentsWhereOriginStartsWith("@XPSync:");
        }

        public void Detach()
        {
            RemoveKeepAlives(true);

            if (m_service != null)
                IntUserPresenceServices.Instance.UnregisterClientProxy(m_service.UserGuid, this);

            m_service = null;
            // Cleared so a later Attach does not bring back an away appointment from the old user.
            m_away = null;
        }

        /// <summary>
        /// Reads only global values, so it works without an attached user.
        /// </summary>
        public AUPSystemCaps GetSystemCaps()
        {
            IntUserPresenceServices instance = IntUserPresenceServices.Instance;
            return new AUPSystemCaps(instance.AppointmentStatusList, instance.StdSignedOffStatusGuid, instance.StdAwayStatusGuid, instance.StdSignedOnStatusGuid, instance.StdBookedStatusGuid);
        }

        public AUPUserCaps GetUserCaps()
        {
            AUPAccessRights accessRights = AUPAccessRights.None;

            // UserIsMe is set when the attached presence belongs to the user this connection
            // authenticated as.
            if (Service.UserGuid == ClientControl.User.UserGuid)
                accessRights |= AUPAccessRights.UserIsMe;

            if (Service.MayReadAppointment)
                accessRights |= AUPAccessRights.MayReadAppointment;

            if (Service.MayCreateAppointment)
                accessRights |= AUPAccessRights.MayCreateAppointment;

            if (Service.MayDeleteAppointment)
                accessRights |= AUPAccessRights.MayDeleteAppointment;

            if (Service.MayReadAppointmentPattern)
                accessRights |= AUPAccessRights.MayReadAppointmentPattern;

            if (Service.MayCreateAppointmentPattern)
                accessRights |= AUPAccessRights.MayCreateAppointmentPattern;

            if (Service.MayDeleteAppointmentPattern)
                accessRights |= AUPAccessRights.MayDeleteAppointmentPattern;

            if (Service.MaySetAppointmentData("CompanyStatusText"))
                accessRights |= AUPAccessRights.MayModifyCompanyStatusText;

            if (Service.MaySetAppointmentData("TeamStatusText"))
                accessRights |= AUPAccessRights.MayModifyTeamStatusText;

            if (Service.MaySetAppointmentData("CallForwarding"))
                accessRights |= AUPAccessRights.MayModifyCallForwarding;

            if (Service.MaySetAppointmentData("AgentState"))
                accessRights |= AUPAccessRights.MayModifyAgentState;

            if (Service.MaySetAppointmentData("SetupConference"))
                accessRights |= AUPAccessRights.MayModifySetupConference;

            if (Service.MayShowUserPicture)
                accessRights |= AUPAccessRights.MayShowUserPicture;

            if (Service.MayShowUserLocation)
                accessRights |= AUPAccessRights.MayShowUserLocation;

            var appDataAccessRights = new Dictionary<string, List<string>>();
            var agentProvider = AUPAgentProvider.None;

            // SetupConference has an access flag above but gets no caps list here.
            foreach (var k in new[] { "CompanyStatusText", "TeamStatusText", "CallForwarding", "AgentState" })
            {
                var dataCaps = new List<string>(Service.GetAppointmentDataCaps(k).Cast<string>());

                if (k == "AgentState")
                {
                    // The "providerInfo:callCenter" entry is not a real cap. It is taken out of
                    // the list and reported as the agent provider instead, which stays None
                    // when it is absent.
                    if (dataCaps.Remove("providerInfo:callCenter"))
                        agentProvider = AUPAgentProvider.CallCenter;
                }

                // Keys are distinct, so Add cannot meet a duplicate.
                appDataAccessRights.Add(k, dataCaps);
            }

            return new AUPUserCaps(Service.AppointmentStatusList, Service.Policy, accessRights, appDataAccessRights, agentProvider);
        }

        public Task<AUPUserCaps> GetUserCapsAsync()
        {
            // GetUserCaps runs before the task is created, so a missing user throws synchronously
            // instead of returning a faulted task.
            return Task.FromResult(GetUserCaps());
        }

        public AUPUserConfig GetUserConfig()
        {
            return Service.UserConfig;
        }

        public void SetUserConfig(AUPUserConfig a_newConfig)
        {
            Service.UserConfig = a_newConfig;
        }

        public AUPAppointmentPatternCollection AppointmentPatterns
        {
            get
            {
                return Service.AppointmentPatterns;
            }

            set
            {
                Service.AppointmentPatterns = value;
            }
        }

        /* IAUPClientContract */
        public AUPAppointmentPattern GetAppointmentPattern(ATGuid a_appointmentPatternGuid)
        {
            return Service.GetAppointmentPattern(a_appointmentPatternGuid);
        }

        /// <summary>
        /// With no order, the modified list replaces every stored pattern. Otherwise the result
        /// follows the order: a modified pattern wins, else the stored one is used, and any guid
        /// absent from the order is dropped. E.g. order [A, B, C], modified [B'], stored A and C
        /// gives A, B', C.
        /// </summary>
        public void SetAppointmentPatterns(List<ATGuid> a_order, List<AUPAppointmentPattern> a_modified)
        {
            if (a_order == null || a_order.Count == 0)
            {
                Service.AppointmentPatterns = new AUPAppointmentPatternCollection(a_modified, false);
                return;
            }

            // Lazy fetches the stored collection at most once, and only if some guid is missing
            // from the modified list.
            var store = new Lazy<AUPAppointmentPatternCollection>(() => Service.AppointmentPatterns);
            var result = new AUPAppointmentPatternCollection();

            foreach (ATGuid guid in a_order)
            {
                AUPAppointmentPattern pattern = null;

                if (a_modified != null)
                    pattern = a_modified.FirstOrDefault(p => p.AppointmentPatternGuid == guid);

                if (pattern == null)
                    pattern = store.Value[guid];

                // A guid found in neither source is skipped instead of adding a null.
                if (pattern != null)
                    result.Add(pattern);
            }

            Service.AppointmentPatterns = result;
        }

        public void AddAppointmentPattern(AUPAppointmentPattern a_pattern)
        {
            Service.AddAppointmentPattern(a_pattern);
        }

        public void UpdateAppointmentPattern(AUPAppointmentPattern a_pattern)
        {
            Service.UpdateAppointmentPattern(a_pattern);
        }

        public void DeleteAppointmentPattern(ATGuid a_appointmentPatternGuid)
        {
            Service.DeleteAppointmentPattern(a_appointmentPatternGuid);
        }

        public ATGuid GetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid)
        {
            AUPAppointmentPattern pattern = Service.GetDefaultAppointmentPattern(a_appointmentStatusGuid);

            // The empty guid signals that the status has no default pattern.
            if (pattern == null)
                return ATGuid.EmptyGuid();
            else
                return pattern.AppointmentPatternGuid;
        }

        public void SetDefaultAppointmentPattern(ATGuid a_appointmentStatusGuid, ATGuid a_appointmentPatternGuid)
        {
            Service.SetDefaultAppointmentPattern(a_appointmentStatusGuid, a_appointmentPatternGuid);
        }

        public AUPAppointment GetCurrentAppointment()
        {
            return Service.CurrentAppointment;
        }

        public AUPAppointmentCollection GetAppointments()
        {
            return Service.Appointments;
        }

        public AUPAppointment GetAppointment(ATGuid a_appointmentGuid)
        {
            // The away appointment lives only here under ClientId; this returns it, or null when
            // none is stored.
            if (a_appointmentGuid == ClientId)
                return m_away?.Item1;

            return Service.GetAppointment(a_appointmentGuid);
        }

        public ATGuid AddAppointment(AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
        {
            ATGuid result;

            if (a_autoDelete)
            {
                // Only this overload hands back a keep-alive token, which ties the appointment's
                // life to this client.
                result = Service.AddAppointment(a_appointment, WorkstationAndClientId, out ATGuid keepAlive, a_flags);

                // TryAdd keeps a duplicate token from being counted twice in the static set.
                if (keepAlive.IsEmptyGuid == false && KeepAlives.TryAdd(keepAlive, null))
                {
                    // When the stored away appointment is added, its token is recorded so
                    // DeleteAppointment can release exactly that one.
                    if (m_away?.Item1 == a_appointment)
                        m_away = (a_appointment, keepAlive);

                    KeepAlive.StaticAdd(keepAlive);
                }
            }
            else
            {
                result = Service.AddAppointment(a_appointment, WorkstationAndClientId, a_flags);
            }

            return result;
        }

        public ATGuid AddAppointment(ATGuid a_appointmentPatternGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
        {
            var pattern = Service.GetAppointmentPattern(a_appointmentPatternGuid);

            // The requested pattern must exist for the attached user; otherwise nothing is added.
            if (pattern == null)
                throw new ArgumentOutOfRangeException("a_appointmentPatternGuid");

            return AddAppointment(new AUPAppointment(pattern, a_period), a_flags, a_autoDelete);
        }

        public ATGuid AddWellknownAppointment(ATGuid a_appointmentStatusGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
        {
            var pattern = Service.GetDefaultAppointmentPattern(a_appointmentStatusGuid);

            if (pattern == null)
                throw new ArgumentOutOfRangeException("a_appointmentStatusGuid");

            AUPAppointment appointment = new AUPAppointment(pattern, a_period);

            bool isAway = false;

            // Only the away status gets the local copy; other statuses are added as plain
            // appointments.
            if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
            {
                isAway = true;
                appointment.StatusGuid = a_appointmentStatusGuid;

                // Only the first away call creates the stored copy; while one exists, later away
                // appointments are added as built, yet callers still get ClientId.
                if (m_away == null)
                {
                    var intAppointment = new IntAppointment(appointment);
                    intAppointment.SetAppointmentGuid(ClientId);

                    // The clone carrying ClientId as its guid is both what is stored and what is
                    // added, so the check in AddAppointment matches it.
                    appointment = intAppointment.Clone();

                    m_away = (appointment, ATGuid.Empty);
                }
            }

            ATGuid result;
            try
            {
                result = AddAppointment(appointment, a_flags, a_autoDelete);
            }
            catch
            {
                // A refused away is forgotten, so that FireOnStatusChanged does not add it again
                // later with another caller's token.
                if (m_away?.Item1 == appointment)
                    m_away = null;
                // The original exception is rethrown after the away state is reset.
                throw;
            }

            // The caller gets ClientId instead of the service's guid, so later GetAppointment and
            // DeleteAppointment calls go through the local away handling.
            if (isAway)
                result = ClientId;

            return result;
        }

        public void UpdateAppointment(AUPAppointment a_appointment)
        {
            Service.UpdateAppointment(a_appointment);
        }

        public void UpdateAppointments(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate)
        {
            Service.UpdateAppointments(a_delete, a_addOrUpdate, false);
        }

        public void DeleteAppointment(ATGuid a_appointmentGuid)
        {
            if (a_appointmentGuid == ClientId)
            {
                // m_away is cleared before any service call, so a status event raised during them
                // cannot add the away appointment again.
                var away = m_away;
                m_away = null;

                if (away != null)
                {
                    // The token is dropped only from local tracking and the static set; no
                    // RemoveKeepAlive call is made on the service here.
                    if (away.Value.Item2.IsEmptyGuid == false && KeepAlives.TryRemove(away.Value.Item2, out object _))
                        KeepAlive.StaticRemove(away.Value.Item2);

                    AUPAppointment newCurrentAppointment = Service.CurrentAppointment;

                    // A null appointment with DeleteAfterTimeout is added only while the current
                    // appointment still has the away status.
                    if (newCurrentAppointment?.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
                    {
                        Service.AddAppointment(null, WorkstationAndClientId, AUPAddAppointmentFlags.DeleteAfterTimeout);
                    }
                }
            }
            else
            {
                Service.DeleteAppointment(a_appointmentGuid);
            }
        }

        public void DeleteAllAppointments()
        {
            Service.DeleteAllAppointments();
        }

        public void DeleteCurrentAppointments(AUPAddAppointmentFlags a_flags)
        {
            Service.DeleteCurrentAppointments(a_flags);
        }

        public AUPAppointmentData GetCurrentAppointmentData(string a_identifier)
        {
            return Service.GetCurrentAppointmentData(a_identifier);
        }

        public void SetCurrentAppointmentData(AUPAppointmentData a_data)
        {
            Service.SetCurrentAppointmentData(a_data);
        }

        public AUPAppointmentInfo GetCurrentAppointmentInfo(string a_language)
        {
            return Service.GetCurrentAppointmentInfo(a_language);
        }

        public AUPAppointmentInfo GetNextAppointmentInfo(string a_language)
        {
            return Service.GetNextAppointmentInfo(a_language);
        }

        public AUPAppointmentInfo GetAppointmentInfo(DateTime a_dateTime, string a_language)
        {
            return Service.GetAppointmentInfo(a_dateTime, a_language);
        }

        public void AddAutoSignedOff()
        {
            // erlaube nur einmal AutoSignedOff
            if (KeepAlives.Count(x => x.Value is string) > 0)
                return;

            // Stored with the marker string so RemoveAutoSignedOff can find this token among the
            // appointment keep-alives.
            ATGuid keepAlive = Service.AddAutoSignedOff();
            KeepAlive.StaticAdd(keepAlive);
            KeepAlives.TryAdd(keepAlive, "AutoSignedOff");
        }

        /// <summary>
        /// Returns false when no AutoSignedOff token is tracked or another caller removed it first;
        /// TryRemove makes sure only one caller releases it.
        /// </summary>
        public bool RemoveAutoSignedOff(bool a_doSignOff)
        {
            var keepAlive = KeepAlives.FirstOrDefault(x => x.Value is string k && k == "AutoSignedOff");

            if (keepAlive.Key.IsEmptyGuid)
                return false;

            if (KeepAlives.TryRemove(keepAlive.Key, out object _))
            {
                KeepAlive.StaticRemove(keepAlive.Key);

                // a_doSignOff is passed as the timeout action, so the caller decides whether
                // removal signs the user off.
                IntUserPresenceServices.Instance.RemoveKeepAlive(Service, keepAlive.Key, a_doSignOff, WorkstationAndClientId);
                return true;
            }

            return false;
        }

        public string ExchangePresenceInfo(string a_key, string a_defaultValue, string a_newValue, bool a_forceModify)
        {
            // Forwarded unchanged; like the other forwards it throws when no user is attached.
            return Service.ExchangePresenceInfo(a_key, a_defaultValue, a_newValue, a_forceModify);
        }

        public void UpdateAppointments2(CalendarAppointmentListData a_calendarAppointmentListData)
        {
            // Calendar list data goes straight to the attached presence, with no local keep-alive
            // or away handling.
            Service.UpdateAppointments2(a_calendarAppointmentListData);
        }
    }
}
