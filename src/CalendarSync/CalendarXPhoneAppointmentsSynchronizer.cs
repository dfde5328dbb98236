/*
 * Compares a user's stored presence appointments with a dictionary of CalendarXPhoneAppointment
 * items from one calendar origin, and returns which stored appointments to delete and which to add
 * or update. Synchronize stores the stored collection in m_list, logs both sides, then runs Merge,
 * so m_list is only valid after Synchronize has set it. The first pass walks m_list and marks each
 * source item it settles through its Matched flag. The second pass turns every unmatched source
 * item into a new AUPAppointment carrying pattern, organizer, confidentiality, team-status text
 * and conference data. Items that cannot be classified are skipped and reported through the out
 * flag.
 */
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.UserPresence;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using CALBEREL.Atlas.UserPresence.CalendarDatabase;
using System.Collections.Generic;
using System;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    internal class CalendarXPhoneAppointmentsSynchronizer : ICalendarAppointmentsSynchronizer
    {
        /// <summary>
        /// Holds the stored appointments of the current run. Synchronize sets it and both merge
        /// methods read it, so neither may run before Synchronize.
        /// </summary>
        private AUPAppointmentCollection m_list;

        public CalendarXPhoneAppointmentsSynchronizer(IAUPUserPresence a_userPresence) : base(Log.CalendarSync, a_userPresence) { }

        /// <summary>
        /// Both lists are logged before merging; the result and the out flag come straight from
        /// Merge.
        /// </summary>
        public override UpdateAppointmentsData Synchronize(Dictionary<string, CalendarXPhoneAppointment> a_xphoneAppointments, AUPAppointmentCollection a_userPresenceAppointments, string a_originName, out bool a_isInvalidPatternError)
        {
            m_list = a_userPresenceAppointments;

            logOutlookAppointments(a_xphoneAppointments, 11);
            logAUPAppointments(a_userPresenceAppointments, 11);

            return Merge(a_xphoneAppointments, a_originName, out a_isInvalidPatternError);
        }

        private UpdateAppointmentsData Merge(Dictionary<string, CalendarXPhoneAppointment> a_xphoneAppointments, string a_originName, out bool a_invalidPatternError)
        {
            UpdateAppointmentsData returnVal = new UpdateAppointmentsData();
            // Stays false unless the second pass finds an unmatched source item with neither a
            // pattern nor a conference classification; all other items are still processed.
            a_invalidPatternError = false;

            // The three flags below are read once per run and decide whether a new appointment's
            // subject may become its team status text.
            AUPGroupWareFlags groupWareFlags = m_userPresence.UserConfig.GroupWareFlags;


            bool isEnableSaveValueNonPrivate = (groupWareFlags & AUPGroupWareFlags.SaveTeamStatusText) == AUPGroupWareFlags.SaveTeamStatusText;
            bool isDisableSaveValueOwn = (groupWareFlags & AUPGroupWareFlags.DisableSaveTeamStatusTextOnOwn) == AUPGroupWareFlags.DisableSaveTeamStatusTextOnOwn;
            bool isDisableSaveValueNonOwn = (groupWareFlags & AUPGroupWareFlags.DisableSaveTeamStatusTextOnNonOwn) == AUPGroupWareFlags.DisableSaveTeamStatusTextOnNonOwn;


            AUPAppointmentData status = null;
            IAUPAppointmentData pattern_status;


            AUPAppointmentPatternCollection patterns = m_userPresence.AppointmentPatterns;
            for (int i = 0; i < m_list.Count; i++)
            {
                var appointmentGuid = m_list[i].AppointmentGuid;
                Log.CalendarSync.TRACE("Check Appointment: {0} Start: {1} Ende: {2}", new object[] { m_list[i].OriginItemID, m_list[i].ValidityPeriod.StartTime, m_list[i].ValidityPeriod.EndTime }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(Merge));
                // Appointments from other origins are neither matched, updated nor deleted; only
                // those created from a_originName take part.
                if (m_list[i].OriginName == a_originName)
                {
                    CalendarXPhoneAppointment olAppointment;
                    // The lookup uses the stored OriginItemID, which new appointments below take
                    // from EntryId. A source item is found again only if the dictionary is keyed
                    // by that same value.
                    a_xphoneAppointments.TryGetValue(m_list[i].OriginItemID, out olAppointment);
                    if ((null == olAppointment))
                    {
                        ////Termin nicht mehr in Outlook -> zu Löschen vormerken
                        returnVal.DeletedAppointments.Add(m_list[i].AppointmentGuid);
                        continue;
                    }

                    // Equal modification times mean the source item has not changed since it was
                    // stored. Marking it Matched keeps it out of the second pass, so no duplicate
                    // is created.
                    if (TimesAreEqual(m_list[i].OriginModificationTimeUTC, olAppointment.LastModificationTime))
                    {
                        // Recurrent and single items are handled alike here: both are logged as
                        // KEEP and marked Matched.
                        if (isRecurrentAppointment(olAppointment))
                        {
                            Log.CalendarSync.TRACE(() => {
                                CalendarXPhoneAppointment olApp = olAppointment;
                                return string.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                                    appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                            }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(Merge));
                            olAppointment.Matched = true; //hier also auf True setzen
                        }
                        else
                        {
                            Log.CalendarSync.TRACE(() => {
                                CalendarXPhoneAppointment olApp = olAppointment;
                                return string.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                                    appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                            }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(Merge));
                            olAppointment.Matched = true;
                        }

                        continue;
                    }

                    // An inactive stored appointment is kept as it is even when its source item
                    // changed, and the source item is marked Matched so it is not re-created.
                    if (!m_list[i].Active)
                    {
                        Log.CalendarSync.TRACE(() => {
                            CalendarXPhoneAppointment olApp = olAppointment;
                            return string.Format("KEEP(Active == false): Guid({0}) Subject({1}) From={2} To={3}",
                                appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                        }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(Merge));
                        olAppointment.Matched = true;
                        continue;
                    }

                    // When canUpdateAppointment accepts the pair, updateAppointment records the
                    // change in returnVal and the loop moves on without deleting.
                    if (canUpdateAppointment(m_list[i], olAppointment))
                    {
                        updateAppointment(a_originName, returnVal, m_list[i], olAppointment);
                        continue;
                    }

                    // Otherwise the changed item is replaced: the stored appointment is deleted,
                    // and leaving Matched false lets the second pass add the source item again as
                    // a new appointment, if it has a pattern or conference classification.
                    olAppointment.Matched = false;
                    //DELETE
                    Log.CalendarSync.TRACE(() => {
                        CalendarXPhoneAppointment olApp = olAppointment;

                        return string.Format("DELETE(TimesAreEqual==false): Subject({0}) From={1} To={2} Guid({3})",
                            olApp.Subject, olApp.StartTime, olApp.EndTime, appointmentGuid);
                    }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(Merge));

                    returnVal.DeletedAppointments.Add(m_list[i].AppointmentGuid);
                }
            }

            // Second pass: every source item not marked Matched above is either new or a
            // replacement for an appointment deleted in the first pass.
            foreach (KeyValuePair<string, CalendarXPhoneAppointment> keyValuePair in a_xphoneAppointments)
            {
                CalendarXPhoneAppointment olAppointment = keyValuePair.Value;
                if (!olAppointment.Matched)
                {
                    // None means the item has neither a usable pattern nor a conference Guid. Such
                    // items go to the else branch and set the invalid pattern flag.
                    SynchronizerAppointmentType syncType = hasPatternOrConferenceGuid(olAppointment);

                    if (SynchronizerAppointmentType.None != syncType)
                    {
                        ////Neuer Termin
                        Log.CalendarSync.TRACE("NEW: Subject={0} From={1} To={2}", new object[]
                        {
                            olAppointment.Subject,
                            olAppointment.StartTime,
                            olAppointment.EndTime
                        });

                        AUPPeriod validityPeriod = new AUPPeriod(olAppointment.StartTime, olAppointment.EndTime);
                        AUPAppointment ap;
                        AUPAppointmentPattern appPattern = null;
                        // A pattern appointment is built from the pattern looked up by the item's
                        // ProfileGuid. A conference-only item gets an empty appointment with just
                        // the origin fields and the validity period.
                        if (SynchronizerAppointmentType.HasPattern == syncType)
                        {
                            appPattern = getPatternSave(patterns, olAppointment.ProfileGuid);

                            ap = new AUPAppointment(appPattern, validityPeriod);
                            ap.OriginName = a_originName;
                            ap.OriginItemID = olAppointment.EntryId;
                        }
                        else
                        {
                            ap = new AUPAppointment();
                            ap.OriginName = a_originName;
                            ap.OriginItemID = olAppointment.EntryId;
                            ap.ValidityPeriod = validityPeriod;
                        }

                        ap.CreationUser = m_userPresence.UserGuid;
                        // Storing the source modification time lets the next run's first pass
                        // recognize the item as unchanged through TimesAreEqual.
                        ap.OriginModificationTimeUTC = olAppointment.LastModificationTime;
                        // Only IsPrivate true gives private confidentiality; false maps to public.
                        ap.Confidentiality = olAppointment.IsPrivate == true ? AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PRIVATE : AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PUBLIC;
                        ap.Priority = AUPAppointmentPriority.Default;

                        ap.Location = olAppointment.Location;

                        // The organizer name wins; the e-mail address is used only when the name
                        // is null or empty.
                        String organizer = olAppointment.OrganizerName ;
                        if (String.IsNullOrEmpty(organizer)) { 
                            ap.Organizer = olAppointment.OrganizerEmail;
                        }else
                        {
                            ap.Organizer = organizer;
                        }

                        // Subject text may become team status for non-private items, or for
                        // private ones when SaveTeamStatusText is set, and then only if the
                        // disable flag for own or non-own items, chosen by olAppointment.Own, is
                        // clear. Example: a private, own item with SaveTeamStatusText set and
                        // DisableSaveTeamStatusTextOnOwn clear gives true; the same item without
                        // SaveTeamStatusText gives false.
                        bool enableTeamStatus = false;

                        if ((olAppointment.IsPrivate && isEnableSaveValueNonPrivate)
                            || (!olAppointment.IsPrivate))
                        {
                            if (olAppointment.Own)
                            {
                                if (!isDisableSaveValueOwn)
                                {
                                    enableTeamStatus = true;
                                }
                            }
                            else
                            {
                                if (!isDisableSaveValueNonOwn)
                                {
                                    enableTeamStatus = true;
                                }
                            }
                        }

                        bool TeamStatusEnabled = false;
                        String statusMessage = "";
                        // When subject text is allowed, an empty subject leaves the status
                        // disabled and does not fall back to the pattern's text.
                        if (enableTeamStatus)
                        {
                            String res = getSubject(olAppointment);
                            if (res != "")
                            {
                                TeamStatusEnabled = true;
                                statusMessage = res;
                            }
                        }
                        else
                        {
                            // When subject text is not allowed, the status copies the pattern's
                            // TeamStatusText entry only if that entry exists and is enabled. Any
                            // exception while reading it is logged and leaves the status disabled
                            // and empty.
                            try
                            {
                                pattern_status = null;
                                if (appPattern != null)
                                {
                                    pattern_status = appPattern.GetData("TeamStatusText");
                                }

                                if (null != pattern_status && pattern_status.Enabled)
                                {
                                    TeamStatusEnabled = true;
                                    statusMessage = pattern_status.Value;
                                }

                            }
                            catch (Exception aex)
                            {
                                Log.CalendarSync.LOG_DEBUG(getLogClass("Merge"),"Merge: add" + aex);
                            } 
                        }

                        // A null subject or null pattern value passes the checks above, so it is
                        // turned into a disabled status with an empty message here.
                        if(statusMessage == null) {
                            TeamStatusEnabled = false;
                            statusMessage = "";
                        }

                        // Every new appointment gets a TeamStatusText data entry, enabled or not.
                        // A fresh entry is created each time even though the variable is shared
                        // across iterations.
                        status = AUPAppointmentData.CreateData("TeamStatusText");
                        status.Enabled = TeamStatusEnabled;
                        status.Value = statusMessage;
                        ap.SetData(status);

                        addConferenceData(olAppointment, ap);

                        //Termin eintragen
                        returnVal.AddOrUpdatedAppointments.Add(ap);
                    }
                    else
                    {
                        // Invalid pattern, classify, log and ignore:
                        Log.CalendarSync.LOG_DEBUG(getLogClass("Merge"), "INVALID PATTERN: Subject=" + olAppointment.Subject + " Pattern=" 
                        + olAppointment.ProfileName + " ( " + olAppointment.ProfileGuid + " ) , From=" + olAppointment.StartTime.ToShortDateString() 
                        + "-" + olAppointment.StartTime.ToShortTimeString() + ", To=" + olAppointment.EndTime.ToShortDateString() + "-"
                        + olAppointment.EndTime.ToShortTimeString());

                        // Report details of 'a_invalidPatternError':
                        a_invalidPatternError = true;
                    }
                }
            }

            return returnVal;
        }


        public static string LogClass = "CalendarXPhoneAppointmentsSynchronizer";


        /// <summary>
        /// Builds log class strings from LogClass: "Merge" yields
        /// "CalendarXPhoneAppointmentsSynchronizer.Merge", and null yields the base name alone.
        /// </summary>
        private static String getLogClass(String a_function)
        {
            return (a_function == null) ? LogClass : (String.Format("{0}.{1}", LogClass, a_function));
        }


        /// <summary>
        /// Runs the same first pass as Merge over m_list but leaves creation of new appointments
        /// and the invalid pattern flag to addNewAppointments. It also depends on Synchronize
        /// having set m_list.
        /// </summary>
        private UpdateAppointmentsData mergeOldVersion(Dictionary<string, CalendarXPhoneAppointment> a_xphoneAppointments, string a_originName, out bool a_invalidPatternError)
        {
            UpdateAppointmentsData returnVal = new UpdateAppointmentsData();
            a_invalidPatternError = false;
            for (int i = 0; i < m_list.Count; i++)
            {
                var appointmentGuid = m_list[i].AppointmentGuid;
                Log.CalendarSync.TRACE("Check Appointment: {0} Start: {1} Ende: {2}", new object[] { m_list[i].OriginItemID, m_list[i].ValidityPeriod.StartTime, m_list[i].ValidityPeriod.EndTime }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(mergeOldVersion));
                if (m_list[i].OriginName == a_originName)
                {
                    CalendarXPhoneAppointment olAppointment;
                    a_xphoneAppointments.TryGetValue(m_list[i].OriginItemID, out olAppointment);
                    if ((null == olAppointment))
                    {
                        ////Termin nicht mehr in Outlook -> zu Löschen vormerken
                        returnVal.DeletedAppointments.Add(m_list[i].AppointmentGuid);
                        continue;
                    }

                    if (TimesAreEqual(m_list[i].OriginModificationTimeUTC, olAppointment.LastModificationTime))
                    {
                        if (isRecurrentAppointment(olAppointment))
                        {
                            Log.CalendarSync.TRACE(() => {
                                CalendarXPhoneAppointment olApp = olAppointment;
                                return string.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                                    appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                            }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(mergeOldVersion));
                            olAppointment.Matched = true; //hier also auf True setzen
                        }
                        else
                        {
                            Log.CalendarSync.TRACE(() => {
                                CalendarXPhoneAppointment olApp = olAppointment;
                                return string.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                                    appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                            }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(mergeOldVersion));
                            olAppointment.Matched = true;
                        }

                        continue;
                    }

                    if (!m_list[i].Active)
                    {
                        Log.CalendarSync.TRACE(() => {
                            CalendarXPhoneAppointment olApp = olAppointment;
                            return string.Format("KEEP(Active == false): Guid({0}) Subject({1}) From={2} To={3}",
                                appointmentGuid, olApp.Subject, olApp.StartTime, olApp.EndTime);
                        }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(mergeOldVersion));
                        olAppointment.Matched = true;
                        continue;
                    }

                    if (canUpdateAppointment(m_list[i], olAppointment))
                    {
                        updateAppointment(a_originName, returnVal, m_list[i], olAppointment);
                        continue;
                    }

                    olAppointment.Matched = false;
                    //DELETE
                    Log.CalendarSync.TRACE(() => {
                        CalendarXPhoneAppointment olApp = olAppointment;

                        return string.Format("DELETE(TimesAreEqual==false): Subject({0}) From={1} To={2} Guid({3})",
                            olApp.Subject, olApp.StartTime, olApp.EndTime, appointmentGuid);
                    }, ATLogEventType.Statistic, ATLogLevel.Debug, nameof(mergeOldVersion));

                    returnVal.DeletedAppointments.Add(m_list[i].AppointmentGuid);
                }
            }

            // Runs only after every stored appointment has been checked and the Matched flags set.
            // The out flag takes the value this call reports, replacing the false set above.
            addNewAppointments(a_originName, returnVal, a_xphoneAppointments, out a_invalidPatternError);

            return returnVal;
        }
    }
}
