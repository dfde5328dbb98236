/*
 * Helper routines for one user's presence object: finding patterns by status, removing signed-on
 * or signed-off appointments, running telephony data through the data processor inside a batch,
 * building the appointment details a given viewer may see, tracking keep-alive entries and
 * workstation activity, writing the appointment log text and releasing the user's data. Four
 * collections are shared between threads: m_appointments and m_keepAliveGuids are guarded by their
 * SyncRoot, m_patterns by m_patternsLock and m_workstationIDs by m_workstationIDLock. Every
 * workstation change raises m_workstationChangePending, which GetAndResetWorkstationChangePending
 * reads and clears in one step. Keep-alive removal can delete an appointment or set a logged-off
 * appointment, and it reports through an out flag whether an update cycle is needed.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text;


namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>
    /// This class holds all information for a user. This are the appointments, the patterns and
    /// the user guid. Every method must be synchronized, because it can be used by different threads
    /// simultaniously.
    /// </summary>
    public partial class AUPUserPresence : IAUPUserPresence
    {
        #region private methods

        /// <summary>
        /// checks if there is an appointment with the signed-on status
        /// </summary>
        private bool LoggedOnAppointmentExists
        {
            // Returns true at the first appointment whose status is the standard signed-on status,
            // whatever its validity period, so an expired or future signed-on appointment still
            // counts; an empty table gives false.
            get
            {
                lock(m_appointments.SyncRoot)
                {
                    ATGuid guid = IntUserPresenceServices.Instance.StdSignedOnStatusGuid;

                    foreach (IntAppointment appointment in m_appointments.Values)
                    {
                        if (appointment.StatusGuid == guid)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// This method tries to find an default pattern for a status guid.
        /// optionally we could also search just for a pattern with the given guid.
        /// That makes sense if we search for some special guid.
        /// </summary>
        /// <param name="a_appointmentStatusGuid">
        /// Status guid which is stored in the pattern.
        /// </param>
        /// <returns>
        /// Default pattern for this status guid.
        /// null if there isn't a default pattern for this status.
        /// </returns>
        private AUPAppointmentPattern FindDefaultPattern(ATGuid a_appointmentStatusGuid, bool a_getAdminIfNotFound = false)
        {
            // Holds the two possible results apart so that a default pattern always wins over an
            // admin pattern for the same status.
            AUPAppointmentPattern defaultPattern = null;
            AUPAppointmentPattern adminPattern = null;

            // Only the search runs under the pattern lock; the caller gets the result of Clone,
            // not the instance stored in m_patterns.
            lock(m_patternsLock)
            {
                // The first matching default pattern in the table's enumeration order is used, so
                // if several defaults share a status, which one is returned depends on that order.
                foreach (AUPAppointmentPattern pattern in m_patterns.Values)
                {
                    if (pattern.Default == true && pattern.StatusGuid == a_appointmentStatusGuid)
                    {
                        defaultPattern = pattern.Clone();
                        break;
                    }
                }

                // The admin fallback runs only when the caller asks for it and no default was
                // found. Example: status S has only an admin pattern; with a_getAdminIfNotFound
                // false the result is null, with true the admin pattern's clone is returned.
                if (defaultPattern == null && a_getAdminIfNotFound)
                {
                    foreach (AUPAppointmentPattern pattern in m_patterns.Values)
                    {
                        if (pattern.IsAdmin == true && pattern.StatusGuid == a_appointmentStatusGuid)
                        {
                            adminPattern = pattern.Clone();
                            break;
                        }
                    }
                }
            }

            // The choice between the two results is made after the lock is released, since both
            // are clones.
            if (defaultPattern != null)
            {
                return defaultPattern;
            }

            if (adminPattern != null)
            {
                return adminPattern;
            }

            return null;
        }

        /// <summary>
        /// This method tries to find an default pattern guid for a status guid.
        /// </summary>
        /// <param name="a_appointmentStatusGuid">
        /// Status guid which is stored in the pattern.
        /// </param>
        /// <returns>
        /// Default pattern for this status guid.
        /// null if there isn't a default pattern for this status.
        /// </returns>
        private ATGuid FindDefaultPatternGuid(ATGuid a_appointmentStatusGuid)
        {
            // Any exception during the lookup is logged and the method falls through to EmptyGuid,
            // so callers cannot tell "no pattern" from "failed".
            try
            {
                lock(m_patternsLock)
                {
                    // The away status is looked up as the pause status, so asking for the away
                    // default yields the pause default pattern; FindDefaultPattern does no such
                    // mapping.
                    if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
                    {
                        a_appointmentStatusGuid = IntUserPresenceServices.Instance.StdPauseStatusGuid;
                    }

                    // Enumerating DictionaryEntry items lets a null or non-pattern value be logged
                    // with its key and skipped, instead of ending the search.
                    foreach (DictionaryEntry de in m_patterns)
                    {
                        IntAppointmentPattern pattern = de.Value as IntAppointmentPattern;
                        if (pattern == null)
                        {
                            Log.Module.LOG_WARNING("CALBEREL.Atlas.UserPresence.AUPUserPresence.FindDefaultPatternGuid",
                                new ATFormatString("{0}\r\nPattern for GUID {1} is null", ResX.Ids_UserNameText(m_userName),
                                    de.Key.ToString()));
                        }
                        else if (pattern.Default == true && pattern.StatusGuid == a_appointmentStatusGuid)
                        {
                            return pattern.AppointmentPatternGuid;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.FindDefaultPatternGuid", ex);
            }

            // EmptyGuid stands for not found as well as for a logged error.
            return ATGuid.EmptyGuid();
        }

        /// <summary>
        /// This method tries to find an admin pattern guid for a given admin pattern guid.
        /// </summary>
        /// <param name="a_adminPatternGuid">
        /// Admin pattern guid which is stored in the pattern.
        /// </param>
        /// <returns>
        /// Pattern guid for this admin pattern guid.
        /// EmptyGuid if there isn't a pattern for this admin pattern guid.
        /// </returns>
        private ATGuid FindAdminPatternGuid(ATGuid a_adminPatternGuid)
        {
            // Maps an admin pattern guid to the guid of the user's pattern that refers to it; the
            // first pattern with a matching AdminPatternGuid wins, whether it is a default or not.
            lock(m_patternsLock)
            {
                foreach (IntAppointmentPattern pattern in m_patterns.Values)
                {
                    if (pattern.AdminPatternGuid == a_adminPatternGuid)
                    {
                        return pattern.AppointmentPatternGuid;
                    }
                }
            }

            // EmptyGuid is returned when no stored pattern refers to the given admin pattern.
            return ATGuid.EmptyGuid();
        }                

        /// <summary>
        /// Removes all appointments with the signed-off status from the hashtable m_appointments.
        /// </summary>
        /// <seealso cref="DeleteSignedOnAppointment"/>
        private void DeleteSignedOffAppointment()
        {
            // Errors are logged with the user name and not rethrown, so a failed cleanup leaves
            // the remaining appointments in place.
            try
            {
                lock(m_appointments.SyncRoot)
                {
                    ATGuid signedOffStatusGuid = IntUserPresenceServices.Instance.StdSignedOffStatusGuid;
                    // The guids are gathered first and deleted in a second loop, so the
                    // enumeration over m_appointments.Values is not disturbed by the removals.
                    ATGuidCollection guids = new ATGuidCollection();

                    foreach (IntAppointment appointment in m_appointments.Values)
                    {
                        if (appointment.StatusGuid == signedOffStatusGuid)
                        {
                            guids.Add(appointment.AppointmentGuid);
                        }
                    }

                    // Deletion runs while the appointments lock is still held, so no other thread
                    // sees a partly cleaned table.
                    for (int i = 0; i < guids.Count; i++)
                    {
                        DeleteAppointmentInternal(guids[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteSignedOffAppointment",
                    new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }
        }

        /// <summary>
        /// Clears the workstations and removes all currently valid appointments with the
        /// signed-on status from the hashtable m_appointments.
        /// </summary>
        /// <seealso cref="DeleteSignedOffAppointment"/>
        private void DeleteSignedOnAppointment()
        {
            try
            {
                // The workstation list is cleared before the appointments lock is taken;
                // ClearWorkstations uses only the workstation lock.
                ClearWorkstations();

                lock(m_appointments.SyncRoot)
                {
                    ATGuid signedOnStatusGuid = IntUserPresenceServices.Instance.StdSignedOnStatusGuid;
                    ATGuidCollection guids = new ATGuidCollection();

                    // One UTC instant is taken so every appointment is tested against the same
                    // moment.
                    DateTime now = DateTime.UtcNow;
                    foreach (IntAppointment appointment in m_appointments.Values)
                    {
                        // Only signed-on appointments valid now are removed; one scheduled for
                        // later or already expired stays in the table.
                        if (appointment.StatusGuid == signedOnStatusGuid &&
                            appointment.ValidityPeriod.IsDateIncluded(now))
                        {
                            guids.Add(appointment.AppointmentGuid);
                        }
                    }

                    // As in DeleteSignedOffAppointment, deletion happens after the enumeration has
                    // finished.
                    for (int i = 0; i < guids.Count; i++)
                    {
                        DeleteAppointmentInternal(guids[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteSignedOnAppointment",
                    new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }
        }
               
        /// <summary>
        /// Activates the telephony services for the data of the actual appointment.
        /// </summary>
        /// <param name="a_appGuid">The appointment guid of to activated appointment.</param>
        private void ActivateAppointmentData(ATGuid a_appGuid, ATGuid a_creatorGuid,
            AUPAppointmentData a_data)
        {
            // The batch is opened before the try and closed in finally, so every StartBatch is
            // paired with FinishBatch, including the early return for null or inactive data.
            Telephony.StartBatch(UserGuid);
            try
            {
                // Check data
                if (a_data == null || !a_data.Active)
                {
                    return;
                }

                // Activation carries the appointment guid and the creator guid along with the data
                // to the data processor.
                m_dataProcessor.ProcessData(new AUPDataInfo(AUPDataInfo.Action.Activate,
                    a_appGuid, a_creatorGuid, a_data));
            }
            catch (Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.ActivateAppointmentData", ex);
            }
            finally
            {
                Telephony.FinishBatch(UserGuid);
            }

            return;
        }

        /// <summary>
        /// Rollback the telephony data for the appointment.
        /// </summary>
        /// <param name="a_appGuid">The appointment to rollback.</param>
        private void RollbackAppointmentData(ATGuid a_appGuid, IEnumerator a_dataEnum, ATGuid a_statusGuid)
        {
            // The batch is closed in finally, so it ends even when the enumerator throws.
            Telephony.StartBatch(UserGuid);
            try
            {
                // Reset starts the enumeration from the first item even if the caller already
                // advanced the enumerator.
                a_dataEnum.Reset();
                while (a_dataEnum.MoveNext())
                {
                    AUPAppointmentData data = (AUPAppointmentData) a_dataEnum.Current;

                    AUPDataInfo.Action rollbackAction;
                    // Only CallForwarding and AgentState items are rolled back; items with any
                    // other identifier are passed over without action.
                    switch (data.Identifier)
                    {
                        case "CallForwarding":
                        case "AgentState":
                            rollbackAction = AUPDataInfo.Action.Rollback;
                            // A rollback becomes RollbackNoAction only for a configuration change
                            // while the status given is the standard signed-off status, and only
                            // if the matching bit of DataRollbackFlags is set: 1 for
                            // CallForwarding, 2 for AgentState. Example: flags 2 at sign-off gives
                            // Rollback for CallForwarding and RollbackNoAction for AgentState;
                            // flags 3 gives RollbackNoAction for both.
                            if (AUPAppointmentData.GetActionType(data) == AUPActionType.ConfigurationChange &&
                                IntUserPresenceServices.Instance.StdSignedOffStatusGuid == a_statusGuid)
                            {
                                if (data.Identifier == "CallForwarding")
                                {
                                    if ((IntUserPresenceServices.Instance.DataRollbackFlags & 1L) != 0L)
                                    {
                                        rollbackAction = AUPDataInfo.Action.RollbackNoAction;
                                    }
                                }
                                else if ((IntUserPresenceServices.Instance.DataRollbackFlags & 2L) != 0L)
                                {
                                    rollbackAction = AUPDataInfo.Action.RollbackNoAction;
                                }
                            }
                            // The inner try logs a failure for one item and lets the loop go on
                            // with the next item.
                            try
                            {
                                // Rollback is sent with an empty creator guid, unlike activation,
                                // which passes the creator.
                                m_dataProcessor.ProcessData(new AUPDataInfo(rollbackAction, a_appGuid, 
                                    ATGuid.EmptyGuid(), data));
                            }
                            catch (Exception ex)
                            {
                                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.RollbackAppointmentData", ex);
                            }
                            break;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                Telephony.FinishBatch(UserGuid);
            }

            return;
        }

        /// <summary>
        /// This method creates the appointment info object. This is used to send appointment changes over fox and to save the last appointment in database.
        /// </summary>
        /// <param name="a_appointment">The appointment to create the appointment info from.</param>
        /// <returns>The appointment info.</returns>
        private AUPAppointmentInfo CreateAppointmentInfo(AUPAppointment a_appointment, string a_language)
        {
            // A null appointment yields null without logging.
            if(a_appointment == null)
            {
                return null;
            }

            try
            {
                // An unknown status guid raises an exception that the method's own catch logs, so
                // the result is null.
                AUPAppointmentStatus status = IntUserPresenceServices.Instance.GetAppointmentStatus(a_appointment.StatusGuid);
                if(status == null)
                {
                    throw new AUPNoObjectForThisGuidException(a_appointment.StatusGuid.ToString());
                }

                Hashtable appointmentInfo = new Hashtable();
                // Only public confidentiality counts as not confidential; this flag is what each
                // MayShow check below receives.
                bool isNotConfidential = (a_appointment.Confidentiality == AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PUBLIC);

                // Set the appointment infos...
                AUPAppointmentStatus statusToUse = null;

                // The block check compares the calling client's identity with this presence's
                // user; a blocked viewer gets only the blocked text and no status fields.
                bool isBlocked = IntUserPresenceServices.Instance.IsContactBlocked(
                                    ATAuthenticationServices.ClientIdentity.UserGuid,
                                    m_userGuid);

                if(!isBlocked)
                {
                    if(MayShowAppointmentTeamTextInfo(true))
                    {
                        string teamStatusText = string.Empty;
                        // Appointments whose origin is Outlook, Notes or Office365 show their team
                        // text only to the owner, or when ShowAppointmentsSubject is set; in both
                        // cases the appointment must also be public and the text data enabled.
                        bool isOtherUserAndConfidential = a_appointment.OriginName == "Outlook" ||
                            a_appointment.OriginName == "Notes" ||
                            a_appointment.OriginName == "Office365";

                        if (ATAuthenticationServices.ClientIdentity.UserGuid == m_userGuid ||
                            ShowAppointmentsSubject ||
                            !isOtherUserAndConfidential
                            )
                        {
                            if (isNotConfidential &&
                                a_appointment.GetData("TeamStatusText") != null &&
                                a_appointment.GetData("TeamStatusText").Enabled)
                            {
                                teamStatusText = a_appointment.GetData("TeamStatusText").Value;
                            }
                        }
                        // An empty or whitespace team text is replaced by the pattern name.
                        if (string.IsNullOrWhiteSpace(teamStatusText))
                        {
                            // Show pattern name instead of status text.
                            teamStatusText = a_appointment.PatternName;
                        }

                        if (! String.IsNullOrEmpty(a_language))
                        {
                            // Localization is keyed by the status guid and the text chosen so far;
                            // with no language given the text is used as it is.
                            teamStatusText = IntUserPresenceServices.Instance.GetLocalizedProfileName(status.StatusGuid, teamStatusText, a_language);
                        }

                        // A text that is still empty after localization is left out, so the
                        // profile-name branch below can still fill the key.
                        if (!string.IsNullOrWhiteSpace(teamStatusText))
                        {
                            appointmentInfo.Add("APPOINTMENT_TEXT_TEAM", teamStatusText);
                        }

                    }
                    // The ContainsKey check keeps the profile name from replacing a team text and
                    // keeps Hashtable.Add from throwing on a duplicate key.
                    if(MayShowAppointmentProfileNameInfo(isNotConfidential) && !appointmentInfo.ContainsKey("APPOINTMENT_TEXT_TEAM"))
                    {
                        string profileName = a_appointment.PatternName;

                        if (!String.IsNullOrEmpty(a_language))
                        {
                            profileName = IntUserPresenceServices.Instance.GetLocalizedProfileName(status.StatusGuid, profileName, a_language);
                        }

                        if (!string.IsNullOrWhiteSpace(profileName))
                        {
                            appointmentInfo.Add("APPOINTMENT_TEXT_TEAM", profileName);
                        }
                    }
                    // The company text is added even when it is empty, unlike the team text, so
                    // the key's presence shows the viewer may see it.
                    if(MayShowAppointmentCompanyTextInfo(isNotConfidential))
                    {
                        string companyStatusText = string.Empty;
                        if(a_appointment.GetData("CompanyStatusText") != null &&
                           a_appointment.GetData("CompanyStatusText").Enabled)
                        {
                            companyStatusText = a_appointment.GetData("CompanyStatusText").Value;
                        }

                        appointmentInfo.Add("APPOINTMENT_TEXT_COMPANY", companyStatusText);                    
                    }
                    if(MayShowAppointmentPeriodInfo(isNotConfidential))
                    {
                        IAUPPeriod period = a_appointment.ValidityPeriod;
                        bool writePeriod = false;
                        // Any status other than signed-on writes its period as stored. Signed-on
                        // writes a period only when its end is bounded, with the start replaced by
                        // DateTime.MinValue so that only the end is passed on. Example: signed-on
                        // until 17:00 gives (MinValue, 17:00); signed-on with no end gives no
                        // APPOINTMENT_PERIOD key.
                        if (status.StatusGuid != IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
                        {
                            writePeriod = true;
                        }
                        else if (a_appointment.ValidityPeriod.EndTime != DateTime.MaxValue)
                        {
                            writePeriod = true;
                            period = new AUPPeriod(DateTime.MinValue, period.EndTime);
                        }

                        if (writePeriod)
                        {
                            appointmentInfo.Add("APPOINTMENT_PERIOD", period);
                        }
                    }
                    if(MayShowAppointmentCreatorInfo(isNotConfidential))
                    {
                        appointmentInfo.Add("APPOINTMENT_CREATOR_GUID", a_appointment.CreationUser);
                    }
                    // The status shown is chosen in this order of permission: full status, then
                    // team status, then common status. Team and common fall back to the user's own
                    // status when no mapped guid is set; if no level is allowed, statusToUse stays
                    // null.
                    if(MayShowAppointmentAllStatusInfo(isNotConfidential))
                    {
                        statusToUse = status;
                    }
                    else if(MayShowAppointmentTeamStatusInfo(isNotConfidential))
                    {
                        if(!status.TeamStatusGuid.IsEmptyGuid)
                        {
                            // If the team status cannot be found, statusToUse becomes null and the
                            // STATUS_ keys are left out by the check below.
                            statusToUse = IntUserPresenceServices.Instance.GetAppointmentStatus(status.TeamStatusGuid);
                        }
                        else
                        {
                            statusToUse = status;
                        }
                    }
                    else if(MayShowAppointmentCommonStatusInfo(isNotConfidential))
                    {
                        if(!status.CommonStatusGuid.IsEmptyGuid)
                        {
                            statusToUse = IntUserPresenceServices.Instance.GetAppointmentStatus(status.CommonStatusGuid);
                        }
                        else
                        {
                            statusToUse = status;
                        }
                    }
                }
                else
                {
                    appointmentInfo.Add("APPOINTMENT_TEXT_TEAM", ResX.Ids_BlockedText);
                }
                
                // The four status keys are always written together or not at all.
                if(statusToUse != null)
                {
                    appointmentInfo.Add("STATUS_GUID", statusToUse.StatusGuid);
                    appointmentInfo.Add("STATUS_NAME", statusToUse.GetName(a_language));
                    appointmentInfo.Add("STATUS_ICONID", statusToUse.IconId);
                    appointmentInfo.Add("STATUS_FLAGS", statusToUse.Flags);
                }

                // The modification date is added only when some detail was allowed; an empty table
                // means the viewer may see nothing, which is logged at debug level and answered
                // with null. A blocked viewer always has the blocked text, so that case never
                // returns null here.
                if (appointmentInfo.Count > 0)
                {
                    appointmentInfo.Add("modificationDateUTC", a_appointment.ModificationDateUTC);
                }
                else
                {
                    Log.Module.LOG_DEBUG("AUPUserPresence.CreateAppointmentInfo", ResX.Ids_AUPAppointmentInfoDeniedException(m_userName));
                    return null;
                }

                // The date is read back from the table just filled, so the info object and its
                // date field agree.
                AUPAppointmentInfo result = new AUPAppointmentInfo(appointmentInfo, (DateTime)appointmentInfo["modificationDateUTC"], a_language);

                return result;
            }
            catch(Exception ex)
            {
                // Any failure, including an unknown status, is logged with the user name, and the
                // method ends with null.
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.CreateAppointmentInfo", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }

            return null;
        }

        /// <summary>
        /// This method checks if the given guid is used in the configuration.
        /// </summary>
        /// <param name="a_guid">Guid to check</param>
        /// <returns>True the guid is used, otherwise false.</returns>
        private bool IsUsedInConfig(ATGuid a_guid)
        {
            // Returns true when the guid equals any of the four default patterns of the user
            // configuration: away, groupware, signed-off or signed-on.
            AUPUserConfig userConf = UserConfig;

            if (a_guid == userConf.AwayDefaultPattern || a_guid == userConf.GroupWareDefaultPattern ||
                    a_guid == userConf.SignedOffDefaultPattern || a_guid == userConf.SignedOnDefaultPattern)
            {
                return true; 
            }

            return false;
        }

        /// <summary>
        /// Returns whether the keep-alive guid is known; the out flag is true only when the entry
        /// was still live and has been touched. With keep-alive disabled both are false.
        /// </summary>
        internal bool TouchKeepAlive(ATGuid a_keepAliveGuid, out bool a_keepAliveProlonged)
        {
            bool found = false;
            a_keepAliveProlonged = false;

            if (!IntUserPresenceServices.Instance.KeepAliveInfo.Enabled)
            {
                return found;
            }

            // The lock is taken again inside RemoveKeepAlive on the same thread, which a Monitor
            // lock allows.
            lock(m_keepAliveGuids.SyncRoot)
            {
                if (m_keepAliveGuids.Contains(a_keepAliveGuid))
                {
                    found = true;

                    KeepAlive keepAlive = m_keepAliveGuids[a_keepAliveGuid] as KeepAlive;
                    if (keepAlive != null && !keepAlive.IsExpired)
                    {
                        keepAlive.Touch();
                        a_keepAliveProlonged = true;
                    }
                    else
                    {
                        // A known but expired or unusable entry is removed as a timeout; found
                        // stays true while prolonged stays false, and the update-cycle flag from
                        // the removal is discarded here.
                        bool dummy;
                        RemoveKeepAlive(a_keepAliveGuid, true, out dummy);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Returns true only when the keep-alive entry existed. The out flag tells the caller to
        /// start an update cycle after an appointment was deleted or a logged-off appointment was
        /// set.
        /// </summary>
        internal bool RemoveKeepAlive(ATGuid a_keepAliveGuid, bool a_bTimeoutAction, out bool a_doStartUpdateCycle, string a_workstation = "")
        {
            a_doStartUpdateCycle = false;

            if(!IntUserPresenceServices.Instance.KeepAliveInfo.Enabled)
            {
                return false;
            }

            // The workstation is removed even when the keep-alive guid is unknown;
            // RemoveWorkstation starts its own update cycle, and a change also raises the out
            // flag.
            if (RemoveWorkstation(a_workstation, true))
            {
                a_doStartUpdateCycle = true;
            }

            lock(m_keepAliveGuids.SyncRoot)
            {
                if(m_keepAliveGuids.Contains(a_keepAliveGuid))
                {
                    KeepAlive keepAlive = m_keepAliveGuids[a_keepAliveGuid] as KeepAlive;
                    // The entry is removed before the checks below, so the scan for other
                    // auto-signed-on entries does not see it.
                    m_keepAliveGuids.Remove(a_keepAliveGuid);

                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.RemoveKeepAlive",
                        new ATFormatString("user = {0}, keepAliveGuid = {1}, IsAutoSignedOn = {2}, Time = {3}, TimeoutAction = {4}, Workstation = {5}",
                            ResX.Ids_UserNameText(m_userName), a_keepAliveGuid.ToString(), keepAlive.IsAutoSignedOn.ToString(),
                            DateTime.UtcNow.TimeOfDay.ToString(), a_bTimeoutAction.ToString(), a_workstation));

                    // An entry that is not auto-signed-on belongs to an appointment created for
                    // it, as in AddNotAutoSignedOff, and that appointment is deleted whether or
                    // not this is a timeout.
                    if (! keepAlive.IsAutoSignedOn)
                    {
                        // remove appointment and jump to loggin-off (for CTI user clients)
                        DeleteAppointmentInternal(keepAlive.AppointmentGuid);
                        a_doStartUpdateCycle = true;
                    }
                    else if(a_bTimeoutAction)
                    {
                        // An auto-signed-on entry leads to a log-off only on timeout, only when no
                        // other auto-signed-on entry remains, only when automatic sign-off is
                        // enabled and only when no logged-off appointment exists yet. Example:
                        // entries A and B are both auto-signed-on; A times out and B keeps the
                        // user on; when B then times out, the logged-off appointment is set.
                        bool performLogOff = true;
                        foreach (KeepAlive anotherKeepAlive in m_keepAliveGuids.Values)
                        {
                            if (anotherKeepAlive.IsAutoSignedOn)
                            {
                                performLogOff = false;
                                break;
                            }
                        }

                        if (performLogOff && m_directoryObject.SignedOffAutoEnabled && ! LoggedOffAppointmentExists)
                        {
                            SetLoggedOffAppointment();
                            a_doStartUpdateCycle = true;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// A null or whitespace name changes nothing and returns false; Remove is true only when
        /// the name was in the list.
        /// </summary>
        internal bool RemoveWorkstation(string a_workstation, bool a_doStartUpdateCylce = true)
        {
            bool update = false;

            if(!string.IsNullOrWhiteSpace(a_workstation))
            {
                lock(m_workstationIDLock)
                {
                    update = m_workstationIDs.Remove(a_workstation);
                    if(update)
                    {
                        m_workstationChangePending = true;
                    }
                }
            }
            // The update cycle is started after the workstation lock is released, and only on a
            // real change.
            if (update && a_doStartUpdateCylce)
            {
                StartUpdateCycle();
            }
            return update;
        }

        /// <summary>
        /// Because of the Conditional attribute, calls to this method and their argument evaluation
        /// are left out of builds without the DEBUG symbol; CallerMemberName fills in the calling
        /// member.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void WorkstationTrace([System.Runtime.CompilerServices.CallerMemberName] string a_caller = "")
        {
            // The trace text is built under the workstation lock so the active flag, the pending
            // flag and the entries come from one state.
            lock(m_workstationIDLock)
            {
                string trace = string.Format("WorkstationTrace({0}, {1}): active={2}, pending={3}, ",
                    m_userName, a_caller, m_workstationIDs.Values.Any(val => val), m_workstationChangePending);
                foreach (var item in m_workstationIDs)
                {
                    trace += string.Format("{0}={1}, ", item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Clears the list of workstations.
        /// </summary>
        private void ClearWorkstations()
        {
            // The pending flag is raised only when there was something to clear, so clearing an
            // empty list is not reported as a change.
            lock(m_workstationIDLock)
            {
                if (m_workstationIDs.Count > 0)
                {
                    m_workstationIDs.Clear();
                    m_workstationChangePending = true;
                }
            }
        }

        /// <summary>
        /// Adds the provided workstation name to the list, setting the activity
        /// state of the added workstation. Will overwrite existing values
        /// or add new ones, if needed.
        /// </summary>
        private bool AddWorkstation(string a_workstation, bool a_active, out bool a_hasActiveWorkstation)
        {
            // Example: with {"PC1": false}, AddWorkstation("PC1", true) stores true and returns
            // true with an active workstation; the same call again returns false because nothing
            // changed.
            bool update = false;

            lock(m_workstationIDLock)
            {
                // A null or empty name is ignored, yet the out flag is still computed from the
                // current entries.
                if (!string.IsNullOrEmpty(a_workstation) &&
                    (!m_workstationIDs.ContainsKey(a_workstation) || m_workstationIDs[a_workstation] != a_active))
                {
                    m_workstationIDs[a_workstation] = a_active;
                    m_workstationChangePending = true;
                    update = true;
                }

                // The active state is computed under the same lock as the change, so it matches
                // the state just written.
                a_hasActiveWorkstation = m_workstationIDs.Values.Any(val => val);
            }

            return update;
        }

        /// <summary>
        /// Sets the activity state for the given workstation name in the list.
        /// </summary>
        private bool SetWorkstation(string a_workstation, bool a_Active, out bool a_hasActiveWorkstation)
        {
            // Unlike AddWorkstation, this changes only names already in the list; an unknown name
            // returns false and adds nothing.
            bool update = false;

            lock(m_workstationIDLock)
            {
                if (!string.IsNullOrEmpty(a_workstation) && m_workstationIDs.ContainsKey(a_workstation) &&
                    m_workstationIDs[a_workstation] != a_Active)
                {
                    m_workstationIDs[a_workstation] = a_Active;
                    m_workstationChangePending = true;
                    update = true;
                }

                a_hasActiveWorkstation = m_workstationIDs.Values.Any(val => val);
            }

            return update;
        }

        /// <summary>
        /// Sets the activity state of all provided workstation names to the same
        /// value.
        /// </summary>
        private bool SetWorkstationAll(bool a_active)
        {
            // Returns true if at least one entry changed; an empty list or entries already in the
            // requested state give false and leave the pending flag alone.
            bool update = false;

            lock(m_workstationIDLock)
            {
                // Need to create a temporary list to avoid exception while
                // modifying entries of a collection while iterating over it.
                foreach (string workstation in m_workstationIDs.Keys.ToList())
                {
                    if (m_workstationIDs[workstation] != a_active)
                    {
                        m_workstationIDs[workstation] = a_active;
                        m_workstationChangePending = true;
                        update = true;
                    }
                }
            }

            return update;
        }

        /// <summary>
        /// Reading and clearing under one lock ensures a change flagged by another thread between
        /// the read and the reset is not lost.
        /// </summary>
        private bool GetAndResetWorkstationChangePending()
        {
            lock(m_workstationIDLock)
            {
                bool result = m_workstationChangePending;
                m_workstationChangePending = false;
                return result;
            }
        }        

        /// <summary>
        /// Returns true when any removal asked for an update cycle; the cycle is not started here,
        /// so starting it is up to the caller.
        /// </summary>
        internal bool DeleteExpiredKeepAlive()
        {
            bool result = false;

            if (!IntUserPresenceServices.Instance.KeepAliveInfo.Enabled)
            {
                return result;
            }

            lock(m_keepAliveGuids.SyncRoot)
            {
                // An empty table returns at once, without building a delete list.
                if (m_keepAliveGuids.Count == 0)
                {
                    return result;
                }

                // Expired guids are collected first because RemoveKeepAlive removes entries from
                // the table being enumerated.
                ATGuidCollection deleteList = new ATGuidCollection();
                foreach (KeepAlive keepAlive in m_keepAliveGuids.Values)
                {
                    if (keepAlive.IsExpired)
                    {
                        deleteList.Add(keepAlive.Guid);
                    }
                }

                for (int i = 0; i < deleteList.Count; i++)
                {
                    bool doStartUpdateCycle;
                    // Each expired entry is removed as a timeout, so auto-signed-on entries may
                    // lead to the logged-off appointment.
                    RemoveKeepAlive(deleteList[i], true, out doStartUpdateCycle);
                    if (doStartUpdateCycle)
                    {
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a keep-alive that is not auto-signed-on for the given appointment and returns
        /// its new guid, or EmptyGuid when keep-alive is disabled or creation failed.
        /// </summary>
        private ATGuid AddNotAutoSignedOff(ATGuid a_appointmentGuid, ref TimeSpan a_liveTime)
        {
            ATGuid result = ATGuid.EmptyGuid();

            if(!IntUserPresenceServices.Instance.KeepAliveInfo.Enabled)
            {
                return result;
            }

            Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.AddNotAutoSignedOff", $"AddNotAutoSignedOff for user {ResX.Ids_UserNameText(m_userName)}");

            try
            {               

                // A lifetime under one minute or over sixty minutes is replaced by the configured
                // default, and the ref parameter tells the caller which value was used. Example:
                // 30 seconds or 90 minutes become the default, while 5 minutes is kept.
                if (a_liveTime.CompareTo(TimeSpan.FromMinutes(1)) < 0 || 
                    a_liveTime.CompareTo(TimeSpan.FromMinutes(60)) > 0)
                {
                    //Validity out of bounds. Using default.
                    a_liveTime = IntUserPresenceServices.Instance.KeepAliveInfo.LifeTime;
                }

                KeepAlive keepAlive = new KeepAlive(a_liveTime);
                // Marking the entry as not auto-signed-on is what makes RemoveKeepAlive delete
                // this appointment when the entry goes away.
                keepAlive.AppointmentGuid = a_appointmentGuid;
                keepAlive.IsAutoSignedOn = false;
                m_keepAliveGuids.Add(keepAlive.Guid, keepAlive);
                result = keepAlive.Guid;

                // The appointment is flagged as having a keep-alive only after the entry has been
                // stored.
                SetKeepAliveFlag(a_appointmentGuid, true);
            }
            catch(Exception ex)
            {
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.AddNotAutoSignedOff", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }

            return result;
        }

        /// <summary>
        /// Builds the log text for a switch from a_oldAppointment to a_newAppointment: a header,
        /// the new appointment's fields, its data items, the changes made and a dump of the old
        /// appointment. A null new appointment gives an empty string.
        /// </summary>
        private string CreateLogEntry(AUPAppointment a_newAppointment, AUPAppointment a_oldAppointment)
        {
            if(a_newAppointment == null)
            {
                return string.Empty;
            }

            try
            {
                ATGuid creatorGuid = Services.GetCurrentUserGuid(ATGuid.EmptyGuid());

                StringBuilder sb = new StringBuilder();
                sb.Append(ResX.Ids_NewAppointmentText(a_newAppointment.PatternName) + " ");
                sb.Append(ResX.Ids_NewAppointmentTextOwner(m_userName) + "\r\n");

                // The period line appears only when the validity period is an AUPPeriod; it is
                // formatted with the "de" language code, and an empty display text for an
                // unlimited period is replaced by the unlimited text.
                if(a_newAppointment.ValidityPeriod is AUPPeriod validityPeriod)
                {
                    var localizedDateStr = AUPPeriodHelper.GetValidityPeriodDisplayTime(validityPeriod, "de");
                    if (string.IsNullOrWhiteSpace(localizedDateStr) && validityPeriod.IsUnlimited)
                    {
                        localizedDateStr = ResX.Ids_PresenceDurationUnlimited;
                    }

                    sb.AppendFormat("Period: {0}\r\n", localizedDateStr);
                }

                sb.AppendFormat("FirstTimeActive: {0}\r\n", a_newAppointment.FirstTimeActive);
                sb.AppendFormat("Keepalive: {0}\r\n", a_newAppointment.HasKeepAlive);
                sb.AppendFormat("AppointmentGuid: {0}\r\n", a_newAppointment.AppointmentGuid);
                sb.AppendFormat("OwnerGuid: {0}\r\n", a_newAppointment.OwnerGuid);
                sb.AppendFormat("Organizer: {0}\r\n", a_newAppointment.Organizer ?? "null");
                sb.AppendFormat("Location: {0}\r\n", a_newAppointment.Location ?? "null");

                // A creator line is added only when a current user is known and differs from the
                // owner.
                if(!creatorGuid.IsEmptyGuid && creatorGuid != a_newAppointment.OwnerGuid)
                {
                    sb.Append(ResX.Ids_NewAppointmentTextCreator(creatorGuid.ToString()) + "\r\n");
                }

                sb.Append("\r\n" + ResX.Ids_NewAppointmentTextData + "\r\n");

                // The data section lists five identifiers in a fixed order, each either as its own
                // text or as the matching "is empty" text.
                IAUPAppointmentData data = a_newAppointment.GetData("CompanyStatusText");
                if (data != null)
                {
                    sb.Append(data.ToString() + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_CompanyStatusTextIsEmpty + "\r\n");
                }

                data = a_newAppointment.GetData("TeamStatusText");
                if(data != null)
                {
                    sb.Append(data.ToString() + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_TeamStatusTextIsEmpty + "\r\n");
                }

                data = a_newAppointment.GetData("CallForwarding");
                if(data != null)
                {
                    sb.Append(data.ToString() + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_CallForwardingIsEmpty + "\r\n");
                }

                data = a_newAppointment.GetData("AgentState");
                if(data != null)
                {
                    sb.Append(data.ToString() + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_AgentStateIsEmpty + "\r\n");
                }

                data = a_newAppointment.GetData("SetupConference");
                if (data != null)
                {
                    sb.Append(data.ToString() + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_SetupConferenceIsEmpty + "\r\n");
                }

                // In the changes section the company text prefers the old value, while the team
                // text prefers the new value and treats an empty Value like a missing item.
                sb.Append("\r\n" + ResX.Ids_NewAppointmentChangesMade + "\r\n");
                IAUPAppointmentData newCompanyStatusText = a_newAppointment.GetData("CompanyStatusText");
                IAUPAppointmentData oldCompanyStatusText = null;
                if(a_oldAppointment != null)
                {
                    oldCompanyStatusText = a_oldAppointment.GetData("CompanyStatusText");
                }
                if(oldCompanyStatusText != null)
                {
                    sb.Append(oldCompanyStatusText.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason1 + "\r\n");
                }
                else if(newCompanyStatusText != null)
                {
                    sb.Append(newCompanyStatusText.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason2 + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_CompanyStatusTextIsEmpty + "; " + ResX.Ids_NewAppointmentChangesMadeReason3 + "\r\n");
                }

                IAUPAppointmentData newTeamStatusText = a_newAppointment.GetData("TeamStatusText");
                IAUPAppointmentData oldTeamStatusText = null;
                if(a_oldAppointment != null)
                {
                    oldTeamStatusText = a_oldAppointment.GetData("TeamStatusText");
                }
                if(newTeamStatusText != null && newTeamStatusText.Value != string.Empty)
                {
                    sb.Append(newTeamStatusText.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason4 + "\r\n");
                }
                else if(oldTeamStatusText != null && oldTeamStatusText.Value != string.Empty)
                {
                    sb.Append(oldTeamStatusText.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason5 + "\r\n");
                }
                else
                {
                    sb.Append(ResX.Ids_TeamStatusTextIsEmpty + "; " + ResX.Ids_NewAppointmentChangesMadeReason3 + "\r\n");
                }

                IAUPAppointmentData newCallForwarding = a_newAppointment.GetData("CallForwarding");
                IAUPAppointmentData oldCallForwarding = null;
                if(a_oldAppointment != null)
                {
                    oldCallForwarding = a_oldAppointment.GetData("CallForwarding");
                }
                // Call forwarding and agent state can list both values: the old one when enabled,
                // non-empty and not "no_change", and the new one under the same conditions but
                // only on the appointment's first activation.
                if(oldCallForwarding != null && oldCallForwarding.Enabled && oldCallForwarding.Value != string.Empty && oldCallForwarding.Value != "no_change")
                {
                    sb.Append(oldCallForwarding.ToString() + "; "  + ResX.Ids_NewAppointmentChangesMadeReason6 + "\r\n");
                }
                if (newCallForwarding != null && newCallForwarding.Enabled && 
                    newCallForwarding.Value != string.Empty && newCallForwarding.Value != "no_change" &&
                    a_newAppointment.FirstTimeActive)
                {
                    sb.Append(newCallForwarding.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason7 + "\r\n");
                }

                IAUPAppointmentData newAgentState = a_newAppointment.GetData("AgentState");
                IAUPAppointmentData oldAgentState = null;
                if(a_oldAppointment != null)
                {
                    oldAgentState = a_oldAppointment.GetData("AgentState");
                }
                if(oldAgentState != null && oldAgentState.Enabled && oldAgentState.Value != string.Empty && oldAgentState.Value != "no_change")
                {
                    sb.Append(oldAgentState.ToString() + "; "  + ResX.Ids_NewAppointmentChangesMadeReason6 + "\r\n");
                }
                if(newAgentState != null && newAgentState.Enabled && 
                   newAgentState.Value != string.Empty && newAgentState.Value != "no_change" &&
                   a_newAppointment.FirstTimeActive)
                {
                    sb.Append(newAgentState.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason7 + "\r\n");
                }
                // Conference setup lists only the new value, and only on first activation.
                IAUPAppointmentData newSetupConferene = a_newAppointment.GetData("SetupConference");
                if (newSetupConferene != null && newSetupConferene.Enabled &&
                    !string.IsNullOrEmpty(newSetupConferene.Value) &&
                    a_newAppointment.FirstTimeActive)
                {
                    sb.Append(newSetupConferene.ToString() + "; " + ResX.Ids_NewAppointmentChangesMadeReason7 + "\r\n");
                }

                // The old appointment is written out in full at the end, or the word null when
                // there is none.
                sb.AppendFormat("Current appointment:\r\n{0}", a_oldAppointment == null ? "null" : a_oldAppointment.ToString(m_userName, false));
                return sb.ToString();
            }
            catch(Exception ex)
            {
                // Any failure is logged with the user name and an empty log text is returned.
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.CreateLogEntry", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts an update cycle when there is no current appointment or when its guid is no
        /// longer in the appointment table.
        /// </summary>
        private void CheckAppointmentConsistence()
        {
            bool updateCycle = false;
            if (m_actualAppointment == null)
            {
                Log.Module.LOG_DEBUGHIGH("AUPUserPresence.CheckAppointmentConsistence",
                    $"Actual appointment for user {m_userName ?? m_userGuid.ToString()} is null. Starting new update cycle.");
                updateCycle = true;
            }
            else
            {
                // Only the membership test runs under the appointments lock; StartUpdateCycle is
                // called after the lock is released.
                lock (m_appointments.SyncRoot)
                {
                    if (!m_appointments.ContainsKey(m_actualAppointment.AppointmentGuid))
                    {
                        Log.Module.LOG_DEBUGHIGH("AUPUserPresence.CheckAppointmentConsistence",
                            $"Actual appointment {m_actualAppointment.ToString(m_userName ?? m_userGuid.ToString(), false)} is not valid. Starting new update cycle.");
                        updateCycle = true;
                    }
                }
            }

            if (updateCycle)
            {
                StartUpdateCycle();
            }
        }

        /// <summary>
        /// For each kind of data the in-memory collection is cleared first and then deletion from
        /// the database is requested for a_userGuid; a null collection is skipped, but its database
        /// deletion still runs.
        /// </summary>
        internal void FreeUserResources(ATGuid a_userGuid)
        {
            // guids of availibility and status
            if (m_statusGuids != null)
            {
                m_statusGuids.Clear();
            }
            // ask for database deletion
            DBServices.DeleteUserStatusListFromDB(a_userGuid);

            // appointments
            if (m_appointments != null)
            {
                lock (m_appointments.SyncRoot)
                {
                    m_appointments.Clear();
                }
            }
            // ask for database deletion
            DBServices.DeleteAllAppointmentsFromDB(a_userGuid);

            // patterns
            if (m_patterns != null)
            {
                lock (m_patternsLock)
                {
                    m_patterns.Clear();
                }
            }
            // ask for database deletion
            DBServices.DeleteAllAppointmentPatternsFromDB(a_userGuid);

            // The data state is only deleted from the database; no in-memory collection is cleared
            // for it here.
            DBServices.DeleteDataStateFromDB(a_userGuid);
        }

        #endregion
    }
}
