/*
 * Reconciles the appointments stored for the user with entries read from a calendar, and returns
 * the resulting deletions and additions or updates in an UpdateAppointmentsData. Synchronize logs
 * both inputs and hands them to updateAUPAppointments, which works in two passes. The first pass
 * walks stored appointments from a calendar sync source and decides for each whether to keep,
 * update or delete it, recording the decision in the calendar entry's Matched flag. The second
 * pass turns calendar entries still unmatched into new appointments. The second pass reads the
 * flags the first one writes, so the two must run in this order.
 */
using CALBEREL.Atlas.UserPresence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    class CalendarAppointmentsSynchronizer : ICalendarAppointmentsSynchronizer
    {

        /// <summary>
        /// Base name for log categories; getLogClass appends a function name to it.
        /// </summary>
        public static string LogClass = "CalendarAppointmentsSynchronizer";
        public CalendarAppointmentsSynchronizer(IAUPUserPresence a_userPresence) : base(Log.CalendarSync, a_userPresence)
        {
        }

        /// <summary>
        /// Entry point of a run. a_isInvalidPatternError comes back true when at least one
        /// unmatched calendar entry was classified as None and skipped.
        /// </summary>
        public override UpdateAppointmentsData Synchronize(Dictionary<String, CalendarXPhoneAppointment> a_xpAppointments,
                                         AUPAppointmentCollection a_aupAppointments,
                                         string a_originName,
                                         out bool a_isInvalidPatternError)
        {
            logOutlookAppointments(a_xpAppointments, 11);
            logAUPAppointments(a_aupAppointments, 11);

            return updateAUPAppointments(a_xpAppointments, a_aupAppointments, a_originName, out a_isInvalidPatternError);

        }

        UpdateAppointmentsData updateAUPAppointments(Dictionary<String, CalendarXPhoneAppointment> a_xphoneAppointments,
                                                     AUPAppointmentCollection a_aupAppointments,
                                                     string a_originName,
                                                     out bool a_invalidPatternError)
        {

            // Starts empty and is returned as is when there are no stored appointments.
            UpdateAppointmentsData data = new UpdateAppointmentsData();

            a_invalidPatternError = false;

            // Each flag is tested on its own bit. ow_confid lets private entries use their subject
            // as team status at all, while ow_own and ow_foreign, when set, stop own and foreign
            // entries from using their subject.
            AUPGroupWareFlags groupFlags = m_userPresence.UserConfig.GroupWareFlags;
            bool ow_confid = (groupFlags & AUPGroupWareFlags.SetPrivateAppointments) == AUPGroupWareFlags.SetPrivateAppointments;
            bool ow_own = (groupFlags & AUPGroupWareFlags.SetOwnAppointments) == AUPGroupWareFlags.SetOwnAppointments;
            bool ow_foreign = (groupFlags & AUPGroupWareFlags.SetForeingAppointments) == AUPGroupWareFlags.SetForeingAppointments;


            // Read once; only entries classified as HasPattern look up their pattern in it.
            var aupPatterns = m_userPresence.AppointmentPatterns;


            var xphoneAppointments = a_aupAppointments;
            // A null collection ends the run before the second pass, so no calendar entry is added
            // either.
            if (xphoneAppointments == null) return data;

            for (int i = 0; i < xphoneAppointments.Count; ++i)
            {
                AUPAppointment xpAppointment = xphoneAppointments[i];
                ATGuid appointmentGuid = xpAppointment.AppointmentGuid;

                // The text is built only when tracing asks for it. If reading the validity period
                // throws, the trace line is empty instead of the exception stopping the sync.
                Log.CalendarSync.TRACE(() =>
                {
                    try
                    {
                        return String.Format("Check Appointment: {0} StartTime: {1} EndTime: {2}", xpAppointment.OriginItemID,
                            xpAppointment.ValidityPeriod.StartTime, xpAppointment.ValidityPeriod.EndTime);
                    }
                    catch
                    {

                    }

                    return "";

                });

                // Only appointments whose origin is a calendar sync source are reconciled; all
                // others stay out of the result.
                if (AppointmentFlags.isCalendarSyncSource(xpAppointment.OriginName))
                {
                    CalendarXPhoneAppointment olAppointment = null;

                    // On a miss TryGetValue leaves olAppointment null, which turns into a deletion
                    // of the stored appointment.
                    a_xphoneAppointments.TryGetValue(xpAppointment.OriginItemID, out olAppointment);

                    if (olAppointment == null)
                    {
                        data.DeletedAppointments.Add(xpAppointment.AppointmentGuid);


                    }
                    else if (ICalendarAppointmentsSynchronizer.TimesAreEqual(xpAppointment.OriginModificationTimeUTC, olAppointment.LastModificationTime))
                    {

                        // The stored appointment is unchanged since it was created, because
                        // OriginModificationTimeUTC holds the calendar's LastModificationTime
                        // copied at creation.
                        Log.CalendarSync.TRACE(() =>
                                {
                                    CalendarXPhoneAppointment apo = olAppointment;
                                    return String.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                                        appointmentGuid, apo.Subject, apo.StartTime, apo.EndTime);

                                });

                        // Marking the entry keeps the second pass from creating a duplicate
                        // appointment for it.
                        olAppointment.Matched = true;

                    }
                    else if (!xpAppointment.Active)
                    {

                        // if appointment is inactive, we  cannot delete it from calendar,
                        //because we cannot compare it to outlook again
                        Log.CalendarSync.TRACE(() =>
                                {
                                    return String.Format("KEEP(Active == false): Guid({0}) Subject({1}) From={2} To={3}",
                                                         appointmentGuid.ToString(), olAppointment.Subject, olAppointment.StartTime,
                                                         olAppointment.EndTime);

                                });

                        // Marked like the unchanged case, so the inactive appointment survives and
                        // no new copy of the entry is made.
                        olAppointment.Matched = true;

                    }
                    else if (canUpdateAppointment(xpAppointment, olAppointment))
                    {
                        // This branch does not set Matched itself, so whether the second pass also
                        // adds the entry depends on updateAppointment.
                        updateAppointment(a_originName, data, xpAppointment, olAppointment);

                    }
                    else
                    {
                        // Changed and not updatable: the old appointment is deleted and the flag
                        // is set to false explicitly. The second pass then recreates the
                        // appointment from the calendar data, so such an entry yields one deleted
                        // Guid plus one new appointment.
                        olAppointment.Matched = false;

                        Log.CalendarSync.TRACE(() =>
                                {
                                    CalendarXPhoneAppointment ap = olAppointment;
                                    return String.Format("DELETE(TimesAreEqual==false): Subject({0}) From={1} To={2} Guid({3})",
                                        ap.Subject, ap.StartTime, ap.EndTime, appointmentGuid);
                                });

                        data.DeletedAppointments.Add(xpAppointment.AppointmentGuid);

                    }
                }

            }

            //now add outlook appointments, that are not inside of aupoint

            foreach (var item in a_xphoneAppointments)
            {
                CalendarXPhoneAppointment olAppointment = item.Value;

                // Second pass: entries whose Matched flag is false become new appointments,
                // including those replaced above.
                if (!olAppointment.Matched)
                {
                    // None means no appointment can be built for the entry; it is logged and
                    // reported through the out flag instead.
                    SynchronizerAppointmentType patternType = hasPatternOrConferenceGuid(olAppointment);
                    if (patternType != SynchronizerAppointmentType.None)
                    {
                        Log.CalendarSync.TRACE("NEW: Subject={0} From={1} To={2}", new object[] { olAppointment.Subject, olAppointment.StartTime, olAppointment.EndTime });

                        AUPPeriod period = new AUPPeriod(olAppointment.StartTime, olAppointment.EndTime);

                        AUPAppointment newAppointment;
                        AUPAppointmentPattern aupPattern;

                        if (SynchronizerAppointmentType.HasPattern == patternType)
                        {

                            // HasPattern: the appointment is built from the pattern found by the
                            // entry's ProfileGuid, with the calendar times as its period.
                            aupPattern = getPatternSave(aupPatterns, olAppointment.ProfileGuid);
                            newAppointment = new AUPAppointment(aupPattern, period)
                            {
                                OriginName = a_originName,
                                OriginItemID = olAppointment.EntryId,
                            };
                        }
                        else
                        {
                            // Without a pattern the appointment is created bare and only its
                            // validity period is set. aupPattern stays null, so the team status
                            // fallback below finds no default.
                            aupPattern = null;


                            newAppointment = new AUPAppointment()
                                         {
                                             OriginName = a_originName,
                                             OriginItemID = olAppointment.EntryId
                                         };

                            //set validity period
                            newAppointment.ValidityPeriod = period;
                        }

                        newAppointment.CreationUser = m_userPresence.UserGuid; //current user guid
                        // Copying the calendar's modification time here is what lets the next
                        // run's TimesAreEqual check keep this appointment unchanged.
                        newAppointment.OriginModificationTimeUTC = olAppointment.LastModificationTime;
                        // Private calendar entries become private appointments; all others become
                        // public.
                        newAppointment.Confidentiality = olAppointment.IsPrivate
                                                             ? AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PRIVATE
                                                             : AUPAppointmentConfidentiality.AUP_CONFIDENTIALITY_PUBLIC;
                        newAppointment.Priority =
                            AUPAppointmentPriority.User;
                        newAppointment.Location = olAppointment.Location;

                        // The organizer falls back to the e-mail address when the name is null or
                        // empty.
                        string orgName = olAppointment.OrganizerName;
                        if (String.IsNullOrEmpty(orgName))
                        {
                            newAppointment.Organizer = olAppointment.OrganizerEmail;
                        }
                        else
                        {
                            newAppointment.Organizer = orgName;
                        }

                        // The subject becomes team status only for non-private entries, or for
                        // private ones when ow_confid is set (&& binds before ||), and then only
                        // if the own or foreign flag for that entry is not set. Example: a public
                        // own entry with ow_own false uses its subject, while the same entry with
                        // ow_own true falls back to the pattern default.
                        bool subjectAsTeamStatus = false;
                        //check conf 
                        if (olAppointment.IsPrivate && ow_confid || !olAppointment.IsPrivate)
                        {
                            if (olAppointment.Own)
                            {
                                if (!ow_own)
                                    subjectAsTeamStatus = true;
                            }
                            else
                            {
                                if (!ow_foreign)
                                    subjectAsTeamStatus = true;
                            }
                        }


                        bool teamStatusEnabled = false;
                        string teamStatusValue = "";
                        // An empty subject leaves team status disabled; it does not fall back to
                        // the pattern default.
                        if (subjectAsTeamStatus)
                        {
                            string subject = ICalendarAppointmentsSynchronizer.getSubject(olAppointment);
                            if (subject != "")
                            {
                                teamStatusEnabled = true;
                                teamStatusValue = subject;
                            }
                        }
                        else
                        {
                            try
                            {
                                // The null-conditional gives no default for entries created
                                // without a pattern. Exceptions while reading the pattern data are
                                // logged, and the entry is still added.
                                IAUPAppointmentData defStatus = aupPattern?.GetData("TeamStatusText");
                                if (defStatus != null && defStatus.Enabled)
                                {
                                    teamStatusEnabled = true;
                                    teamStatusValue = defStatus.Value;
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.CalendarSync.LOG_DEBUG(getLogClass("Merge"), "Merge: add" + ex);
                            }

                        }

                        // A null text from the subject or the pattern is normalized, so the stored
                        // data never carries a null value.
                        if (teamStatusValue == null)
                        {
                            teamStatusEnabled = false;
                            teamStatusValue = "";
                        }
                        // The TeamStatusText data is attached in every case, disabled with empty
                        // text when no status applied.
                        AUPAppointmentData teamStatusData =
                            AUPAppointmentData.CreateData("TeamStatusText");

                        teamStatusData.Enabled = teamStatusEnabled;
                        teamStatusData.Value = teamStatusValue;
                        newAppointment.SetData(teamStatusData);

                        
                        
                        addConferenceData(olAppointment, newAppointment);


                        data.AddOrUpdatedAppointments.Add(newAppointment);
                    }
                    else
                    {
                        Log.CalendarSync.LOG_DEBUG(getLogClass("Merge"),
                            "INVALID PATTERN: Subject=" + olAppointment.Subject +
                            " Pattern=" + olAppointment.ProfileName +
                            " ( " + olAppointment.ProfileGuid.ToString() + " ) , From=" + olAppointment.StartTime.ToShortDateString() + "-" +
                            olAppointment.StartTime.ToShortTimeString() + ", To=" + olAppointment.EndTime.ToShortDateString() + "-" +
                            olAppointment.EndTime.ToShortTimeString());

                        // The entry gets no appointment. The loop continues with the remaining
                        // entries, and only this flag tells the caller.
                        a_invalidPatternError = true;
                    }
                }
            }

            return data;
        }


        /// <summary>
        /// Differs from updateAUPAppointments in three ways. It reconciles only appointments whose
        /// OriginName equals a_originName exactly, and it requires a non-null a_aupAppointments. It
        /// also leaves creating unmatched entries and setting a_invalidPatternError to
        /// addNewAppointments.
        /// </summary>
        private UpdateAppointmentsData mergeCompactVersion(Dictionary<String, CalendarXPhoneAppointment> a_xphoneAppointments,
                                     AUPAppointmentCollection a_aupAppointments,
                                     string a_originName,
                                     out bool a_invalidPatternError)
        {
            UpdateAppointmentsData data = new UpdateAppointmentsData();

            a_invalidPatternError = false;


            AUPAppointmentCollection xpAppointments = a_aupAppointments;
            for (int i = 0; i < xpAppointments.Count; ++i)
            {
                AUPAppointment xpAppointment = xpAppointments[i];
                ATGuid appointmentGuid = xpAppointment.AppointmentGuid;

                Log.CalendarSync.TRACE(() =>
                {
                    try
                    {
                        return String.Format("Check Appointment: {0} Start: {1} Ende: {2}", xpAppointment.OriginItemID,
                            xpAppointment.ValidityPeriod.StartTime, xpAppointment.ValidityPeriod.EndTime);
                    }
                    catch
                    {

                    }

                    return "";

                });

                // Exact origin name match here, where updateAUPAppointments asks
                // isCalendarSyncSource instead.
                if (xpAppointment.OriginName == a_originName)
                {
                    CalendarXPhoneAppointment olAppointment = null;

                    a_xphoneAppointments.TryGetValue(xpAppointment.OriginItemID, out olAppointment);

                    if (olAppointment == null)
                    {
                        //delete appointment
                        data.DeletedAppointments.Add(xpAppointment.AppointmentGuid);


                    }
                    else if (ICalendarAppointmentsSynchronizer.TimesAreEqual(xpAppointment.OriginModificationTimeUTC, olAppointment.LastModificationTime))
                    {

                        Log.CalendarSync.TRACE(() =>
                                {     CalendarXPhoneAppointment apo = olAppointment;
                        return String.Format("KEEP(xp.ModificationTimeUtc == outl.LastModificationTime): Guid({0}) Subject({1}) From={2} To={3}",
                            appointmentGuid, apo.Subject, apo.StartTime, apo.EndTime);

                    });

                        olAppointment.Matched = true;

                    }
                    else if (!xpAppointment.Active)
                    {
                        // if appointment is inactive, we  cannot delete it from calendar,
                        //because we cannot compare it to outlook again

                        Log.CalendarSync.TRACE(() =>
                                {
                                    return String.Format("KEEP(Active == false): Guid({0}) Subject({1}) From={2} To={3}",
                                        appointmentGuid, olAppointment.Subject, olAppointment.StartTime, olAppointment.EndTime);

                                });

                        olAppointment.Matched = true;

                    }
                    else if (ICalendarAppointmentsSynchronizer.canUpdateAppointment(xpAppointment, olAppointment))
                    {
                        updateAppointment(a_originName, data, xpAppointment, olAppointment);

                    }
                    else
                    {
                        // As in updateAUPAppointments, the explicit false makes the calendar entry
                        // be added again after its old appointment is deleted.
                        olAppointment.Matched = false;

                        Log.CalendarSync.TRACE(() =>
                        {
                            CalendarXPhoneAppointment apo = olAppointment;
                            return String.Format("DELETE(TimesAreEqual==false): Subject({0}) From={1} To={2} Guid({3})",
                            apo.Subject, apo.StartTime, apo.EndTime, appointmentGuid);
                        });

                        data.DeletedAppointments.Add(xpAppointment.AppointmentGuid);

                    }
                }
            }

            //now add outlook appointments, that are not inside of aupoint

            addNewAppointments(a_originName, data, a_xphoneAppointments, out a_invalidPatternError);

            return data;
        }

        /// <summary>
        /// null yields the bare class name; "Merge" yields
        /// "CalendarAppointmentsSynchronizer.Merge".
        /// </summary>
        private static string getLogClass(string a_function)
        {
            if (a_function == null)
            {
                return LogClass;
            }

            return String.Format("{0}.{1}", LogClass, a_function);
        }
    }
}
