/*
 * Keeps the presence state of one user: appointments, patterns, keep-alive entries, workstations
 * and status guids, held in memory and mirrored to the database through DBServices. The
 * constructor rejects two reserved guids and admins, reads the user under a system token, checks
 * the license and reads the user's directory object with retries. It then runs Init, unless the
 * caller asked to do that later through InitExternal. Init loads the stored data, purges leftover
 * keep-alive appointments and starts the update cycle, and Deinit clears it all. The
 * AddAppointment overloads, the Appointments setter and UpdateAppointment change the appointment
 * table under its SyncRoot, taking lock(this) first where both are needed, and then call
 * StartUpdateCycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Threading;
using CALBEREL.Atlas.Configuration;
using CALBEREL.Atlas.Directory;
using CALBEREL.Atlas.License;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.UMS;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>
    /// Interface zum User Presence der Datenquelle 'Lokal'
    /// </summary>
    public partial class AUPUserPresence : IAUPUserPresence
    {
        /// <summary>
        /// Default Konstruktor, der AUPUserPresence für den aktuell angemeldeten User erstellt.
        /// </summary>
        public AUPUserPresence()
            : this(ATAuthenticationServices.ClientIdentity.UserGuid)
        {
        }

        /// <summary>
        /// Konstruktor zur Angabe der UserGuid vom User dessen AUPUserPresence erstellt werden soll.
        /// </summary>
        /// <param name="a_userGuid">UserGuid</param>
        public AUPUserPresence(ATGuid a_userGuid)
            : this(a_userGuid, false)
        {
        }

        /// <summary>
        /// Konstruktor zur Angabe der UserGuid vom User dessen AUPUserPresence erstellt werden soll.
        /// </summary>
        /// <param name="a_userGuid">UserGuid</param>
        /// <param name="a_isUserDeleted">Ist der Benutzer gerade gelöscht worden</param>
        public AUPUserPresence(ATGuid a_userGuid, bool a_isUserDeleted, bool a_initExternal = false)
        {
            // GUID für AUPSignedOnDirectoryEntry => userlos
            // GUID für AUPNotSignedOnDirectoryEntry => userlos
            if (a_userGuid.ToString() == "00000000-0000-0000-0000-000000000003" || a_userGuid.ToString() == "00000000-0000-0000-0000-000000000001")
            {
                // The two reserved guids are compared by their string form, and the rejection
                // happens before any system token is pushed or user data is read, so nothing has
                // to be undone on this path.
                string err = string.Format("Der Eintrag unter GUID '{0}' darf kein AUPUserPresence-Objekt besitzen.", a_userGuid.ToString());
                Log.Module.LOG_DEBUG(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence", err);
                throw new AUPNoObjectForThisGuidException(a_userGuid.ToString());
            }

            // The admin check and the user lookup run under the system token. The finally block
            // pops it on every path, including the admin rejection and the not-found conversion
            // below.
            ATAuthenticationServices.PushSystemToken();
            try
            {
                // Check whether user wants to create a user presence for an admin.
                // If so, throw an exception
                if (IntUserPresenceServices.Instance.UserManager.IsAdmin(a_userGuid))
                {
                    // An admin guid is refused with the same exception type as the reserved guids.
                    // The not-found handler does not catch this exception, so FreeUserResources is
                    // not called for an admin.
                    string err = string.Format("Der Eintrag unter GUID '{0}' ist ein Admin und darf kein AUPUserPresence-Objekt besitzen.", a_userGuid.ToString());
                    Log.Module.LOG_DEBUG(
                        "CALBEREL.Atlas.UserPresence.AUPUserPresence", err);
                    throw new AUPNoObjectForThisGuidException(a_userGuid.ToString());
                }

                // Only primary attributes are requested. The public container guid and the display
                // name taken from them are kept for the directory object and for every log line.
                ATUserSerial userSerial = IntUserPresenceServices.Instance.UserManager.UserGet(a_userGuid, ATUserIncludeFlag.PrimaryAttributes);
                m_userContainerGuid = userSerial.PublicContainer;
                // Joins first and last name with a space and appends the account name in
                // parentheses with no space before them: first 'A', last 'B', account 'ab' gives
                // 'A B(ab)'.
                m_userName = userSerial.FirstName + " " + userSerial.LastName + "(" + userSerial.AccountName + ")";
            }
            catch (User.ATUserExceptionUserNotFound e)
            {
                // For a user that no longer exists, FreeUserResources is called for its guid. The
                // lookup error then becomes the inner exception of
                // AUPNoObjectForThisGuidException.
                FreeUserResources(a_userGuid);
                Log.Module.LOG_DEBUG(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence", e);
                throw new AUPNoObjectForThisGuidException(a_userGuid.ToString(), e);
            }
            finally
            {
                ATAuthenticationServices.PopAuthenticationToken();
            }

            // The guid is stored only after the lookup succeeded, and the directory object below
            // is built from it and the container guid.
            m_userGuid = a_userGuid;

            CheckAndCreateLicense();

            m_directoryObject = new AUPDirectoryObject(m_userGuid, m_userContainerGuid);

            // Let the Directory-Entry know what STandardStatus was to deliver to subscribers
            // User = desired UserGuid
            int retryCounter = ModifyDbRetryMaxCount;
            // Allows up to ModifyDbRetryMaxCount attempts. The counter starts at 30 and each
            // failure decrements it, so the 30th failure reaches 0 and rethrows the original
            // exception. A successful Read breaks out at once.
            while (true)
            {
                try
                {
                    // Read data from Directory and its AUPDirectoryEntry-Instances
                    // User MUST have rights to do this due to an extra check in Read!
                    m_directoryObject.Read(m_userGuid);

                }
                catch (Exception e)
                {
                    Log.Module.LOG_DEBUGHIGH(
                        "CALBEREL.Atlas.UserPresence.AUPUserPresence", new ATFormatString(
                        "{0}\r\n{1}\r\n{2}", ResX.Ids_UserNameText(m_userName), retryCounter.ToString(), e.ToString()));

                    // We have to retry because maybe two AUPUserPresence instances are
                    // creating STandardStatus entries at the same time
                    retryCounter--;
                    if (retryCounter == 0)
                    {
                        throw;
                    }
                    // A fresh Random gives a pause of 0 to 99 ms, which spreads out instances that
                    // collide on the same entries.
                    Thread.Sleep(new Random().Next(0, 100));
                    continue;
                }
                break;
            }
            // Kept in a readonly field because Init may run later through InitExternal, when the
            // constructor parameter is no longer available.
            m_initIsUserDeleted = a_isUserDeleted;
            // With a_initExternal true, Init is deferred and the caller must call InitExternal.
            // Until then no patterns, appointments or status guids are loaded and no update cycle
            // is started.
            if (!a_initExternal)
            {
                InitExternal();
            }
        }


        /// <summary>
        /// Holds the display string built in the constructor, and Deinit resets it to empty.
        /// </summary>
        public string UserName { get { return m_userName; } }

        /// <summary>
        /// Init completes at most once per instance. Concurrent callers block on m_initLock, and
        /// any that arrive after it has finished return without doing anything.
        /// </summary>
        internal void InitExternal()
        {
            // Fast path that returns without taking the lock once initialisation has completed.
            if (m_initDone)
            {
                return;
            }

            lock (m_initLock)
            {
                // Double-Checked Lock. daher nochmal abfragen ob es eventuell schon init wurde
                if (m_initDone)
                {
                    return;
                }

                // If Init throws, m_initDone stays false, so a later call attempts Init again.
                Init(m_initIsUserDeleted);

                m_initDone = true;
            }
        }

        /// <summary>
        /// Führt die interne Initialisierung durch.
        /// </summary>
        /// <param name="a_isUserDeleted">Ist der Benutzer gerade gelöscht worden</param>
        private void Init(bool a_isUserDeleted)
        {
            try
            {
                m_dataProcessor = new AUPDataProcessor(m_userGuid);

                lock (m_patternsLock)
                {
                    // Reading the patterns and assigning a template when none exist happen in one
                    // m_patternsLock section, so other holders of that lock never see the empty
                    // pattern set in between.
                    m_patterns = DBServices.ReadPatternsFromDB(m_userGuid);
                    if (m_patterns.Count == 0)
                    {
                        // User hat keine Patterns => Template zuweisen
                        HandleChangedTemplate(ATGuid.EmptyGuid(), null, true, a_isUserDeleted);
                    }
                }

                // Replaces the appointment table wholesale with the stored appointments. The
                // keep-alive purge below works on this new table.
                m_appointments = DBServices.ReadAppointmentsFromDB(m_userGuid);

                StringBuilder debugText = new StringBuilder();
                debugText.AppendLine(ResX.Ids_UserNameText(m_userName));
                debugText.AppendLine("Appointments with keepalive that will be deleted:");
                lock (m_appointments.SyncRoot)
                {
                    if (m_appointments.Count > 0)
                    {
                        // Guids are collected first and removed in a second loop, because removing
                        // entries from a Hashtable while enumerating its Values throws
                        // InvalidOperationException.
                        ATGuidCollection guidsToBeDeleted = new ATGuidCollection();
                        foreach (IntAppointment appointment in m_appointments.Values)
                        {
                            if (appointment.HasKeepAlive)
                            {
                                guidsToBeDeleted.Add(appointment.AppointmentGuid);
                                // A keep-alive appointment with signed-on or signed-off status is
                                // still remembered as the actual appointment, even though it is
                                // deleted below. If several qualify, the last one enumerated wins.
                                if (appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid || appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
                                {
                                    m_actualAppointment = appointment;
                                }
                                debugText.AppendLine(appointment.ToString(m_userName));
                            }
                        }

                        // Jetzt alle noch keepAlive gesetzten Appoints löschen
                        for (int i = 0; i < guidsToBeDeleted.Count; i++)
                        {
                            // Each purged appointment is removed both from the database and from
                            // the in-memory table.
                            DBServices.DeleteAppointmentFromDB(guidsToBeDeleted[i]);
                            m_appointments.Remove(guidsToBeDeleted[i]);
                        }
                        if (guidsToBeDeleted.Count == 0)
                        {
                            debugText.AppendLine("User has no appointments with keepalive.");
                        }

                        // Logged only when the user had any appointments. With an empty table
                        // nothing is written.
                        Log.Module.LOG_DEBUGHIGH(
                            "CALBEREL.Atlas.UserPresence.AUPUserPresence.Init", debugText.ToString());
                    }
                }

                AUPUserPresenceTemplateSerial templateSerial = GetCurrentTemplate(true);
                // The template's policy and the user's configured policy are combined with bitwise
                // OR, so a flag set in either one is active.
                Policy = templateSerial.Policy | AUPConfigManager.GetPolicy(m_userGuid);

                m_statusGuids = DBServices.ReadUserStatusListFromDB(m_userGuid);

                // Cycle starten
                StartUpdateCycle();
            }
            catch (Exception e)
            {
                // Any failure is logged as an error with the user name and rethrown, which leaves
                // m_initDone unset in InitExternal.
                Log.Module.LOG_ERROR(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.Init", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
                throw;
            }
        }

        /// <summary>
        /// Called from a field initializer, so it runs once for each new instance and reads the
        /// loader configuration file every time.
        /// </summary>
        private static bool CheckPrioritizeSkypeTelephonyStatusFlag()
        {
            try
            {
                var cfgFilePath = ATLoaderServices.ConfigFilePath;
                ATConfigurationFileReader fileReader = new ATConfigurationFileReader(cfgFilePath);

                const string presenceSyncSkypeConfigValuePath = "//configuration/PresenceSync/Skype/@PrioritizeSkypeTelephonyStatus";
                // Reads the boolean attribute at this XPath, with false passed as the default
                // value.
                return fileReader.ReadDataBool(presenceSyncSkypeConfigValuePath, false);
            }
            catch (Exception exception)
            {
                // Any failure, such as an unreadable configuration file, is logged and treated as
                // false, so the field initializer never throws from here.
                Log.Module.ERROR("Failed to check for override flag PrioritizeSkypeTelephonyStatus: " + exception);
                return false;
            }
        }
        /// <summary>
        /// Fuehrt die interne Deinitialisierung durch.
        /// </summary>
        internal void Deinit()
        {
            // Every step runs in one try block. An exception is logged only at debug level, and
            // the resets after the failing step are skipped.
            try
            {
                // Sichicherstellen, dass alle Appointments
                // aus den internen Strukturen entfernt werden.
                lock (m_appointments.SyncRoot)
                {
                    // The log is assembled before the table is cleared, so it records what was
                    // held at that moment.
                    StringBuilder debugText = new StringBuilder();
                    debugText.AppendLine(ResX.Ids_UserNameText(m_userName));
                    debugText.AppendLine("Active appointment:");
                    if (m_actualAppointment != null)
                    {
                        debugText.AppendLine(m_actualAppointment.ToString(m_userName));
                    }
                    else
                    {
                        debugText.AppendLine("Active appointment is null");
                    }

                    debugText.AppendLine();
                    debugText.AppendLine("Appointments with keepalive:");
                    bool hasKeepAlive = false;
                    foreach (IntAppointment appointment in m_appointments.Values)
                    {
                        if (appointment.HasKeepAlive)
                        {
                            debugText.AppendLine(appointment.ToString(m_userName));
                            hasKeepAlive = true;
                        }
                    }
                    if (!hasKeepAlive)
                    {
                        debugText.AppendLine("User has no appointments with keepalive.");
                    }
                    
                    Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.Deinit", debugText.ToString());

                    m_appointments.Clear();
                }

                // Sicherstellen, dass alle Patterns
                // aus den internen Strukturen entfernt werden.
                lock (m_patternsLock)
                {
                    m_patterns.Clear();
                }

                // Sichicherstellen, dass alle PresenceInfo-Guids aus dem internen Speicher entfernt werden.
                lock (m_presenceInfoMap.SyncRoot)
                {
                    m_presenceInfoMap.Clear();
                }

                // Sichicherstellen, dass alle keepAlive-Guids aus dem internen Speicher entfernt werden.
                lock (m_keepAliveGuids.SyncRoot)
                {
                    m_keepAliveGuids.Clear();
                }

                // alle Userbezogenen Daten löschen
                m_userGuid = ATGuid.EmptyGuid();
                m_userName = string.Empty;
                m_actualAppointment = null;
                m_nextAppointment = null;
                m_dataProcessor = null;
                m_userContainerGuid = ATGuid.EmptyGuid();
                m_license = null;
                ClearWorkstations();
                m_directoryObject = null;
                // m_statusGuids is cleared in place rather than replaced.
                m_statusGuids.Clear();
                Policy = AUPPolicy.None;
                m_guidCurrentTemplate = ATGuid.EmptyGuid();
            }
            catch (Exception e)
            {
                Log.Module.LOG_DEBUG(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.Deinit", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
            }
        }

        /// <summary>
        /// Notification from CompanyLocationModule, remove CurrentAwayWhenInactive if workstation is now 'active' again
        /// </summary>
        private void DeleteCurrentAwayWhenInactive(string a_workstation = "")
        {
            try
            {
                bool hadActiveWorkstationsBefore;
                ATGuid? awayGuidToBeDeleted = null;
                // Locks this before the appointment table's SyncRoot, the same nesting order
                // AddAppointment uses.
                lock (this)
                {
                    lock (m_appointments.SyncRoot)
                    {
                        SetWorkstation(a_workstation, true, out hadActiveWorkstationsBefore);
                        // Only a current Away appointment is removed, and only when SetWorkstation
                        // reported through its out value that workstations were active before.
                        // Otherwise nothing is deleted.
                        if (m_actualAppointment?.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid && hadActiveWorkstationsBefore)
                        {
                            awayGuidToBeDeleted = m_actualAppointment.AppointmentGuid;
                        }
                    }
                }
                if (awayGuidToBeDeleted.HasValue)
                {
                    // DeleteAppointment is called after both locks are released, using the guid
                    // captured inside them.
                    DeleteAppointment(awayGuidToBeDeleted.Value);
                }
            }
            catch (Exception e)
            {
                Log.Module.LOG_ERROR(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.AddAppointment", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
            }
        }


        #region Interface

        /// <summary>
        /// Interne Appointmentverwaltung fuer andere Funktionen.
        /// </summary>
        /// <param name="a_appointment">Appointment</param>
        /// <param name="a_workstation">Workstation</param>
        /// <param name="a_flags">AppointmentFlags</param>
        /// <returns>AppointmentGuid</returns>
        private ATGuid AddAppointment(
            AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags, string a_workstation)
        {
            // Stays empty when the appointment is null, when an Away request is suppressed, or
            // when an exception is logged before any guid is assigned.
            ATGuid result = ATGuid.EmptyGuid();
            if (a_appointment == null)
            {
                // A null appointment with the CollectManual flag asks for a current Away state to
                // be cleared for the workstation. Without that flag, a null call does nothing.
                if (((int)a_flags & (int)AUPAddAppointmentFlags.CollectManual) != 0)
                {
                    DeleteCurrentAwayWhenInactive(a_workstation);
                }
                return result;
            }

            // These three checks run before the try block, so their exceptions reach the caller
            // instead of being logged.
            AccessCheck("Appointment.RightCreate", true);
            HasValidLicense();
            CheckAppointmentConsistence();
            try
            {
                bool keepAliveAutoSignedOff = false;
                lock (m_keepAliveGuids.SyncRoot)
                {
                    // True when any registered keep-alive entry is auto signed on. It is used
                    // below to mark an unlimited signed-on appointment as keep-alive.
                    if (m_keepAliveGuids.Values.Cast<KeepAlive>().Any(keepAlive => keepAlive.IsAutoSignedOn))
                        keepAliveAutoSignedOff = true;
                }


                // first pre-add workstations if status will be signed on or away.
                // this needs to be done outside of the following "lock" and is needed for Telephony
                // since the Telephony status is only updated in recalculating status, but setting
                // a better status does not require signed on status and signed on is required for
                // telephony (it needs to be higher to overrule)                
                bool hasVeryActiveWorkstationBefore = false;
                if (a_appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid || 
                    a_appointment.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
                {
                    // AddWorkstation gets true only for SignedOn and false for Away. Its out value
                    // feeds the Away suppression rule further down.
                    AddWorkstation(a_workstation, a_appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid, out hasVeryActiveWorkstationBefore);
                }

                lock (this)
                {
                    IntAppointment addedAppointment = new IntAppointment(a_appointment);
                    addedAppointment.SetOwnerGuid(m_userGuid);

                    Log.Module.LOG_DEBUGHIGH(
                        "AUPUserPresence.AddAppointment", $"{a_appointment.ToString(m_userName)}" +
                        $"Flags: {a_flags}\r\n" +
                        $"Workstation: {a_workstation ?? string.Empty}, hasActive={hasVeryActiveWorkstationBefore}\r\n\r\n" +
                        $"Current appointment:\r\n" +
                        $"{(m_actualAppointment == null ? "null" : m_actualAppointment.ToString(m_userName))}\r\n"
                        );

                    // Trenne Appointment-Daten vor Anlegen in den InformationObjekten (SrvAppointmentDataFilter)
                    if (!FilterAppointmentData(m_userGuid, addedAppointment.CreationUser, addedAppointment))
                    {
                        // A rejection by FilterAppointmentData surfaces as
                        // AUPAccessDeniedException, which the catch block below rethrows.
                        throw new AUPAccessDeniedException(m_userGuid.ToString());
                    }

                    // AgentState is carried over only when the creator is not the owner. An
                    // appointment the owner creates gets no inherited agent state.
                    if (m_userGuid != addedAppointment.CreationUser && m_actualAppointment != null)
                    {
                        // Is AgentState active within current appointment, then put it into new appointment, even if new appointment has no information for agent state
                        IAUPAppointmentData oldAppointmentsAgentState = m_actualAppointment.GetData("AgentState");
                        if (oldAppointmentsAgentState != null && oldAppointmentsAgentState.Active)
                        {
                            IAUPAppointmentData newAppointmentsAgentState = addedAppointment.GetData("AgentState");
                            if (newAppointmentsAgentState == null)
                            {
                                addedAppointment.SetData(oldAppointmentsAgentState.Clone());
                            }
                        }
                    }

                    // check to see if an appointment is active, otherwise it does not need to be validated
                    // and no actual appointment will be setup since it would hit the above already in place
                    // (which does not delete the actual appointment if a new inactive appointment is created)
                    DateTime now = DateTime.UtcNow;
                    // The status-specific clean-up below runs only when the new appointment is
                    // active and its period includes the current UTC time. Future or inactive
                    // appointments skip it.
                    if (addedAppointment.ValidityPeriod.IsDateIncluded(now) && addedAppointment.Active)
                    {
                        if (addedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
                        {
                            DeleteSignedOffAppointment();
                            // The keep-alive flag is set only for an unlimited end time, and only
                            // when some keep-alive entry is auto signed on.
                            if (addedAppointment.ValidityPeriod.EndTime == AUPPeriod.NewPeriodUnlimited.EndTime)
                            {
                                if (keepAliveAutoSignedOff)
                                {
                                    addedAppointment.SetKeepAliveFlag(true);
                                }
                            }
                        }
                        else if (addedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
                        {
                            DeleteSignedOnAppointment();
                            // A signed-off appointment is always made unlimited, whatever period
                            // the caller gave.
                            addedAppointment.ValidityPeriod = AUPPeriod.NewPeriodUnlimited;
                        }
                        else if (addedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
                        {
                            if(m_actualAppointment != null)
                            {
                                var oldStatus = IntUserPresenceServices.Instance.GetAppointmentStatus(m_actualAppointment.StatusGuid);
                                if ((oldStatus.Flags & AUPStatusFlags.PermanentUntilUserInput) != 0
                                   || (!string.IsNullOrEmpty(a_workstation) && hasVeryActiveWorkstationBefore) // this only need to preven away to be set if there is 'external' appointment
                                   || oldStatus.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid) // don't override an existing away status, but extend it if wanted
                                {

                                    // Away is refused in three cases: the current status is
                                    // PermanentUntilUserInput, a workstation is named and one was
                                    // very active before, or the current status is already Away.
                                    // Nothing is stored and the empty guid is returned. This early
                                    // return also skips StartUpdateCycle.
                                    return ATGuid.EmptyGuid();
                                }
                            }
                        }

                        // Other current appointments are cleared according to a_flags before the
                        // new one is stored.
                        DeleteCurrentAppointments(a_flags);
                    }

                    // An unlimited period is replaced by the status's default duration. It stays
                    // unlimited when the status is unknown or carries NoDefaultDuration.
                    if (addedAppointment.ValidityPeriod.Equals(AUPPeriod.NewPeriodUnlimited))
                    {
                        AUPAppointmentStatus status = IntUserPresenceServices.Instance.GetAppointmentStatus(addedAppointment.StatusGuid);
                        if (status != null)
                        {
                            if ((status.Durations & AUPStatusDurations.NoDefaultDuration) == 0)
                            {
                                addedAppointment.ValidityPeriod = AUPPeriod.NewPeriod(status.Durations);
                            }
                        }
                    }

                    bool exists = false;
                    // Collects appointments to delete. They are deleted only if the new
                    // appointment is actually added.
                    ATGuidCollection appointmentsToCheck = new ATGuidCollection();
                    lock (m_appointments.SyncRoot)
                    {
                        foreach (IntAppointment appointment in m_appointments.Values)
                        {
                            // A stored appointment with the same status and an equal period counts
                            // as a duplicate.
                            if (appointment.StatusGuid == addedAppointment.StatusGuid &&
                                appointment.ValidityPeriod.Equals(addedAppointment.ValidityPeriod))
                            {
                                // A duplicate that is not the current appointment absorbs the new
                                // data and is updated in the database. Its guid becomes the result
                                // and the new appointment is not added. If several match, the last
                                // one enumerated gives the result.
                                if (m_actualAppointment == null || appointment.AppointmentGuid != m_actualAppointment.AppointmentGuid)
                                {
                                    exists = true;
                                    CopyAppointmentData(appointment, addedAppointment);
                                    appointment.SetModificationDateUTC(DateTime.UtcNow);
                                    DBServices.UpdateAppointmentInDB(appointment);
                                    result = appointment.AppointmentGuid;
                                }
                                else
                                {
                                    // Merke Appointment
                                    appointmentsToCheck.Add(appointment.AppointmentGuid);
                                    // A duplicate that is the current appointment is scheduled for
                                    // deletion. Its CompanyStatusText is cloned into the new
                                    // appointment so the text survives the replacement.
                                    IAUPAppointmentData stateData = appointment.GetData("CompanyStatusText");
                                    if (stateData != null)
                                    {
                                        addedAppointment.SetData(stateData.Clone());
                                    }
                                }
                            }
                            else if (appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid &&
                                appointment.ValidityPeriod.IsDateIncluded(now))
                            {
                                // A signed-on appointment valid now is replaced only by a new
                                // signed-on appointment that is itself active and valid now.
                                if (addedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid &&
                                     addedAppointment.ValidityPeriod.IsDateIncluded(now) && addedAppointment.Active)
                                {
                                    // Entries with a non-empty OriginName are left in place. Only
                                    // those with an empty OriginName are scheduled for deletion.
                                    bool onlyContentNotAddedAppointment = appointment.OriginName.Length > 0;
                                    if(!onlyContentNotAddedAppointment)
                                    {
                                        // Merke Appointment 
                                        appointmentsToCheck.Add(appointment.AppointmentGuid);
                                        if (m_actualAppointment != null && appointment.AppointmentGuid == m_actualAppointment.AppointmentGuid)
                                        {
                                            IAUPAppointmentData stateData = appointment.GetData("CompanyStatusText");
                                            if (stateData != null)
                                            {
                                                addedAppointment.SetData(stateData.Clone());
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // With a reusable duplicate, nothing is deleted or added. Otherwise the
                        // scheduled appointments go first, then the new one is stored in memory
                        // and in the database. Example: a current signed-on A with empty
                        // OriginName and a new signed-on B valid now means A is deleted and B
                        // added, carrying A's CompanyStatusText.
                        if (!exists)
                        {
                            foreach (ATGuid appointmentGuid in appointmentsToCheck)
                            {
                                // Lösche Appointment bereits hier, weil sonst
                                // Updatecycle falsche Daten berechnen würde.
                                DeleteAppointmentInternal(appointmentGuid);
                            }

                            m_appointments.Add(addedAppointment.AppointmentGuid, addedAppointment);
                            DBServices.AddAppointmentToDB(addedAppointment);
                            result = addedAppointment.AppointmentGuid;
                        }
                    }
                }

                // Runs after every lock is released, also when an existing duplicate was reused.
                StartUpdateCycle();
            }
            catch (AUPAccessDeniedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Other failures are logged and not rethrown, so the caller gets whatever result
                // had been set, possibly the empty guid.
                Log.Module.LOG_ERROR(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.AddAppointment", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Diese Methode dient der Verwaltung der 'Appointments' (AUPAppointment) des UserPresence-Objekts. Es werden
        /// verschiedene 'States' die für ein bestimmte Zeit gültig sind ausgewertet. Die Auswertung erfolgt anhand von
        /// Prioritäten und den zugeordneten Zeitdauern.
        /// 
        /// Wird 'null' übergeben kann das Entfernen des Zustands 'Away' erzwungen werden
        /// </summary>
        /// <returns>AppointmentGuid</returns>
        public ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, AUPAddAppointmentFlags a_flags)
        {
            // Only reorders the arguments for the private implementation.
            return AddAppointment(a_appointment, a_flags, a_workstation);
        }


        /// <summary>
        /// Diese Methode dient der Verwaltung der 'Appointments' (AUPAppointment) des UserPresence-Objekts inklusive
        /// des KeepAlive-Features. Es werden verschiedene 'States' die für ein bestimmte Zeit gültig sind ausgewertet.
        /// Die Auswertung erfolgt anhand von Prioritäten und den zugeordneten Zeitdauern.
        /// </summary>
        /// <returns>AppointmentGuid</returns>
        public ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, out ATGuid a_keepAliveGuid, AUPAddAppointmentFlags a_flags)
        {
            // Uses the service-wide keep-alive lifetime as the default. The callee may change this
            // local copy through ref, and the change is then discarded.
            TimeSpan liveTime = IntUserPresenceServices.Instance.KeepAliveInfo.LifeTime;

            return AddAppointment(a_appointment, a_workstation, out a_keepAliveGuid, ref liveTime, a_flags);

        }

        /// <summary>
        /// Diese Methode dient der Verwaltung der 'Appointments' (AUPAppointment) des UserPresence-Objekts inklusive
        /// des KeepAlive-Features. Es werden verschiedene 'States' die für ein bestimmte Zeit gültig sind ausgewertet.
        /// Die Auswertung erfolgt anhand von Prioritäten und den zugeordneten Zeitdauern.
        /// </summary>
        /// <returns>AppointmentGuid</returns>
        public ATGuid AddAppointment(AUPAppointment a_appointment, string a_workstation, out ATGuid a_keepAliveGuid, ref TimeSpan a_liveTime, AUPAddAppointmentFlags a_flags)
        {
            ATGuid result = ATGuid.EmptyGuid();
            a_keepAliveGuid = ATGuid.EmptyGuid();
            try
            {
                result = AddAppointment(a_appointment, a_flags, a_workstation);
                // An empty guid means nothing was stored, which includes a null appointment, so no
                // keep-alive entry is created and a_appointment is not dereferenced below.
                if (result == ATGuid.EmptyGuid())
                {
                    return result;
                }

                // Falls eine keepAliveGuid erzeugt werden muss, Rückgabewert der Methode ermitteln.
                if (a_appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
                {
                    // SignedOn gets an auto signed-off keep-alive that is not tied to the returned
                    // guid. Any status other than SignedOn or SignedOff gets one tied to the
                    // stored appointment guid. SignedOff gets none, and a_keepAliveGuid stays
                    // empty.
                    a_keepAliveGuid = AddAutoSignedOff(ref a_liveTime);
                }
                else if(a_appointment.StatusGuid != IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
                {
                    a_keepAliveGuid = AddNotAutoSignedOff(result, ref a_liveTime);
                }
            }
            catch (AUPAccessDeniedException)
            {
                // Access and licence refusals propagate to the caller, as in the overload without
                // keep-alive. Every other failure is logged and the guid computed so far returned.
                throw;
            }
            catch (AUPAccessDeniedNoLicenseException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Module.LOG_ERROR(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.AddAppointment", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Diese Methode dient der Verwaltung der 'Appointments' (AUPAppointment) des UserPresence-Objekts. Es werden
        /// verschiedene 'States' die für ein bestimmte Zeit gültig sind ausgewertet. Die Auswertung erfolgt anhand von
        /// Prioritäten und den zugeordneten Zeitdauern.
        /// </summary>
        /// <returns>AppointmentGuid</returns>
        public ATGuid AddAppointment(AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags)
        {
            // No workstation is passed, so the workstation-dependent rules in the private overload
            // receive null.
            return AddAppointment(a_appointment, a_flags, null);
        }

        /// <summary>
        /// liefert bzw. setzt die ATCollection der 'AUPAppointment'-Objekte
        /// </summary>
        public AUPAppointmentCollection Appointments
        {
            get
            {
                // The read right is checked outside the try block, so a denial reaches the caller.
                AccessCheck("Appointment.RightRead", true);
                AUPAppointmentCollection collection = new AUPAppointmentCollection();
                try
                {
                    lock (m_appointments.SyncRoot)
                    {
                        Array temp = Array.CreateInstance(
                            typeof(AUPAppointment), m_appointments.Count);
                        m_appointments.Values.CopyTo(temp, 0);
                        // Sorted with SortAppointments and then reversed, so the result comes in
                        // the descending order of that comparer.
                        Array.Sort(temp, new SortAppointments());
                        Array.Reverse(temp);
                        foreach (AUPAppointment appointment in temp)
                        {
                            // Callers receive Clone() results, not the stored instances. If an
                            // exception occurs midway, the entries collected so far are returned.
                            collection.Add(appointment.Clone());
                        }
                        temp = null;
                    }
                }
                catch (Exception e)
                {
                    Log.Module.LOG_ERROR(
                        "CALBEREL.Atlas.UserPresence.AUPUserPresence.Appointments_get", new ATFormatString(
                        "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
                }

                return collection;
            }

            set
            {
                // Replacing the whole table needs the delete, modify and create rights plus a
                // valid license.
                AccessCheck("Appointment.RightDelete", true);
                AccessCheck("Appointment.RightModify", true);
                AccessCheck("Appointment.RightCreate", true);
                HasValidLicense();
                try
                {
                    lock (m_appointments.SyncRoot)
                    {
                        // Starts as every stored guid. Each guid found in value is struck off, and
                        // whatever remains is deleted. Example: stored {A, B} and value {B, C}
                        // means B is updated, C is added and stored, and A is deleted.
                        ATGuidCollection appointmentGuids = new ATGuidCollection();
                        foreach (ATGuid appointmentGuid in m_appointments.Keys)
                        {
                            appointmentGuids.Add(appointmentGuid);
                        }

                        foreach (AUPAppointment appointment in value)
                        {
                            IntAppointment copyAppointment = new IntAppointment(appointment);
                            copyAppointment.SetOwnerGuid(m_userGuid);

                            if (m_appointments.Contains(copyAppointment.AppointmentGuid))
                            {
                                UpdateAppointmentInternal(copyAppointment);
                            }
                            else
                            {
                                m_appointments.Add(copyAppointment.AppointmentGuid, copyAppointment);
                                DBServices.AddAppointmentToDB(copyAppointment);
                            }
                            appointmentGuids.Remove(appointment.AppointmentGuid);
                        }

                        foreach (ATGuid appointmentGuid in appointmentGuids)
                        {
                            DeleteAppointmentInternal(appointmentGuid);
                        }
                    }

                    StartUpdateCycle();
                }
                catch (Exception e)
                {
                    // Errors are only logged, and StartUpdateCycle is skipped when one occurs.
                    Log.Module.LOG_ERROR(
                        "CALBEREL.Atlas.UserPresence.AUPUserPresence.Appointments_set", new ATFormatString(
                        "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
                }
            }
        }

        /// <summary>
        /// liefert eine Kopie des Appointments zur angegebenen Guid.
        /// </summary>
        /// <returns>Appointment oder null</returns>
        public AUPAppointment GetAppointment(ATGuid a_appointmentGuid)
        {
            AccessCheck("Appointment.RightRead", true);
            lock (m_appointments.SyncRoot)
            {
                // The Hashtable indexer yields null for an unknown guid, so a missing appointment
                // returns null rather than throwing.
                AUPAppointment appointment = m_appointments[a_appointmentGuid] as AUPAppointment;
                if (appointment != null)
                {
                    return appointment.Clone();
                }
            }
            return null;
        }


        public void UpdateAppointment(AUPAppointment a_appointment)
        {
            // Null or unchanged appointments return before any access or license check.
            if (a_appointment == null)
            {
                return;
            }
            if (!a_appointment.IsDirty)
            {
                return;
            }

            AccessCheck("Appointment.RightModify", true);
            HasValidLicense();

            try
            {
                lock (m_appointments.SyncRoot)
                {
                    if (m_appointments.ContainsKey(a_appointment.AppointmentGuid))
                    {
                        AUPAppointment appointment = m_appointments[a_appointment.AppointmentGuid] as AUPAppointment;
                        if (a_appointment.StatusGuid != appointment.StatusGuid)
                        {
                            AUPAppointmentStatus newStatus = IntUserPresenceServices.Instance.GetAppointmentStatus(a_appointment.StatusGuid);
                            AUPAppointmentStatus oldStatus = IntUserPresenceServices.Instance.GetAppointmentStatus(appointment.StatusGuid);

                            // A status change whose origin is not API may not toggle
                            // ConnectedToRemotePhone or ForcesUserInputOnConnectedPhone. The XOR
                            // of both flag sets, masked to those bits, is non-zero exactly when
                            // one status has such a bit and the other lacks it.
                            if (a_appointment.OriginName != "API" &&
                                ((newStatus.Flags ^ oldStatus.Flags) & (AUPStatusFlags.ConnectedToRemotePhone | AUPStatusFlags.ForcesUserInputOnConnectedPhone)) != 0)
                            {
                                throw new InvalidOperationException();
                            }
                        }
                        IntAppointment updatedAppointment = new IntAppointment(a_appointment);

                        // Data is pushed into the running state only when the updated appointment
                        // is the current one and active. Otherwise it is just stored.
                        if (m_actualAppointment != null && m_actualAppointment.AppointmentGuid == updatedAppointment.AppointmentGuid && updatedAppointment.Active)
                        {
                            // Trenne Appointment-Daten vor Anlegen in den InformationObjekten (SrvAppointmentDataFilter)
                            if (!FilterAppointmentData(m_userGuid, updatedAppointment.CreationUser, updatedAppointment))
                            {
                                throw new AUPAccessDeniedException(m_userGuid.ToString());
                            }

                            IEnumerator enumerator = updatedAppointment.GetDataEnumerator();
                            while (enumerator.MoveNext())
                            {
                                AUPAppointmentData data = enumerator.Current as AUPAppointmentData;
                                if (data != null)
                                {
                                    IAUPAppointmentData currentData = m_actualAppointment.GetData(data.Identifier);
                                    // Only entries that are missing from or differ from the
                                    // current appointment are acted on. Identifiers other than the
                                    // three named below are ignored here.
                                    if (currentData == null || !currentData.CompareContent(data))
                                    {
                                        switch (data.Identifier)
                                        {
                                            case "CompanyStatusText":
                                                {
                                                    // CompanyStatusText is written straight onto the
                                                    // current appointment, while CallForwarding and
                                                    // AgentState go through ActivateAppointmentData
                                                    // instead.
                                                    m_actualAppointment.SetData(data);
                                                    Log.Module.LOG_DEBUG(
                                                    "AUPUserPresence.UpdateAppointment", new ATFormatString(
                                                        "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), data.ToString()));
                                                    break;
                                                }
                                            case "CallForwarding":
                                            case "AgentState":
                                                {
                                                    ActivateAppointmentData(updatedAppointment.AppointmentGuid, updatedAppointment.CreationUser, data);
                                                    break;
                                                }
                                        }
                                    }
                                }
                            }
                        }

                        // Both the current-appointment path and the plain path end by passing the
                        // copy to UpdateAppointmentInternal.
                        UpdateAppointmentInternal(updatedAppointment);
                    }
                    else
                    {
                        // An unknown guid is an error here, unlike GetAppointment, which returns
                        // null for it.
                        throw new AUPNoObjectForThisGuidException(a_appointment.AppointmentGuid.ToString());
                    }
                }

                StartUpdateCycle();
            }
            catch (AUPNoObjectForThisGuidException)
            {
                // A missing guid, an access denial and the flag-change refusal propagate. All
                // other exceptions are logged and swallowed.
                throw;
            }
            catch (AUPAccessDeniedException)
            {
                throw;
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Module.LOG_ERROR(
                    "CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointment", new ATFormatString(
                    "{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), e.ToString()));
            }
        }

        #endregion

        #region privates
        private ATGuid m_userGuid = ATGuid.EmptyGuid();
        private string m_userName = string.Empty;
        /// <summary>
        /// Maps appointment guids to IntAppointment objects. Multi-step operations lock its
        /// SyncRoot.
        /// </summary>
        private Hashtable m_appointments = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Guarded by m_patternsLock rather than by a SyncRoot of its own.
        /// </summary>
        private OrderedDictionary m_patterns = new OrderedDictionary();
        private object m_patternsLock = new object();
        /// <summary>
        /// The appointment treated as current. Init may set it from a purged keep-alive
        /// appointment, and Deinit resets it to null.
        /// </summary>
        private IntAppointment m_actualAppointment;
        private IntAppointment m_nextAppointment;
        private Hashtable m_presenceInfoMap = Hashtable.Synchronized(new Hashtable());
        private AUPDataProcessor m_dataProcessor;
        /// <summary>
        /// Its values are KeepAlive objects, which AddAppointment checks for IsAutoSignedOn.
        /// </summary>
        private Hashtable m_keepAliveGuids = Hashtable.Synchronized(new Hashtable());
        private ATGuid m_userContainerGuid = ATGuid.EmptyGuid();
        private License.ATLicenseFeatureClient m_license;
        private bool m_workstationChangePending = false; // flag to determine if there is an update needed for the result workstation
        private readonly Dictionary<string, bool> m_workstationIDs = new Dictionary<string, bool>();         // Contains the different workstations
        private readonly object m_workstationIDLock = new object();
        private AUPDirectoryObject m_directoryObject;
        private object m_directoryObjectLock = new object();
        private AUPPolicy m_policy;
        private ATGuidCollection m_statusGuids = new ATGuidCollection();
        private ATGuid m_guidCurrentTemplate = ATGuid.EmptyGuid();
        // Skype.dll and other external modules manage telephony status
        private bool m_prioritizeSkypeTelephonyStatus = CheckPrioritizeSkypeTelephonyStatusFlag();

        // Ist der Benutzer bei der Initialisierung gelöscht worden
        private readonly bool m_initIsUserDeleted;
        /// <summary>
        /// Set only after Init succeeds, inside m_initLock.
        /// </summary>
        private bool m_initDone = false;
        private readonly object m_initLock = new object();

        /// <summary>
        /// Attempt limit for reading the directory object in the constructor.
        /// </summary>
        private const int ModifyDbRetryMaxCount = 30;
        private object m_csTemplate = new object();
        #endregion

    }
}
