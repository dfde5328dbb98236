using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Telephony.Conference;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>
	/// Contains the functionalities for a IUserPresence object through the IAUPUserPresence interface.
	/// </summary>
	public partial class AUPUserPresence : IAUPUserPresence
	{
		/// <summary>
		/// This methods updates the existing appointments by deleting the appointments
		/// specified by <c>a_delete</c> and adding the appointments specified by
		/// <c>a_addOrUpdate</c>. Thereby <c>a_delete</c> takes prescendence.
		/// <para>
		/// Compare <see cref="DeleteAppointment" />.
		/// </para>
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />
		/// or an
		///		<see cref="AUPAccessDeniedException" />.
		/// </para>
		/// <para>
		/// To get more information about a problem you may have to write trace and log information
		/// to a file.
		/// </para>
		/// </summary>
		/// <param name="a_delete">
		///	Contains a <see cref="System.Collections.Generic.List{T}" /> with <see cref="ATGuid" />
		///	of the appointments which are to be deleted.
		///	<para>
		///	You may also pass a <c>null</c> reference.
		///	</para>
		///	</param>
		///	<param name="a_addOrUpdate">
		///	Contains a <see cref="System.Collections.Generic.List{T}" /> with <see cref="AUPAppointment" />
		///	of the appointments which are to be updated or added.
		///	<para>
		///	You may also pass a <c>null</c> reference.
		///	</para>
		///	<para>
		///	The passed <see cref="AUPAppointment" /> get copied to an internal data structure.
		///	Changing the <see cref="AUPAppointment" /> afterwards will have no effects.
		///	</para>
		/// </param>
		/// <param name="a_doIgnoreSkipAppointmentsWithoutPatterns">
        /// If true the presence will be set even if appointment has no pattern and flag is set
		/// </param>
        public void UpdateAppointments(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate, bool a_doIgnoreSkipAppointmentsWithoutPatterns = false)
        {
            // All three rights are needed even when only one list is given. A failed check throws
            // before the try, so it reaches the caller instead of being logged.
            AccessCheck("Appointment.RightDelete", true);
            AccessCheck("Appointment.RightModify", true);
            AccessCheck("Appointment.RightCreate", true);

            // This is called outside the try, so anything it throws reaches the caller.
            HasValidLicense();

            try
            {
                var removedConferenceGuids = new List<ATGuid>();
                var changedConferences = new Dictionary<ATTSetupConference, SortedDictionary<DateTime, DateTime>>();
                var serialConferences = new Dictionary<ATGuid, List<ATTSetupConference>>();
                lock (m_appointments.SyncRoot)
                {
                    if (a_delete != null)
                    {
                        foreach (ATGuid guid in a_delete)
                        {
                            IntAppointment appointment = m_appointments[guid] as IntAppointment;
                            if (appointment != null)
                            {
                                // An appointment that has already ended adds no conference to the
                                // removal list, but it is still deleted locally by
                                // DeleteAppointmentInternal below.
                                if (appointment.ValidityPeriod.EndTime.CompareTo(DateTime.UtcNow) <= 0)
                                {
                                    if (Log.Module.IsDebugEnabled)
                                    {
                                        Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments",
                                                            $"Appointment {appointment.AppointmentGuid} for user {m_userName} is already ended at {appointment.ValidityPeriod.EndTime.ToLocalTime()} and will be ignored.");
                                    }
                                }
                                else
                                {
                                    AUPConference conference = appointment.GetData("SetupConference") as AUPConference;
                                    if (conference != null)
                                    {
                                        if (!conference.Guid.IsEmptyGuid && conference.OwnerGuid == m_userGuid)
                                        {
                                            removedConferenceGuids.Add(conference.Guid);
                                        }
                                    }
                                }
                            }
                            // Deletion runs for every guid, also for one that is not in
                            // m_appointments or has already ended. Deletes are done before adds,
                            // so a guid in both lists ends up added again.
                            DeleteAppointmentInternal(guid);
                        }
                    }

                    if (a_addOrUpdate != null)
                    {
                        foreach (var aupAppointment in a_addOrUpdate)
                        {
                            // Appointments whose end time is now or earlier in UTC are dropped
                            // without being stored.
                            if (aupAppointment.ValidityPeriod.EndTime.CompareTo(DateTime.UtcNow) <= 0)
                            {
                                if (Log.Module.IsDebugEnabled)
                                {
                                    Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments",
                                                        $"Appointment for user {m_userName} is already ended at {aupAppointment.ValidityPeriod.EndTime.ToLocalTime()} and will be ignored.");
                                }
                            }
                            else
                            {
                                var appointment = new IntAppointment(aupAppointment);

                                appointment.SetOwnerGuid(m_userGuid);
                                // An appointment that starts now or later always leaves this step
                                // with FirstTimeActive true.
                                if (appointment.ValidityPeriod.StartTime.CompareTo(DateTime.UtcNow) >= 0 &&
                                    !appointment.FirstTimeActive)
                                {
                                    if (Log.Module.IsDebugEnabled)
                                    {
                                        Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments",
                                                            $"Appointment for user {m_userName} has ValidityPeriod {appointment.ValidityPeriod.EndTime.ToLocalTime()}, but FirstTimeActive is 'false', setting FirstTimeActive to 'true'.");
                                    }
                                    // appointment with starttime in future and FirstTimeActive == false -> set FirstTimeActive to true
                                    appointment.SetFirstTimeActive(true);
                                }
                                bool ignoreSkip = a_doIgnoreSkipAppointmentsWithoutPatterns || appointment.OriginName == "Skype";

                                // With SkipAppointmentsWithoutPatterns set, appointments without a
                                // PatternName are neither stored nor saved, unless the bypass flag
                                // is set. Their conference data is still collected below.
                                if (!SkipAppointmentsWithoutPatterns || !string.IsNullOrEmpty(appointment.PatternName) || ignoreSkip)
                                {
                                    if (m_appointments.Contains(appointment.AppointmentGuid))
                                    {
                                        UpdateAppointmentInternal(appointment);
                                    }
                                    else
                                    {
                                        m_appointments.Add(appointment.AppointmentGuid, appointment);
                                        DBServices.AddAppointmentToDB(appointment);
                                    }
                                }

                                AUPConference conference = appointment.GetData("SetupConference") as AUPConference;
                                if (conference != null)
                                {
                                    if (!conference.Guid.IsEmptyGuid && conference.OwnerGuid == m_userGuid)
                                    {
                                        var serialConference = new ATTSetupConference(conference.Guid)
                                        {
                                            StartTime = appointment.ValidityPeriod.StartTime,
                                            ExpectedEndTime = appointment.ValidityPeriod.EndTime
                                        };
                                        if (appointment.TeamStatusText != null && !string.IsNullOrEmpty(appointment.TeamStatusText.Value))
                                        {
                                            serialConference.Subject = appointment.TeamStatusText.Value;
                                        }
                                        if (serialConferences.TryGetValue(conference.Guid, out List<ATTSetupConference> serialConferencesList))
                                        {
                                            serialConferencesList.Add(serialConference);
                                        }
                                        else
                                        {
                                            serialConferences.Add(conference.Guid, new List<ATTSetupConference> { serialConference });
                                        }
                                    }
                                }
                            }
                        }

                        // add serial conferences that didn't get new updated appointments
                        foreach (IntAppointment appointment in m_appointments.Values)
                        {
                            AUPConference conference = appointment.GetData("SetupConference") as AUPConference;
                            if (conference != null && !conference.Guid.IsEmptyGuid && conference.OwnerGuid == m_userGuid &&
                                serialConferences.TryGetValue(conference.Guid, out List<ATTSetupConference> serialConferencesList))
                            {
                                var alreadyExist = serialConferencesList.Any(
                                    listedConference => listedConference.StartTime == appointment.ValidityPeriod.StartTime);
                                if (!alreadyExist)
                                {
                                    var serialConference = new ATTSetupConference(conference.Guid)
                                    {
                                        StartTime = appointment.ValidityPeriod.StartTime,
                                        ExpectedEndTime = appointment.ValidityPeriod.EndTime
                                    };
                                    serialConferencesList.Add(serialConference);
                                }
                            }
                        }

                        // Calculate next start time of serial conferences
                        foreach (var serialList in serialConferences.Values)
                        {
                            if (serialList == null || serialList.Count == 0)
                            {
                                continue;
                            }

                            if (serialList.Count == 1)
                            {
                                // single conference without serial conferences
                                var conformingConference = serialList[0];
                                if (conformingConference != null)
                                {
                                    // A single occurrence is passed with a null schedule. The
                                    // receiver must tell it apart from a series whose remaining
                                    // dictionary is empty.
                                    changedConferences.Add(conformingConference, null);
                                    if (Log.Module.IsDebugEnabled)
                                    {
                                        Log.Module.LOG_DEBUG(
                                            "CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments",
                                            $"Added conference {conformingConference.DBGuid} for user {m_userName}. Start time {conformingConference.StartTime.ToLocalTime()}.");
                                    }
                                }
                            }
                            else
                            {
                                // serial conferences
                                var serialConferencesDictionary = new SortedDictionary<DateTime, DateTime>();
                                foreach (var serialConference in serialList)
                                {
                                    // SortedDictionary.Add throws ArgumentException on a duplicate
                                    // key, so two entries of one conference with the same start
                                    // time make the outer catch log the error and skip the
                                    // conference sync and StartUpdateCycle. Appointments already
                                    // added or deleted above stay changed.
                                    serialConferencesDictionary.Add(serialConference.StartTime, serialConference.ExpectedEndTime);
                                }
                                // serialList[0] is the first entry collected, not necessarily the
                                // earliest. Its times are overwritten below with the earliest
                                // pair, so the order of the list does not matter for the result.
                                var conformingConference = serialList[0];
                                if (conformingConference != null)
                                {
                                    // The dictionary is sorted by start time, so First() is the
                                    // earliest occurrence. It becomes the conference's own start
                                    // and end and is removed, so the passed dictionary holds only
                                    // the remaining occurrences. Example: starts 09:00, 10:00,
                                    // 11:00 give StartTime 09:00 and a dictionary of 10:00 and
                                    // 11:00 with Serial count 2.
                                    var actualStartEndTimesPair = serialConferencesDictionary.First();
                                    serialConferencesDictionary.Remove(actualStartEndTimesPair.Key);
                                    conformingConference.StartTime = actualStartEndTimesPair.Key;
                                    conformingConference.ExpectedEndTime = actualStartEndTimesPair.Value;
                                    changedConferences.Add(conformingConference, serialConferencesDictionary);
                                    if (Log.Module.IsDebugEnabled)
                                    {
                                        Log.Module.LOG_DEBUG(
                                            "CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments",
                                            $"Added serial conference {conformingConference.DBGuid} for user {m_userName}. Next start time {conformingConference.StartTime.ToLocalTime()}. Serial count {serialConferencesDictionary.Count}.");
                                    }
                                }
                            }
                        }
                    }
                }

                // The conference sync has its own catch, so a sync failure is only logged and
                // StartUpdateCycle still runs. The sync call happens outside the lock on
                // m_appointments.
                try
                {
                    if (removedConferenceGuids.Count > 0 || changedConferences.Count > 0)
                    {
                        using (var sc = ATContractWrapper<ISyncConference>.Create(ATObjectFactory.Instance.ServerObjects))
                        {
                           // The returned task is discarded and never awaited. Errors inside the
                           // asynchronous update are not seen by this catch, only those thrown
                           // while creating or starting it.
                           var _= sc.Interface.UpdateAsync(removedConferenceGuids, changedConferences);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments", new ATFormatString("Synchronisation of conferences error for {0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
                }
                StartUpdateCycle();
            }
            catch (Exception ex)
            {
                // Any other failure is only logged. The caller gets no exception, and the changes
                // made before the failure are kept.
                Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointments", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }
        }


        /// <summary>
		/// This methods updates the existing appointments by deleting the appointments
		/// specified by <c>a_delete</c> and adding the appointments specified by
		/// <c>a_addOrUpdate</c>. Thereby <c>a_delete</c> takes prescendence without any side effects to UMS.
		/// <para>
		/// Compare <see cref="UpdateAppointments" />.
		/// </para>
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />
		/// or an
		///		<see cref="AUPAccessDeniedException" />.
		/// </para>
		/// <para>
		/// To get more information about a problem you may have to write trace and log information
		/// to a file.
		/// </para>
		/// </summary>
		/// <param name="a_delete">
		///	Contains a <see cref="System.Collections.Generic.List{T}" /> with <see cref="ATGuid" />
		///	of the appointments which are to be deleted.
		///	<para>
		///	You may also pass a <c>null</c> reference.
		///	</para>
		///	</param>
		///	<param name="a_addOrUpdate">
		///	Contains a <see cref="System.Collections.Generic.List{T}" /> with <see cref="AUPAppointment" />
		///	of the appointments which are to be updated or added.
		///	<para>
		///	You may also pass a <c>null</c> reference.
		///	</para>
		///	<para>
		///	The passed <see cref="AUPAppointment" /> get copied to an internal data structure.
		///	Changing the <see cref="AUPAppointment" /> afterwards will have no effects.
		///	</para>
		/// </param>
		public void UpdateAppointmentsUserPresenceOnly(List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate)
		{
			AccessCheck("Appointment.RightDelete", true);
			AccessCheck("Appointment.RightModify", true);
			AccessCheck("Appointment.RightCreate", true);

		    HasValidLicense();

		    try
			{
                var changedConferences = new Dictionary<ATTSetupConference, SortedDictionary<DateTime, DateTime>>();
                var serialConferences = new Dictionary<ATGuid, List<ATTSetupConference>>();
                lock (m_appointments.SyncRoot)
				{
                    // Unlike UpdateAppointments, this collects no conference guids and never calls
                    // the conference sync. The two dictionaries above stay unused.
                    if (a_delete != null)
					{
						foreach ( ATGuid guid in a_delete)
						{
						    DeleteAppointmentInternal(guid);
						}
					}

                    if (a_addOrUpdate != null)
					{
						foreach ( AUPAppointment aupAppointment in a_addOrUpdate)
						{
							if (aupAppointment.ValidityPeriod.EndTime.CompareTo(DateTime.UtcNow) <= 0)
							{
							    if (Log.Module.IsDebugEnabled)
							    {
							        Log.Module.LOG_DEBUG("AUPUserPresence.UpdateAppointmentsUserPresence",
                                        $"Appointment for user {m_userName} is already ended at {aupAppointment.ValidityPeriod.EndTime.ToLocalTime()} and will be ignored.");
                                }
							}
							else
							{
								var appointment = new IntAppointment(aupAppointment);

								appointment.SetOwnerGuid(m_userGuid);
								if (appointment.ValidityPeriod.StartTime.CompareTo(DateTime.UtcNow) >= 0 &&
								    !appointment.FirstTimeActive)
								{
								    if (Log.Module.IsDebugEnabled)
								    {
								        Log.Module.LOG_DEBUG("AUPUserPresence.UpdateAppointmentsUserPresence",
                                            $"Appointment for user {m_userName} has ValidityPeriod {appointment.ValidityPeriod.EndTime.ToLocalTime()}, but FirstTimeActive is 'false', setting FirstTimeActive to 'true'.");
                                    }
                                    // appointment with starttime in future and FirstTimeActive == false -> set FirstTimeActive to true
                                    appointment.SetFirstTimeActive(true);
								}
							    // This has no Skype bypass, so with
							    // SkipAppointmentsWithoutPatterns set, an appointment without a
							    // pattern is always dropped here.
							    if (!SkipAppointmentsWithoutPatterns || !string.IsNullOrEmpty(appointment.PatternName))
							    {
							        if (m_appointments.Contains(appointment.AppointmentGuid))
							        {
							            UpdateAppointmentInternal(appointment);
							        }
							        else
							        {
							            m_appointments.Add(appointment.AppointmentGuid, appointment);
							            DBServices.AddAppointmentToDB(appointment);
							        }
							    }

							}
						}
					}
				}
				StartUpdateCycle();
			}
			catch (Exception ex)
			{
                Log.Module.LOG_ERROR("AUPUserPresence.UpdateAppointmentsUserPresenceOnly", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }
		}


		/// <summary>
		/// Deletes the appointment specified by its <see cref="ATGuid" />.
		/// <para>
		/// Depend on your access rights and the appointment actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />
		/// or an
		///		<see cref="AUPAccessDeniedException" />.
		/// </para>
		/// <para>
		/// To get more information about a problem you may have to write trace and log information
		/// to a file.
		/// </para>
		/// </summary>
		/// <param name="a_appointmentGuid">
		///  <see cref="ATGuid" /> of the appointment to be deleted.
		/// </param>
		public void DeleteAppointment(ATGuid a_appointmentGuid)
		{
			Log.Module.LOG_DEBUGHIGH("AUPUserPresence.DeleteAppointment", $"Deleting appointment {a_appointmentGuid} for user {m_userName}");

		    HasValidLicense();

		    try
			{
				lock (m_appointments.SyncRoot)
				{
					// An unknown guid is ignored with no rights check, but StartUpdateCycle still
					// runs.
					if (m_appointments.ContainsKey(a_appointmentGuid))
					{
						// Without the delete right, a user who may create appointments can still
						// delete those created by someone else. Appointments created by the owner
						// or by the two system users stay protected.
						if (!MayDeleteAppointment)
						{
							if ( ! MayCreateAppointment)
							{
								throw new AUPAccessDeniedException(m_userGuid.ToString());
							}

							IntAppointment appointment = m_appointments[a_appointmentGuid] as IntAppointment;
							if (appointment != null)
							{
								if (appointment.CreationUser == appointment.OwnerGuid
								    || appointment.CreationUser == ATServices.UserXSSystemGuid
								    || appointment.CreationUser == ATServices.UserXSExternalSystemAccessGuid)
								{
                                    Log.Module.LOG_DEBUGHIGH("AUPUserPresence.DeleteAppointment", $"It is not allowed to delete {appointment.ToString(m_userName, false)}");

									throw new AUPAccessDeniedException(m_userGuid.ToString());
								}

								Log.Module.LOG_DEBUGHIGH("AUPUserPresence.DeleteAppointment", $"{appointment.ToString(m_userName, false)} will be deleted\r\nCreationUser: {appointment.CreationUser}\r\nOwnerGuid: {appointment.OwnerGuid}");
							}
						}
						DeleteAppointmentInternal(a_appointmentGuid);
					}
				}
				StartUpdateCycle();
			}
			catch (AUPAccessDeniedException )
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteAppointment", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
			}
		}


		/// <summary>
		/// Deletes all appointments.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />
		/// or an
		///		<see cref="AUPAccessDeniedException" />.
		/// </para>
		/// <para>
		/// To get more information about a problem you may have to write trace and log information
		/// to a file.
		/// </para>
		/// </summary>
		public void DeleteAllAppointments()
		{
			AccessCheck("Appointment.RightDelete", true);

		    HasValidLicense();

		    // This only clears the store and the database when m_appointments exists. The database
		    // delete and StartUpdateCycle run outside the lock.
		    if (m_appointments != null)
			{
				lock (m_appointments.SyncRoot)
				{
					foreach (ATGuid guid in m_appointments.Keys.Cast<ATGuid>().ToList())
					{
						DeleteAppointmentInternal(guid);
					}
				}

				DBServices.DeleteAllAppointmentsFromDB(m_userGuid);
				StartUpdateCycle();
			}
		}


		/// <summary>
		/// Returns the current appointment.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public AUPAppointment CurrentAppointment
		{
			get
			{
				AccessCheck("Appointment.RightRead", true);

				CheckAppointmentConsistence();

				// This returns a clone, so callers cannot change the stored current appointment
				// through it.
				return ((AUPAppointment)m_actualAppointment).Clone();
			}
		}


		/// <summary>
		/// Returns the guid of the current appointment.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public ATGuid CurrentAppointmentGuid
		{
			get
			{
				AccessCheck("Appointment.RightRead", true);

				CheckAppointmentConsistence();

				return m_actualAppointment.AppointmentGuid;
			}
		}


		/// <summary>
		/// Deletes all appointments of an user according to specified flags.
		/// </summary>
		/// <param name="a_flags">
		///	Contains a combination on <see cref="AUPAddAppointmentFlags" />.
		/// </param>
		public void DeleteCurrentAppointments(AUPAddAppointmentFlags a_flags)
		{

			// The away-when-inactive deletion runs before, and apart from, the license check and
			// the early return below.
			if ((a_flags & AUPAddAppointmentFlags.DeleteAwayWhenInactive) != 0)
			{
				DeleteCurrentAwayWhenInactive(string.Empty);
			}

			if ((a_flags & (AUPAddAppointmentFlags.DeleteManualAppointments | AUPAddAppointmentFlags.DeleteExtAppointments | AUPAddAppointmentFlags.DisableExtAppointments)) == 0)
			{
				return;
			}

		    HasValidLicense();

		    try
			{
				lock (m_appointments.SyncRoot)
				{
					DateTime dt = DateTime.UtcNow;
					ATGuidCollection deleteList = new ATGuidCollection();
					foreach (IntAppointment appointment in m_appointments.Values)
					{
						// An appointment counts as external when it has a non-empty OriginName.
						bool appointmentExt = (appointment.OriginName.Length > 0);
						// Manual appointments with the standard signed-on or signed-off status are
						// never touched. External ones are handled whatever their status.
						if ((appointment.StatusGuid != IntUserPresenceServices.Instance.StdSignedOnStatusGuid && appointment.StatusGuid != IntUserPresenceServices.Instance.StdSignedOffStatusGuid) ||
							appointmentExt)
						{
							if (appointment.ValidityPeriod.IsDateIncluded(dt) && appointment.Active)
							{
								// The delete flags take precedence over DisableExtAppointments. An
								// external appointment that is to be disabled is rolled back and
								// kept inactive, not removed.
								if ((appointmentExt && ((a_flags & AUPAddAppointmentFlags.DeleteExtAppointments) != 0)) ||
									(!appointmentExt && ((a_flags & AUPAddAppointmentFlags.DeleteManualAppointments) != 0)))
								{
									deleteList.Add(appointment.AppointmentGuid);
								}
								else if (appointmentExt && ((a_flags & AUPAddAppointmentFlags.DisableExtAppointments) != 0))
								{
									RollbackAppointmentData(appointment.AppointmentGuid, appointment.GetDataEnumerator(), appointment.StatusGuid);
									appointment.Active = false;
									DBServices.UpdateAppointmentInDB(appointment);
								}
							}
						}
					}
					// Deletion happens after the loop so that m_appointments.Values is not changed
					// while it is being enumerated.
					foreach (ATGuid appointmentGuid in deleteList)
					{
						DeleteAppointmentInternal(appointmentGuid);
					}
				}
			}
			catch (Exception ex)
			{
			    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteCurrentAppointments", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
            }
		}


		/// <summary>
		/// Returns the appointment data identified by <paramref name="a_identifier" /> for the
		/// current appointment.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		/// <param name="a_identifier">
		/// The identifier of the appointment data you want to be returned.
		/// </param>
		/// <returns>
		/// Returns the appointment data if existing, otherwise a <c>null</c> reference is returned.
		/// </returns>
		public AUPAppointmentData GetCurrentAppointmentData(string a_identifier)
		{
			AccessCheck("Appointment.RightRead", true);

			CheckAppointmentConsistence();

			IAUPAppointmentData data = m_actualAppointment.GetData(a_identifier);
			return (data == null) ? null : data.Clone();
		}


		/// <summary>
		/// The specified appointment data are set with the <paramref name="a_data" /> specified
		/// to the current appointment.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		/// <param name="a_data">
		/// The appointment data to set.
		/// </param>
		public void SetCurrentAppointmentData(AUPAppointmentData a_data)
		{
			// A null argument, or no current appointment, returns before any access or license
			// check.
			if (a_data == null || m_actualAppointment == null)
			{
				return;
			}

			AccessCheck("Appointment.RightModify", true);

		    HasValidLicense();

		    CheckAppointmentConsistence();

			IAUPAppointmentData data = m_actualAppointment.GetData(a_data.Identifier);
			// When the content is unchanged, nothing is written or fired.
			if (data != null && data.CompareContent(a_data))
			{
				return;
			}

			if ( ! MaySetAppointmentData(m_userGuid,ATGuid.EmptyGuid(),a_data.Identifier))
			{
				throw new AUPAccessDeniedException(m_userGuid.ToString());
			}

			// Only CallForwarding and AgentState are activated at once. Other identifiers are just
			// stored.
			switch (a_data.Identifier)
			{
				case "CallForwarding":
				case "AgentState":
					ActivateAppointmentData(m_actualAppointment.AppointmentGuid, m_actualAppointment.CreationUser, a_data);
					break;
			}

			m_actualAppointment.SetData(a_data);
			DBServices.UpdateAppointmentInDB(m_actualAppointment);

            ATFormatString info = new ATFormatString("{0}\r\n{1}\r\nData:{2}", ResX.Ids_AppointmentText(m_actualAppointment.PatternName), ResX.Ids_UserNameText(m_userName), a_data.ToString());
            Log.Module.LOG_INFO("CALBEREL.Atlas.UserPresence.AUPUserPresence.SetCurrentAppointmentData", info);

            IntUserPresenceServices.Instance.FireOnAppointmentStatusChanged(new ATGuidCollection(m_userGuid.ToString()));
        }


        /// <summary>
		/// Returns the current appointment pattern.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public AUPAppointmentPattern GetAppointmentPattern(ATGuid a_appointmentPatternGuid)
		{
			AccessCheck("AppointmentPattern.RightRead", true);

			lock (m_patternsLock)
			{
				// The lookup yields null for an unknown guid, and null is returned then.
				AUPAppointmentPattern pattern = m_patterns[a_appointmentPatternGuid] as AUPAppointmentPattern;
				if ( pattern != null)
				{
					return pattern.Clone();
				}
			}
			return null;
		}


		/// <summary>
		/// Returns a snapshot of all existing <see cref="AUPAppointmentPattern" />.
		/// The returned <see cref="AUPAppointmentPattern" />s are snapshot from the time of
		/// calling and will not reflect later changes on them.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public AUPAppointmentPatternCollection AppointmentPatterns
		{
			get
			{
				AccessCheck("AppointmentPattern.RightRead", true);

				AUPAppointmentPatternCollection patternSnapshots = new AUPAppointmentPatternCollection();
				try
				{
					lock (m_patternsLock)
					{
						foreach (AUPAppointmentPattern pattern in m_patterns.Values)
						{
							if (pattern != null)
							{
								patternSnapshots.Add(pattern.Clone());
							}
						}
					}
				}
				catch (Exception ex)
				{
				    Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.AppointmentPatterns_get", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
				}
				return patternSnapshots;
			}
			set
			{
				AccessCheck("AppointmentPattern.RightDelete", true);

				AccessCheck("AppointmentPattern.RightModify", true);

				AccessCheck("AppointmentPattern.RightCreate", true);

			    HasValidLicense();

			    try
				{
					lock (m_patternsLock)
					{
						// Every pattern is checked before anything is changed, so an invalid or
						// duplicate name throws with m_patterns untouched. The name check compares
						// each pair twice, which is O(n²).
						for (int i = 0; i < value.Count; i++)
						{
							if (value[i].Name == string.Empty)
							{
								throw new ArgumentException("a_pattern.Name");
							}

							ATGuid statusGuid = value[i].StatusGuid;
							if (statusGuid.IsEmptyGuid || IntUserPresenceServices.Instance.GetAppointmentStatus(value[i].StatusGuid) == null)
							{
								throw new ArgumentException("a_pattern.StatusGuid");
							}

							for (int j= 0; j < value.Count; j++)
							{
								if (value[i].Name == value[j].Name && i != j)
								{
									throw new ArgumentException(ResX.Ids_AUPAppointmentPatternNameExistException(value[i].Name));
								}
							}
						}

						ATGuidCollection deleteList = new ATGuidCollection();
						foreach (ATGuid guid in m_patterns.Keys)
						{
							deleteList.Add(guid);
						}

						for (int i = 0; i < value.Count; i++)
						{
							IntAppointmentPattern pattern = new IntAppointmentPattern(value[i]);
							pattern.OwnerGuid = m_userGuid;

							// For an existing pattern, the stored instance is kept after
							// UpdatePatternInternal and moved to position i, so the order of the
							// list matches value.
							if (m_patterns.Contains(pattern.AppointmentPatternGuid))
							{
								UpdatePatternInternal(pattern);
								IntAppointmentPattern oldPattern = m_patterns[pattern.AppointmentPatternGuid] as IntAppointmentPattern;
								m_patterns.Remove(pattern.AppointmentPatternGuid);
								m_patterns.Insert(i, pattern.AppointmentPatternGuid, oldPattern);
							}
							else
							{
								m_patterns.Insert(i, pattern.AppointmentPatternGuid, pattern);
							}
							deleteList.Remove(pattern.AppointmentPatternGuid);
						}

						// Patterns missing from value are removed, except default patterns with
						// the pause, booked, signed-off or signed-on standard status. Those stay
						// and are written back with the rest.
						foreach (ATGuid guid in deleteList)
						{
							IntAppointmentPattern pattern = m_patterns[guid] as IntAppointmentPattern;
							if (pattern == null || (pattern.Default &&  (pattern.StatusGuid == IntUserPresenceServices.Instance.StdPauseStatusGuid || 
								pattern.StatusGuid == IntUserPresenceServices.Instance.StdBookedStatusGuid ||
								pattern.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid ||
								pattern.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)))
							{
								continue;
							}
							m_patterns.Remove(guid);
						}

						// The whole set, with its new order, replaces the user's patterns in the
						// database.
						DBServices.OverwritePatternsInDB(m_userGuid, m_patterns.Values);
					}

					IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection { m_userGuid });
				}
				catch (ArgumentException )
				{
					throw;
				}
				catch (Exception ex)
				{
					Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.AppointmentPatterns_set", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
				}
			}
		}


		/// <summary>
		/// The <see cref="AUPAppointmentPattern" /> will be added to the user.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public void AddAppointmentPattern(AUPAppointmentPattern a_pattern)
		{
			if (a_pattern == null)
			{
				return;
			}

			AccessCheck("AppointmentPattern.RightCreate", true);

		    HasValidLicense();

		    try
			{
				lock (m_patternsLock)
				{
                    if (a_pattern.Name == string.Empty)
                    {
                        throw new ArgumentException("a_pattern.Name");
                    }
                    
                    ATGuid statusGuid = a_pattern.StatusGuid;
					if (statusGuid.IsEmptyGuid || IntUserPresenceServices.Instance.GetAppointmentStatus(a_pattern.StatusGuid) == null)
					{
						throw new ArgumentException("a_pattern.StatusGuid");
					}

                    // Names must be unique among the user's patterns. The comparison is ordinal
                    // and case-sensitive.
                    foreach (IntAppointmentPattern pattern in m_patterns.Values)
					{
						if (a_pattern.Name == pattern.Name)
						{
							throw new ArgumentException(ResX.Ids_AUPAppointmentPatternNameExistException(a_pattern.Name));
						}
					}

					// A pattern whose guid already exists is silently not added, but
					// FireOnConfigChanged still fires.
					if ( ! m_patterns.Contains(a_pattern.AppointmentPatternGuid))
					{
						IntAppointmentPattern pattern = new IntAppointmentPattern(a_pattern);
						pattern.OwnerGuid = m_userGuid;
					
						m_patterns.Add(pattern.AppointmentPatternGuid,pattern);

						DBServices.AddPatternToDB(pattern);
						DBServices.SavePatternsOrderToDB(m_userGuid,m_patterns.Keys);
					}
				}
				IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection { m_userGuid });
			}
			catch (ArgumentException )
			{
				throw;
			}
			catch (Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.AddAppointmentPattern", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
			}
		}


		/// <summary>
		/// The values of the appointment pattern specified will be updated.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public void UpdateAppointmentPattern(AUPAppointmentPattern a_pattern)
		{
			// Patterns that are not marked dirty return without any access or license check.
			if (a_pattern == null || ! a_pattern.IsDirty)
			{
				return;
			}

			AccessCheck("AppointmentPattern.RightModify", true);

		    HasValidLicense();

		    lock (m_patternsLock)
			{
			    // The validation sits inside the loop, so with no stored patterns an invalid name
			    // or status is never checked. Such a pattern then throws
			    // AUPNoObjectForThisGuidException instead.
			    foreach (IntAppointmentPattern pattern in m_patterns.Values)
				{
                    if (a_pattern.Name == string.Empty)
                    {
                        throw new ArgumentException("a_pattern.Name");
                    }
                    
                    ATGuid statusGuid = a_pattern.StatusGuid;
					if (statusGuid.IsEmptyGuid || IntUserPresenceServices.Instance.GetAppointmentStatus(a_pattern.StatusGuid) == null)
					{
						throw new ArgumentException("a_pattern.StatusGuid");
					}

					if (a_pattern.Name == pattern.Name && a_pattern.AppointmentPatternGuid != pattern.AppointmentPatternGuid)
					{
						throw new ArgumentException(ResX.Ids_AUPAppointmentPatternNameExistException(a_pattern.Name));
					}
				}

				if (m_patterns.Contains(a_pattern.AppointmentPatternGuid))
				{
					IntAppointmentPattern pattern = new IntAppointmentPattern(a_pattern);
					UpdatePatternInternal(pattern);
				}
				else
				{
					throw new AUPNoObjectForThisGuidException(a_pattern.AppointmentPatternGuid.ToString());
				}
			}

			IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection { m_userGuid });
		}


		/// <summary>
		/// The <see cref="AUPAppointmentPattern" /> with its <see cref="ATGuid" /> will be deleted.
		/// <para>
		/// Depend on your access rights and the appointments actually provided by the
		/// user this method throws an
		///		<see cref="CALBEREL.Atlas.AccessControl.Rights.AccessDeniedException" />.
		/// </para>
		/// </summary>
		public void DeleteAppointmentPattern(ATGuid a_appointmentPatternGuid)
		{
			AccessCheck("AppointmentPattern.RightDelete", true);

		    HasValidLicense();

		    try
			{
				lock (m_patternsLock)
				{
					if (m_patterns.Contains(a_appointmentPatternGuid))
					{
						// A pattern still used in the configuration is silently kept. The config
						// change still fires.
						if (!IsUsedInConfig(a_appointmentPatternGuid))
						{
							m_patterns.Remove(a_appointmentPatternGuid);

							DBServices.DeletePatternFromDB(a_appointmentPatternGuid);
							DBServices.SavePatternsOrderToDB(m_userGuid,m_patterns.Keys);
						}
					}
				}
				IntUserPresenceServices.Instance.FireOnConfigChanged(new ATGuidCollection { m_userGuid });
			}
			catch (Exception ex)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteAppointmentPattern", new ATFormatString("{0}\r\n{1}", ResX.Ids_UserNameText(m_userName), ex.ToString()));
			}
		}
	}
}
