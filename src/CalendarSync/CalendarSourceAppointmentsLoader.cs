/*
 * Turns a list of calendar source appointments into a dictionary of phone appointments keyed by a
 * modified entry id. For each appointment it decides whether to include it and which presence
 * pattern to attach. Load walks the list and hands each item to LoadOneAppointment. That method
 * reads the group-ware flags from the user configuration, extracts a profile name from the
 * '@'-prefixed categories, and branches on whether the appointment is the user's own. Accepted
 * items go through AddAppointment or addAppointment, which copy the source fields, rewrite the
 * entry id with the start time, set auxiliary flags and insert into the shared dictionary.
 * Failures for a single appointment are logged and skipped, while failures in Load itself are
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.UserPresence;

namespace CALBEREL.Atlas.UserPresence.CalendarSync
{
    internal class CalendarSourceAppointmentsLoader
    {
        /// <summary>
        /// Prefix that getLogClass puts in front of method names to form log source strings.
        /// </summary>
        public static string LogClass = "CalendarSourceAppointmentsLoader";
        
        /// <summary>
        /// Supplies the user configuration (group-ware flags and default pattern) and the
        /// appointment pattern collection used for lookups.
        /// </summary>
        private readonly IAUPUserPresence m_userPresence;

        public CalendarSourceAppointmentsLoader(IAUPUserPresence a_userPresence)
        {            
            m_userPresence = a_userPresence;
        }
        
        /// <summary>
        /// Builds a fresh dictionary on each call and fills it in list order. Appointments that
        /// fail individually are dropped inside LoadOneAppointment, so the result may hold fewer
        /// entries than the input. A null list or a failure reading the configuration flags reaches
        /// the catch, which logs and rethrows.
        /// </summary>
        public Dictionary<string, CalendarXPhoneAppointment> Load(List<CalendarSourceAppointment> a_sourceAppointments)
        {
            try
            {
                var appointmentDict = new Dictionary<string, CalendarXPhoneAppointment>();
                a_sourceAppointments.ForEach(
                    a_appointment =>
                {
                    LoadOneAppointment(appointmentDict, a_appointment);
                });

                return appointmentDict;
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_WARNING(getLogClass("Load"), ex);
                throw;
            }
        }

        private void LoadOneAppointment(Dictionary<string, CalendarXPhoneAppointment> a_appointments, CalendarSourceAppointment a_sourceAppointment)
        {
            bool configAppointmentsWithoutProfileRec;
            bool configAppointmentsWithoutProfile;
            bool configAppointmentsWithProfile;
            bool configAppointmentsWithProfileAsDefault;
            bool configAppointmentsWithProfileRec;
            bool configAppointmentsWithProfileAsDefaultRec;
            
            // Flags are read from the user configuration for every appointment and outside the
            // try, so an error here propagates to Load instead of being swallowed below.
            LoadConfigurationFlags(
                out configAppointmentsWithoutProfileRec, 
                out configAppointmentsWithoutProfile,
                out configAppointmentsWithProfile,
                out configAppointmentsWithProfileAsDefault,
                out configAppointmentsWithProfileRec,
                out configAppointmentsWithProfileAsDefaultRec
                );

            try
            {
                // Empty when no category holds a valid '@' pattern name.
                var profile = getProfile(a_sourceAppointment.Category);
                var conferenceGuid = a_sourceAppointment.ConferenceGuid;

                if (CalendarResponseStateFlags.IsOwnAppointment(a_sourceAppointment.ResponseState))
                {
                    if (string.IsNullOrEmpty(profile))
                    {
                        // Case: "Own Reserved" AND "No Profile"
                        if (configAppointmentsWithoutProfile) // filter: off
                        {
                            // A busy own appointment without profile gets the default pattern; a
                            // free or working-elsewhere one is kept only if it is a non-cancelled
                            // conference, and then without any pattern.
                            if (CalendarBusyStateFlags.IsNotStateFreeOrWorkingElsewhere(a_sourceAppointment.BusyState)) // filter : on
                            {
                                AddAppointment(a_appointments, a_sourceAppointment, m_userPresence.UserConfig.GroupWareDefaultPattern.ToString(), true);
                            }
                            else if (!conferenceGuid.IsEmptyGuid)
                            {
                                var appState = a_sourceAppointment.AppointmentStateFlags;

                                if (!CalendarAppointmentStateFlags.IsCancelled(appState))
                                {
                                    addAppointment(a_appointments, a_sourceAppointment, true);
                                }
                            }
                        }
                    }
                    else if (configAppointmentsWithProfile)
                    {
                        // Case: "Own Reserved" AND "Profile"
                        if (configAppointmentsWithProfileAsDefault) // filter: on
                        {
                            AddAppointment(a_appointments, a_sourceAppointment, m_userPresence.UserConfig.GroupWareDefaultPattern.ToString(), true);
                        }
                        else
                        {
                            // Returns null when no pattern has that name; the appointment is then
                            // logged and skipped.
                            var appointmentPattern = m_userPresence.AppointmentPatterns.GetPatternByName(profile);
                            if (appointmentPattern != null)
                            {
                                AddAppointment(a_appointments, a_sourceAppointment, appointmentPattern.AppointmentPatternGuid.ToString(), true);
                            }
                            else
                            {
                                Log.CalendarSync.LOG_DEBUGHIGH(getLogClass("LoadOneAppointment"), "Pattern Not Found!");
                            }
                        }
                    }
                }
                else
                {
                    // Case: "Current user is Organiser or Guest"

                    if (string.IsNullOrEmpty(profile))
                    {
                        // Case: "Busy" AND "No Profile"
                        if (CalendarBusyStateFlags.IsNotStateFreeOrWorkingElsewhere(a_sourceAppointment.BusyState) &&
                            configAppointmentsWithoutProfileRec)
                        {
                            // Reached only when the appointment is busy and withoutProfileRec is
                            // set; otherwise the else-if below may still add it with the default
                            // pattern, but only when both withProfileRec and
                            // withProfileAsDefaultRec are set.
                            AddAppointment(a_appointments, a_sourceAppointment, m_userPresence.UserConfig.GroupWareDefaultPattern.ToString(), false);
                        }
                        else if (configAppointmentsWithProfileRec)
                        {
                            if (configAppointmentsWithProfileAsDefaultRec) // filter: on
                            {
                                AddAppointment(a_appointments, a_sourceAppointment, m_userPresence.UserConfig.GroupWareDefaultPattern.ToString(), false);
                            }
                        }
                    }
                    else
                    {
                        // Case: "Busy" AND "Profile"
                        if (configAppointmentsWithProfileRec)
                        {
                            if (configAppointmentsWithProfileAsDefaultRec) // filter: on
                            {
                                AddAppointment(a_appointments, a_sourceAppointment, m_userPresence.UserConfig.GroupWareDefaultPattern.ToString(), false);
                            }
                            else
                            {
                                var appointmentPattern = m_userPresence.AppointmentPatterns.GetPatternByName(profile);
                                if (appointmentPattern != null)
                                {
                                    AddAppointment(a_appointments, a_sourceAppointment, appointmentPattern.AppointmentPatternGuid.ToString(), false);
                                }
                                else
                                {
                                    Log.CalendarSync.LOG_DEBUGHIGH(getLogClass("LoadOneAppointment"), "Pattern Not Found:" + profile);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and swallows, so one bad appointment, including a duplicate key from
                // Dictionary.Add, does not stop Load from processing the rest.
                Log.CalendarSync.LOG_WARNING(getLogClass("LoadOneAppointment"), ex);
            }
        }

        /// <summary>
        /// Tests each group-ware bit independently; several may be set at once, and a clear bit
        /// yields false.
        /// </summary>
        private void LoadConfigurationFlags(
            out bool a_configAppointmentsWithoutProfileRec,
            out bool a_configAppointmentsWithoutProfile,
            out bool a_configAppointmentsWithProfile,
            out bool a_configAppointmentsWithProfileAsDefault,
            out bool a_configAppointmentsWithProfileRec,
            out bool a_configAppointmentsWithProfileAsDefaultRec
            )
        {
            var flags = m_userPresence.UserConfig.GroupWareFlags;
            
            a_configAppointmentsWithoutProfileRec = (flags & AUPGroupWareFlags.withoutProfileRec) == AUPGroupWareFlags.withoutProfileRec;
            a_configAppointmentsWithoutProfile = (flags & AUPGroupWareFlags.withoutProfile) == AUPGroupWareFlags.withoutProfile;
            a_configAppointmentsWithProfile = (flags & AUPGroupWareFlags.withProfile) == AUPGroupWareFlags.withProfile;
            a_configAppointmentsWithProfileAsDefault = (flags & AUPGroupWareFlags.withProfileAsDefault) == AUPGroupWareFlags.withProfileAsDefault;
            a_configAppointmentsWithProfileRec = (flags & AUPGroupWareFlags.withProfileRec) == AUPGroupWareFlags.withProfileRec;
            a_configAppointmentsWithProfileAsDefaultRec = (flags & AUPGroupWareFlags.withProfileAsDefaultRec) == AUPGroupWareFlags.withProfileAsDefaultRec;
        }

        /// <summary>
        /// Adds with a pattern guid, supplying a modifier that appends the normalized start time to
        /// the entry id and falls back to the unmodified id on any exception, without logging.
        /// </summary>
        protected bool AddAppointment(Dictionary<string, CalendarXPhoneAppointment> a_appointments, CalendarSourceAppointment a_sourceAppointment, string a_profileGuid, bool a_ownAppointment)
        {
            return this.AddAppointment(a_appointments, a_sourceAppointment, a_profileGuid, a_ownAppointment,
                originalEntryId =>
                    {
                        try
                        {
                            return this.modifyEntryIdAddNormalizedStartTime(a_sourceAppointment, originalEntryId);
                        }
                        catch
                        {
                            // ignored
                        }
                        return originalEntryId;
                    });
        }
        
        /// <summary>
        /// Adds without a pattern, as used for conference appointments; a failing modifier is
        /// logged before the original id is used.
        /// </summary>
        protected bool addAppointment(Dictionary<string, CalendarXPhoneAppointment> a_appointments, CalendarSourceAppointment a_sourceAppointment, bool a_ownAppointment)
        {
            return this.addAppointment(a_appointments, a_sourceAppointment, a_ownAppointment,
                originalEntryId =>
                {
                    try
                    {
                        return this.modifyEntryIdAddNormalizedStartTime(a_sourceAppointment, originalEntryId);
                    }
                    catch (Exception ex)
                    {
                        Log.CalendarSync.LOG_WARNING(getLogClass("addAppointment"), ex);
                    }
                    return originalEntryId;
                });
        }        

        /// <summary>
        /// Copies the source fields into a new phone appointment and inserts it under the modified
        /// entry id. Returns false without adding when no modifier is given. Any failure while
        /// copying or inserting, such as a key already present, is logged and rethrown.
        /// </summary>
        protected bool AddAppointment(Dictionary<string, CalendarXPhoneAppointment> a_appointments, CalendarSourceAppointment a_sourceAppointment, string a_profileGuid, bool a_ownAppointment, Func<string, string> a_modifyEntryId)
        {
            if (a_modifyEntryId == null)
                return false;

            var appointment = new CalendarXPhoneAppointment();
            var sourceAppointment = a_sourceAppointment;

            try
            {
                string profileName = "";
                
                try
                {
                    // An invalid guid or unknown pattern leaves ProfileName empty instead of
                    // failing the add.
                    profileName = this.m_userPresence.AppointmentPatterns[new ATGuid(a_profileGuid)].Name;
                }
                catch (Exception ex)
                {
                    Log.CalendarSync.LOG_DEBUGHIGH(getLogClass("AddAppointment"), ex.Message + ex.StackTrace);
                }

                appointment.Own = a_ownAppointment;
                appointment.StartTime = sourceAppointment.StartTime;
                appointment.EndTime = sourceAppointment.EndTime;
                // OriginalEntryId keeps the source id, while EntryId below receives the modified
                // one that also serves as dictionary key.
                appointment.OriginalEntryId = sourceAppointment.EntryId;
                
                appointment.EntryId = a_modifyEntryId.Invoke(sourceAppointment.EntryId);
                
                appointment.ProfileGuid = a_profileGuid;
                appointment.ProfileName = profileName;
                appointment.Subject = a_sourceAppointment.Subject;
                appointment.LastModificationTime = a_sourceAppointment.LastModificationTime;
                appointment.IsPrivate = a_sourceAppointment.Private;
                appointment.ConferenceGuid = a_sourceAppointment.ConferenceGuid;
                appointment.ConferenceOwnerGuid = a_sourceAppointment.ConferenceOwnerGuid;
                appointment.Location = a_sourceAppointment.Location;
                appointment.OrganizerName = a_sourceAppointment.OrganizerName;
                appointment.OrganizerEmail = a_sourceAppointment.OrganizerEmail;
                
                this.setAuxiliaryFlags(appointment, a_sourceAppointment);
                // Dictionary.Add throws ArgumentException when the key is already present, for
                // example when two source items yield the same modified id.
                a_appointments.Add(appointment.EntryId, appointment);
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_WARNING(getLogClass("AddAppointment"), ex);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Builds an entry carrying no pattern: ProfileGuid is null and ProfileName empty.
        /// Otherwise it mirrors the five-argument AddAppointment, including returning false on a
        /// null modifier.
        /// </summary>
        protected bool addAppointment(Dictionary<string, CalendarXPhoneAppointment> a_appointments, CalendarSourceAppointment a_sourceAppointment, bool a_ownAppointment, Func<string, string> a_modifyEntryId)
        {
            var appointment = new CalendarXPhoneAppointment();
            
            if (a_modifyEntryId == null)
            {
                return false;
            }
            
            try
            {
                appointment.Own = a_ownAppointment;
                appointment.StartTime = a_sourceAppointment.StartTime;
                appointment.EndTime = a_sourceAppointment.EndTime;
                appointment.OriginalEntryId = a_sourceAppointment.EntryId;

                appointment.EntryId = a_modifyEntryId.Invoke(a_sourceAppointment.EntryId);

                appointment.ProfileGuid = null;
                appointment.ProfileName = "";
                appointment.Subject = a_sourceAppointment.Subject;
                appointment.LastModificationTime = a_sourceAppointment.LastModificationTime;
                appointment.IsPrivate = a_sourceAppointment.Private;
                appointment.ConferenceGuid = a_sourceAppointment.ConferenceGuid;
                appointment.ConferenceOwnerGuid = a_sourceAppointment.ConferenceOwnerGuid;
                appointment.Location = a_sourceAppointment.Location;
                appointment.OrganizerName = a_sourceAppointment.OrganizerName;
                appointment.OrganizerEmail = a_sourceAppointment.OrganizerEmail;

                this.setAuxiliaryFlags(appointment, a_sourceAppointment);
                a_appointments.Add(appointment.EntryId, appointment);
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_WARNING(getLogClass("addAppointment"), ex);
                throw;
            }
            return true;
        }

        /// <summary>
        /// Delegates to the date-time helper with the appointment's start time; on any exception it
        /// logs and returns the id unchanged, so callers always receive a key.
        /// </summary>
        protected string modifyEntryIdAddNormalizedStartTime(CalendarSourceAppointment a_appointment, string a_sEntryid)
        {
            try
            {
                return UserPresenceDateTimeFunctions.ModifyEntryIdAddNormalizedTimeStamp(a_appointment.StartTime, a_sEntryid);
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_WARNING("modifyEntryIdAddNormalizedStartTime", ex);
            }
            return a_sEntryid;
        }
        
        private string getProfile(string a_category)
        {
            string sProfile = "";
            
            if (string.IsNullOrEmpty(a_category))
            {
                return sProfile;
            }
            
            try
            {
                var categoryList = a_category.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = categoryList.GetLowerBound(0); i <= categoryList.GetUpperBound(0); i++)
                {
                    string tempCategory = categoryList[i].Trim();
                    // Empty entries are removed by Split; an all-space entry trims to "" and is
                    // skipped.
                    if (tempCategory.Length > 0 && tempCategory.Substring(0, 1) == "@")
                    {
                        // Length minus (Length - 1) is 1, so this drops the leading '@': '@Travel'
                        // (7 chars) gives Substring(1), which is 'Travel'.
                        sProfile = tempCategory.Substring(tempCategory.Length - (tempCategory.Length - 1));
                        if (m_userPresence.AppointmentPatterns.IsValidPattern(sProfile))
                        {
                            return sProfile;
                        }
                        
                        // Reset so an invalid name is not returned when no later entry qualifies.
                        sProfile = string.Empty;
                    }
                }
                return sProfile;
            }
            catch (Exception ex)
            {
                Log.CalendarSync.LOG_WARNING(CALBEREL.Atlas.Log.ATLogEventType.Warning, getLogClass("getProfile"), ex);
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Copies only the Copied auxiliary flag; a null target or source leaves the target
        /// unchanged.
        /// </summary>
        private void setAuxiliaryFlags(CalendarXPhoneAppointment a_target, CalendarSourceAppointment a_sourceAppointment)
        {
            if (a_target == null)
            {
                return;
            }
            
            if (a_sourceAppointment == null)
            {
                return;
            }

            var flags = a_sourceAppointment.AppointmentAuxiliaryFlags;
            
            if (CalendarAppointmentAuxiliaryFlags.IsCopied(flags))
            {
                a_target.AddAuxiliaryFlag(eCalendarAuxiliaryFlags.Copied);
            }
        }

        /// <summary>
        /// Example: 'Load' gives 'CalendarSourceAppointmentsLoader.Load'; null gives the bare class
        /// name.
        /// </summary>
        private static string getLogClass(string a_function)
        {
            if (a_function == null)
            {
                return LogClass;
            }
            
            return $"{LogClass}.{a_function}";
        }        
    }
}
