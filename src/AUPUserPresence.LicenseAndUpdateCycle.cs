/*
 * Gates access to one user's presence on a license and periodically recomputes which appointment
 * is current and which comes next. StartUpdateCycle holds a lock on the instance while it runs. It
 * prunes expired or foreign inactive appointments and injects a signed-off appointment when
 * nothing covers the present moment. It then picks the current and next appointments, fires a
 * change event and schedules the following cycle. The appointment map is shared with the update
 * and delete helpers, which all lock its SyncRoot and mirror changes to the database through
 * DBServices. License checks throw AUPAccessDeniedNoLicenseException when the feature client is
 * missing or has not been requested.
 */
using System;
using System.Collections;
using System.Security;
using System.Security.Permissions;
using System.Xml.Schema;
using System.Linq;
using System.Text;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Configuration;
using CALBEREL.Atlas.Resource;
using CALBEREL.Atlas.Security;
using CALBEREL.Atlas.License;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>
	/// AUPUserPresence class contain the complete informations about the user presence of one atlas user.
	/// </summary>
	public partial class AUPUserPresence : IAUPUserPresence
	{
		#region license management

		/// <summary>
		/// Check if valid license is available.
		/// </summary>
		private void HasValidLicense()
		{
			// system access needs no license check
			try
			{
				// A system token skips all license checks; an exception while reading the token is
				// swallowed, so the method falls through to the normal checks instead of failing.
				if (ATAuthenticationServices.SecurityAccessToken.IsSystem == true)
				{
					return;
				}
			}
			catch (Exception)
			{
			}
			// throws always an exception if not valid
			IsLicenseAvailable(m_userGuid);
			// When the calling client is a different user than this presence's owner, both must
			// hold a license; the first failing check throws, so the second never runs.
			ATGuid clientGuid = ATAuthenticationServices.ClientIdentity.UserGuid;
			if (clientGuid != m_userGuid)
			{
				// throws allways an exception if not valid
				IsLicenseAvailable(clientGuid);
			}
		}

		/// <summary>
		/// Check if a valid license is available. Throws an exception if not valid.
		/// </summary>
		/// <param name="a_userGuid">GlobalUserIdentifier for succsessfully checking in.</param>
		private void IsLicenseAvailable(CALBEREL.Atlas.ATGuid a_userGuid)
		{
			try
			{
				AUPUserPresence userPresence = null;
				// Another user's presence object is fetched from the service singleton; if that
				// lookup yields null, no check runs and the method returns without throwing.
				if (a_userGuid != m_userGuid)
				{
					userPresence = (AUPUserPresence) IntUserPresenceServices.Instance.GetUserPresence(a_userGuid);
				}
				else
				{
					userPresence = this;
				}
				if (userPresence != null)
				{
					userPresence.IsLicenseAvailable();
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Check if a valid license is available.
		/// </summary>
		/// <exception cref="AUPAccessDeniedNoLicenseException">
		/// Thrown when there is no license available or license is not valid.
		/// </exception>
		private void IsLicenseAvailable()
		{
			Log.Module.LOG_DEBUGHIGH(
					"IsLicenseAvailable",
					String.Format("Überprüfe Lizenzstatus für Benutzer {0}...", (m_userName ?? m_userGuid.ToString())));

			// Any license state other than not-requested passes this check, so it only tests that
			// a license was at least requested for the user.
			if (m_license == null || m_license.LicenseState == ATSingleLicenseClient.enumLicenseState.enumNotRequested)
			{
				LogLicenseErrorState("AUPUserPresence.IsLicenseAvailable()");
				// The exception carries the user name, or the guid string when no name is set.
				throw new AUPAccessDeniedNoLicenseException(m_userName ?? m_userGuid.ToString());
			}
		}

		/// <summary>
		/// Logs the license error state to log module.
		/// </summary>
		/// <param name="a_source">Source.</param>
		private void LogLicenseErrorState(string a_source)
		{
			try
			{
				// The message always states whether the client is null and adds the state line
				// only when a client exists.
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("No license for user: {0}", m_userGuid);
				sb.AppendLine();
				sb.AppendFormat("m_license == null: {0}", (m_license == null));
				sb.AppendLine();
				if (m_license != null)
				{
					sb.AppendFormat("m_license State:   {0}", m_license.LicenseState);
					sb.AppendLine();
				}
				// An error while building or writing this log entry is itself logged rather than
				// thrown, so the caller's subsequent exception is still raised.
				Log.Module.LOG_ERROR(a_source, ResX.Ids_EmptyResourceObj(sb.ToString()));
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR(a_source, e);
			}
		}

		/// <summary>
		/// Check if there are needed one license and create it.
		/// </summary>
		internal void CheckAndCreateLicense()
		{
			try
			{
				// The feature client is created at most once and reused afterwards. If creation
				// fails, the error is only logged and m_license stays null, so every later
				// IsLicenseAvailable call throws the no-license exception.
				if (m_license == null)
				{
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.CheckAndCreateLicense", String.Format("Requesting license for user '{0}'", this.m_userGuid));
					m_license = ATLicenseServices.CreateFeatureClient(new ATLicenseFeatureRequest(ATFeature.enumUserPresence, m_userGuid));
					Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.CheckAndCreateLicense", String.Format("License for user '{0}' created", this.m_userGuid));
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.CheckAndCreateLicense" + " User: " + m_userName, e);
			}
		}

		#endregion

		#region internal methods

		private bool IsDeinitialized
		{
			// A presence is treated as torn down once its user guid has been reset to the empty
			// guid; the update cycle then does nothing.
			get { return this.m_userGuid == ATGuid.Empty; }
		}

		/// <summary>
		/// Start the update cycle for updating the user presence informations.
		/// </summary>
		internal void StartUpdateCycle()
		{
			// The instance lock keeps cycles for one user from overlapping; the SyncRoot locks
			// taken inside are separate monitors, and the same thread may re-enter them.
			lock (this)		// update zyklus nicht reentrantfähig
			{
				if (IsDeinitialized == true)
				{
					return;
				}
				// Every telephony batch opened here is closed in the finally block, so an
				// exception logged by the outer catch still finishes the batch.
				Telephony.StartBatch(UserGuid);

				try
				{
					bool statusChanged = false;

					// Pruning runs first so that expired appointments are not counted as covering
					// the present moment in the check below.
					DeleteOldAppointments();

					lock (m_appointments.SyncRoot)
					{
						// If no appointment is both active and valid now, a signed-off appointment
						// with an unlimited period is added. GetNewActualAppointment repeats a
						// similar check that ignores the active flag, so this one also covers the
						// case where only inactive appointments span the current time.
						if (m_appointments.Count == 0 ||
							!(from IntAppointment app in m_appointments.Values
							  where (app.ValidityPeriod.IsDateIncluded(DateTime.UtcNow)) && app.Active
							  select app).Any())
						{
							SetLoggedOffAppointment();
						}
					}

					// True when the chosen current appointment differs in content from the
					// previous one.
					statusChanged = GetNewActualAppointment();

					// If selection found nothing, the first signed-on or signed-off appointment in
					// map order becomes current, regardless of its period or active flag.
					if (m_actualAppointment == null)
					{
						Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.StartUpdateCycle", new ATFormatString("{0}\r\n{1}",
																						ResX.Ids_UserNameText(m_userName),
																						ResX.Ids_CurrentAppointmentIsNull));
						lock(m_appointments.SyncRoot)
						{
							foreach (IntAppointment appointment in m_appointments.Values)
							{
								// try to find logon or logoff appointment
								if (appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
									appointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
								{
									m_actualAppointment = appointment;
									break;
								}
							}
						}

					}

					// Set WorkstationStatus in teamStatus in ResPresence
					if (m_actualAppointment != null && m_actualAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
					{
						// Workstation status is set for everything only when the current
						// appointment is a signed-on one.
						SetWorkstationAll(true);
					}

					// The non-short-circuit |= makes GetNextAppointment and the workstation reset
					// run even when the status has already changed.
					statusChanged |= GetNextAppointment();
					statusChanged |= this.GetAndResetWorkstationChangePending();

					if (statusChanged == true)
					{
						// Fire batched event
						try
						{
							// The event carries only this user's guid; exceptions from handlers
							// are discarded so that scheduling below still happens.
							IntUserPresenceServices.Instance.FireOnAppointmentStatusChanged(new ATGuidCollection(new string[]
																								{
																									m_userGuid.ToString()
																								}));
						}
						catch
						{}
					}

					// Calculate next update cycle.
					DateTime utcNow = DateTime.UtcNow;
					// The default wake-up is the end of the current appointment, and the next
					// appointment may pull it earlier.
					DateTime utcCycleTime = m_actualAppointment.ValidityPeriod.EndTime;
					try
					{
						if (m_nextAppointment != null)
						{
							Log.Module.LOG_DEBUGHIGH("StartUpdateCycle", String.Format("Next appointment for user {0} is {1}.", (m_userName ?? m_userGuid.ToString()), m_nextAppointment.ToString((m_userName ?? m_userGuid.ToString()), false)));

							// A future next appointment moves the wake-up to its start if that is
							// earlier. Example: now 12:00, current ends 18:00, next starts 14:00,
							// so the wake-up is 14:00. A next appointment that has already started
							// uses its end instead, if earlier: next ends 13:00, so the wake-up is
							// 13:00.
							if (m_nextAppointment.ValidityPeriod.StartTime.CompareTo(utcNow) > 0)
							{
								if (m_nextAppointment.ValidityPeriod.StartTime.CompareTo(m_actualAppointment.ValidityPeriod.EndTime) < 0)
								{
									utcCycleTime = m_nextAppointment.ValidityPeriod.StartTime;
								}
							}
							else
							{
								if (m_nextAppointment.ValidityPeriod.EndTime.CompareTo(m_actualAppointment.ValidityPeriod.EndTime) < 0)
								{
									utcCycleTime = m_nextAppointment.ValidityPeriod.EndTime;
								}
							}
						}
						// A wake-up at or before now throws only to reach the catch, which
						// reschedules 30 seconds from now.
						if (utcCycleTime.CompareTo(utcNow) <= 0)
						{
							throw new ApplicationException();
						}
						// A wake-up more than a day away, for example from a very long or
						// unlimited period, is capped at now plus one day, so the cycle reruns at
						// least daily.
						if (utcCycleTime.Subtract(utcNow).TotalDays > 1)
						{
							// calculating the cyclic time only for maximal one day
							utcCycleTime = utcNow.AddDays(1);
						}
					}
					catch
					{
						Log.Module.LOG_DEBUGHIGH("StartUpdateCycle", String.Format("Next update cycle for user {0} is in the past. utcCycleTime: '{1}' utcNow: '{2}'. Adding 30 seconds.", (m_userName ?? m_userGuid.ToString()), utcCycleTime, utcNow));
						utcCycleTime = utcNow.AddSeconds(30);
					}
					Log.Module.LOG_DEBUGHIGH("StartUpdateCycle", String.Format("Next update cycle for user {0} is scheduled for '{1}' utcNow is '{2}'.", (m_userName ?? m_userGuid.ToString()), utcCycleTime, utcNow));

					// The data processor receives the time by reference and may adjust it; the
					// resulting value is what gets registered with the service.
					m_dataProcessor.StartUpdateCycle(utcNow, ref utcCycleTime);
					IntUserPresenceServices.Instance.UpdateCycleInterval(m_userGuid, utcCycleTime);

					// With no logged-on appointment, every non-null presence info entry is reset.
					if (LoggedOnAppointmentExists == false)
					{
						lock (m_presenceInfoMap.SyncRoot)
						{
							foreach (PresenceInfo pi in m_presenceInfoMap.Values)
							{
								if (pi != null)
								{
									pi.Reset();
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					// An exception before UpdateCycleInterval means no new interval is registered
					// by this run.
					Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.StartUpdateCycle" + " User: " + m_userName, e);
				}
				finally
				{
					Telephony.FinishBatch(UserGuid);
				}
			}
		}

		/// <summary>
		/// Fill the member AUPAppointment m_actualAppointment with the current informations of the database for the user. It search over the availbable appointments for the user to get the new one.
		/// </summary>
		/// <returns>TRUE if a new appointment is available, otherwise FALSE.</returns>
		private bool GetNewActualAppointment()
		{
			try
			{
				// One timestamp is used for both the fallback check and the selection loop, so
				// they agree on what counts as now.
				DateTime curTime = DateTime.UtcNow;
				IntAppointment newAppointment = null;
				bool result;

				lock(m_appointments.SyncRoot)
				{
					// This check ignores the active flag: the signed-off appointment is only added
					// when nothing at all covers the current time.
					if (m_appointments.Count == 0 ||
						!(from IntAppointment app in m_appointments.Values
						  where (app.ValidityPeriod.IsDateIncluded(curTime))
						  select app).Any() )
					{
						SetLoggedOffAppointment();
					}

					// Among active appointments valid now, precedence is: sick over everything,
					// then holiday, then other statuses, and signed-on or signed-off last.
					// Priority, origin, period specificity and creation date decide within a tier.
					foreach (IntAppointment app in m_appointments.Values)
					{
						if (app.Active && app.ValidityPeriod.IsDateIncluded(curTime))
						{
							if (newAppointment == null)
							{
								newAppointment = app;
							}
							else if (app.AppointmentGuid != newAppointment.AppointmentGuid) // !! same appointment can be in the list twice
							{
								// A sick candidate is kept against any non-sick appointment; two
								// sick appointments fall through to the priority comparison.
								if (newAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
								{
									if (app.StatusGuid != IntUserPresenceServices.Instance.StdSickStatusGuid)
									{
										continue;
									}
								}
								else if (newAppointment.StatusGuid == IntUserPresenceServices.Instance.StdHolidayStatusGuid)
								{
									// A holiday candidate yields only to sick and skips every
									// status except another holiday, which goes on to the priority
									// comparison.
									if (app.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
									{
										newAppointment = app;
										continue;
									}
									else if (app.StatusGuid != IntUserPresenceServices.Instance.StdHolidayStatusGuid)
									{
										continue;
									}
								}
								else
								{
									// Any other candidate is displaced at once by a holiday or
									// sick appointment.
									if (app.StatusGuid == IntUserPresenceServices.Instance.StdHolidayStatusGuid ||
										app.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
									{
										newAppointment = app;
										continue;
									}
								}

								// atWork marks a signed-on or signed-off candidate;
								// validAlternative marks the same for the appointment being
								// examined.
								bool atWork = (newAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
											   newAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid);
								bool validAlternative = (app.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
														 app.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid);

								// A signed-on or signed-off candidate loses to any appointment of
								// a different status, except a signed-on or signed-off one whose
								// origin name is empty. Example: candidate signed-off and app
								// busy, so app wins. Candidate signed-on and app signed-off with
								// empty origin, so app is skipped.
								if (atWork)
								{
									// LoggedOff/On must lose to all other ones (except sick and holiday, handled above), 
									//  but there might be other logoff appointments of the same type which we may prefer depending on their origin
									//  (e.g. skype, telephony, outlook, notes)
									if (newAppointment.StatusGuid != app.StatusGuid)
									{
										// If the origin name is empty, do not prefer this LogonOff/LogoffAppointment, but take the possibly other one
										if ((app.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid ||
											 app.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
											&& String.IsNullOrEmpty(app.OriginName))
										{
											continue;
										}

										newAppointment = app;
										continue;
									}
								}

								// The priority comparison is skipped only when the app is
								// signed-on or signed-off with a status different from the
								// candidate. A non-work candidate is therefore never displaced by
								// a signed-on or signed-off appointment.
								if (!(validAlternative && (app.StatusGuid != newAppointment.StatusGuid)))
								{
									if (app.Priority > newAppointment.Priority)
									{
										newAppointment = app;
									}
									else if (app.Priority == newAppointment.Priority)
									{
										// On equal priority the tie-breakers run in order. First,
										// the fixed telephony origin wins when the prioritize flag
										// is set. Next, the more specific period wins. If neither
										// period is more specific, the later creation date wins:
										// equal periods created at 09:00 and 10:00 resolve to
										// 10:00.
										if (m_prioritizeSkypeTelephonyStatus && app.OriginName.Equals("Skype:Telephony"))
										{
											newAppointment = app;
										}
										else if (m_prioritizeSkypeTelephonyStatus && newAppointment.OriginName.Equals("Skype:Telephony"))
										{
											continue;
										}
										else if (app.ValidityPeriod.IsMoreSpecificAs(newAppointment.ValidityPeriod))
										{
											newAppointment = app;
										}
										else if (!newAppointment.ValidityPeriod.IsMoreSpecificAs(app.ValidityPeriod))
										{
											if (app.CreationDateUTC > newAppointment.CreationDateUTC)
											{
												newAppointment = app;
											}
										}
									}
								}
							}
						}
					}

					// When no active appointment covers now, the current appointment is left as it
					// was, false is returned, and no first-time flag is touched.
					if (newAppointment == null)
					{
						ATFormatString message = new ATFormatString(String.Format("newAppointment is null. m_appointments contains {0} appointments. m_actualAppointment is {1}",
																m_appointments.Count, m_actualAppointment == null ? "null" : m_actualAppointment.StatusGuid.ToString()));
						Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNewActualAppointment", message);
						return false;
					}
					// The result reports a content change, not just a different object.
					result = (!newAppointment.CompareContent(m_actualAppointment));
					if (result == true)
					{
						if (Log.Module.IsDebugEnabled)
						{
							ATFormatString message = new ATFormatString(CreateLogEntry(newAppointment, m_actualAppointment));
							Log.Module.LOG_DEBUG("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNewActualAppointment", message);
						}

						// Data from the previous current appointment is merged in by
						// MergeAppointmentData's rules before the new current is persisted.
						MergeAppointmentData(newAppointment, m_actualAppointment);
						DBServices.UpdateAppointmentInDB(newAppointment);

						//#14064, make CallForwarding and AgentState active again, if the appointment is first time active
						IEnumerator enumerator = newAppointment.GetDataEnumerator();
						enumerator.Reset();
						while (enumerator.MoveNext() == true)
						{
							AUPAppointmentData appData = enumerator.Current as AUPAppointmentData;
							if (appData != null)
							{
								switch (appData.Identifier)
								{
									case (AUPCallForwarding.IdentifierConst):
									case (AUPAgentState.IdentifierConst):
										if (newAppointment.FirstTimeActive)
										{
											this.ActivateAppointmentData(newAppointment.AppointmentGuid, newAppointment.CreationUser, appData);
										}
										break;
								}
							}
						}
					}

					// The flag is cleared and persisted whenever a current appointment is chosen,
					// changed or not, so reactivation happens once per activation.
					newAppointment.SetFirstTimeActive(false);
					DBServices.UpdateFirstTimeActiveFlagInDB(newAppointment);

					m_actualAppointment = newAppointment;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNewActualAppointment", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
				return false;
			}
		}

		/// <summary>
		/// Copys the not webclient defined data of the source appointment to the dest appointment
		/// </summary>
		/// <param name="a_dest">The dest.</param>
		/// <param name="a_src">The SRC.</param>
		private void CopyAppointmentData(AUPAppointment a_dest, AUPAppointment a_src)
		{
			// Clones of every data entry except company status text are copied to the destination.
			if (a_dest == null || a_src == null)
			{
				return;
			}

			try
			{
				IEnumerator enumerator = a_src.GetDataEnumerator();
				enumerator.Reset();
				while (enumerator.MoveNext())
				{
					AUPAppointmentData appData = enumerator.Current as AUPAppointmentData;
					if (appData != null)
					{
						if (appData.Identifier != AUPCompanyStatusText.IdentifierConst)
						{
							a_dest.SetData(appData.Clone());
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.CopyAppointmentData", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Merges the appointment data of the two source appointments to the actual appointment.
		/// </summary>
		/// <param name="a_dest">The dest.</param>
		/// <param name="a_src">The SRC.</param>
		private void MergeAppointmentData(AUPAppointment a_dest, AUPAppointment a_src)
		{
			if (a_dest == null || a_src == null)
			{
				return;
			}

			// Merging an appointment into itself is skipped by reference equality.
			if(a_dest.Equals(a_src)) // comparison of object reference only, not contents
			{
				return;
			}

			try
			{
				IEnumerator enumerator = a_src.GetDataEnumerator();
				enumerator.Reset();
				while (enumerator.MoveNext())
				{
					AUPAppointmentData appData = enumerator.Current as AUPAppointmentData;
					if (appData != null)
					{
						switch (appData.Identifier)
						{
							// Conference data is never carried over.
							case (AUPConference.IdentifierConst):
								continue;

							// Company status text always overwrites the destination's entry.
							case (AUPCompanyStatusText.IdentifierConst):
								a_dest.SetData(appData.Clone());
								continue;

							// Team status text is copied only when the destination has none or an
							// empty one, and the copy is disabled.
							case (AUPTeamStatusText.IdentifierConst):
								if (a_dest.GetData(AUPTeamStatusText.IdentifierConst) == null || a_dest.GetData(AUPTeamStatusText.IdentifierConst).Value == String.Empty)
								{
									AUPAppointmentData newData = appData.Clone();
									newData.Enabled = false;
									a_dest.SetData(newData);
								}
								continue;

							// The destination gets an entry with an empty value when it lacks one,
							// so the identifier exists but carries no forwarding target from the
							// old appointment.
							case (AUPCallForwarding.IdentifierConst):
								if (a_dest.GetData(AUPCallForwarding.IdentifierConst) == null || a_dest.GetData(AUPCallForwarding.IdentifierConst).Value == String.Empty)
								{
									AUPAppointmentData newData = appData.Clone();
									newData.Value = String.Empty;
									a_dest.SetData(newData);
								}
								continue;

							case (AUPAgentState.IdentifierConst):
								if (a_dest.GetData(AUPAgentState.IdentifierConst) == null || a_dest.GetData(AUPAgentState.IdentifierConst).Value == String.Empty)
								{
									AUPAppointmentData newData = appData.Clone();
									newData.Value = String.Empty;
									a_dest.SetData(newData);
								}
								continue;

							default:
								// Any other entry is copied only when it is enabled in the source
								// and absent in the destination.
								if (appData.Enabled && a_dest.GetData(appData.Identifier) == null)
								{
									AUPAppointmentData newData = appData.Clone();
									a_dest.SetData(newData);
								}
								break;
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.MergeAppointmentData", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Find the appointment with highest priority which start time is later as the actual appointment and update the m_nextAppointment member.
		/// </summary>
		/// <returns>TRUE if new next appointment is available, otherwise FALSE</returns>
		private bool GetNextAppointment()
		{
			IntAppointment newAppointment = null;
			bool result = false;
			try
			{
				lock(m_appointments.SyncRoot)
				{
					foreach (IntAppointment app in m_appointments.Values)
					{
						// Candidates are active and not the current appointment itself. Those that
						// both start and end no later than the current appointment are excluded.
						// Example: current 09:00 to 12:00; 08:00 to 11:00 is excluded, 08:00 to
						// 13:00 is kept.
						if (app.Active && app.AppointmentGuid != m_actualAppointment.AppointmentGuid)
						{
							if (!((app.ValidityPeriod.StartTime.CompareTo(m_actualAppointment.ValidityPeriod.StartTime) <= 0) &&
								  (app.ValidityPeriod.EndTime.CompareTo(m_actualAppointment.ValidityPeriod.EndTime) <= 0)))
							{
								try
								{
									// Candidates need at least the current priority; a sick
									// current admits only sick, and a holiday current admits only
									// holiday or sick.
									if (app.Priority >= m_actualAppointment.Priority)
									{
										if (m_actualAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSickStatusGuid)
										{
											if (app.StatusGuid != IntUserPresenceServices.Instance.StdSickStatusGuid)
											{
												continue;
											}
										}
										else if (m_actualAppointment.StatusGuid == IntUserPresenceServices.Instance.StdHolidayStatusGuid)
										{
											if (app.StatusGuid != IntUserPresenceServices.Instance.StdHolidayStatusGuid &&
												app.StatusGuid != IntUserPresenceServices.Instance.StdSickStatusGuid)
											{
												continue;
											}
										}
										if (newAppointment == null)
										{
											newAppointment = app;
										}
										else
										{
											// appointments which start in the future or at least which are not in the past until now;
											// among them the nearest start wins, and one starting earlier never replaces them.
											if (!((app.ValidityPeriod.StartTime.CompareTo(m_actualAppointment.ValidityPeriod.StartTime) <= 0) ||
												  ((newAppointment.ValidityPeriod.StartTime.CompareTo(m_actualAppointment.ValidityPeriod.StartTime) > 0) &&
												   (app.ValidityPeriod.StartTime.CompareTo(newAppointment.ValidityPeriod.StartTime) >= 0))))
											{
												newAppointment = app;
											}
											else if (newAppointment.ValidityPeriod.StartTime.CompareTo(m_actualAppointment.ValidityPeriod.StartTime) <= 0)
											{
												// find the app with nearest start time
												if (newAppointment.ValidityPeriod.StartTime.CompareTo(app.ValidityPeriod.StartTime) > 0)
												{
													newAppointment = app;
												}
											}
										}
									}
								}
								catch (Exception e)
								{
									// An error on one appointment is logged and the loop continues
									// with the rest.
									Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNextAppointment", new ATFormatString("{0}\r\n{1}",
																					ResX.Ids_UserNameText(m_userName),
																					e.ToString()));
								}
							}
						}
					}
					// A change is reported when content differs, or when a previous next
					// appointment disappears; null staying null reports false.
					if (newAppointment != null)
					{
						result = (!newAppointment.CompareContent(m_nextAppointment));
					}
					else if (m_nextAppointment != null)
					{
						result = true;
					}
					m_nextAppointment = newAppointment;
				}
				return result;
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.GetNextAppointment", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
				return false;
			}
		}

		/// <summary>
		/// Update appointment via PresenceAPIImpl
		/// </summary>
		/// <param name="a_updatedAppointment">The updated appointment.</param>
		private void UpdateAppointmentInternalByAPI(IntAppointment a_updatedAppointment)
		{
			try
			{
				IntAppointment destAppointment;

				lock (m_appointments.SyncRoot)
				{
					// Without an existing entry, the incoming object itself is stored with its
					// origin name cleared.
					destAppointment = m_appointments[a_updatedAppointment.AppointmentGuid] as IntAppointment;
					if (destAppointment == null)
					{
						destAppointment = a_updatedAppointment;
						destAppointment.OriginName = "";
					}

					// For an existing entry, only the status and an enabled team status text are
					// taken from the update; other fields stay as stored.
					destAppointment.StatusGuid = a_updatedAppointment.StatusGuid;

					string teamStatus = String.Empty;
					if (a_updatedAppointment.GetData(AUPTeamStatusText.IdentifierConst) != null
						&& a_updatedAppointment.GetData(AUPTeamStatusText.IdentifierConst).Enabled)
					{
						teamStatus = a_updatedAppointment.GetData(AUPTeamStatusText.IdentifierConst).Value;
						destAppointment.SetData(new AUPTeamStatusText { Value = teamStatus });
					}

					// Creator, owner and modification time are stamped regardless of what the
					// update carried.
					destAppointment.CreationUser = ATAuthenticationServices.ClientIdentity.UserGuid;
					destAppointment.SetOwnerGuid(m_userGuid);
					destAppointment.SetModificationDateUTC(DateTime.UtcNow);
					if (destAppointment != null)
					{
						if (destAppointment.Active == false && a_updatedAppointment.Active == true)
						{
							destAppointment.SetFirstTimeActive(true);
						}
					}

					m_appointments[a_updatedAppointment.AppointmentGuid] = destAppointment;
				}
				DBServices.UpdateAppointmentInDB(destAppointment);
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointmentInternalByAPI", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Update an appointment identified by the unique guid.
		/// </summary>
		/// <param name="a_updatedAppointment">The updated appointment.</param>
		private void UpdateAppointmentInternal(IntAppointment a_updatedAppointment)
		{
			if (a_updatedAppointment == null)
			{
				return;
			}

			// Updates whose origin is "API" take the separate API path; all others are applied
			// only when marked dirty.
			if (a_updatedAppointment.OriginName == "API")
			{
				UpdateAppointmentInternalByAPI(a_updatedAppointment);
				return;
			}

			try
			{
				if (a_updatedAppointment.IsDirty)
				{
					// #8153 immediately activate if selected via WebClient when Logged On
					if (a_updatedAppointment.ValidityPeriod.IsDateIncluded(DateTime.UtcNow) && a_updatedAppointment.Active)
					{
						if (a_updatedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
						{
							this.DeleteSignedOffAppointment();
						}
						else if (a_updatedAppointment.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid)
						{
							this.DeleteSignedOnAppointment();
							a_updatedAppointment.ValidityPeriod = AUPPeriod.NewPeriodUnlimited;
						}
					}
					// InfinitePeriods are reserved for the LoggedOnAppointment
					if (a_updatedAppointment.ValidityPeriod.Equals(AUPPeriod.NewPeriodUnlimited))
					{
						AUPAppointmentStatus status = IntUserPresenceServices.Instance.GetAppointmentStatus(a_updatedAppointment.StatusGuid);
						if (status != null && (status.Durations & AUPStatusDurations.Unlimited) == 0)
						{
							a_updatedAppointment.ValidityPeriod = AUPPeriod.NewPeriod(status.Durations);
						}
					}

					lock (m_appointments.SyncRoot)
					{
						IntAppointment appointment = m_appointments[a_updatedAppointment.AppointmentGuid] as IntAppointment;

						// A status change clears the pattern name; DeleteOldAppointments treats
						// inactive, foreign-origin appointments with an empty pattern name as
						// deletable.
						if (appointment != null && appointment.StatusGuid != a_updatedAppointment.StatusGuid)
						{
							a_updatedAppointment.SetPatternName(String.Empty);
						}

						a_updatedAppointment.CreationUser = ATAuthenticationServices.ClientIdentity.UserGuid;
						a_updatedAppointment.SetOwnerGuid(m_userGuid);
						a_updatedAppointment.SetModificationDateUTC(DateTime.UtcNow);
						if (appointment != null)
						{
							if (appointment.Active == false && a_updatedAppointment.Active == true)
							{
								a_updatedAppointment.SetFirstTimeActive(true);
							}
						}

						// The incoming object replaces the stored entry outright.
						m_appointments[a_updatedAppointment.AppointmentGuid] = a_updatedAppointment;
					}

					DBServices.UpdateAppointmentInDB(a_updatedAppointment);
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdateAppointmentInternal", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Set the keep alive flag of an appointment to the given value.
		/// </summary>
		/// <param name="a_appointmentGuid">The appointment GUID.</param>
		/// <param name="a_hasKeepAlive">true if KeepAlive should be set, false if KeepAlive should be reset.</param>
		private void SetKeepAliveFlag(ATGuid a_appointmentGuid, bool a_hasKeepAlive)
		{
			try
			{
				lock (m_appointments.SyncRoot)
				{
					// Only existing entries are touched, and the database is written only when the
					// flag actually changes.
					if (m_appointments.ContainsKey(a_appointmentGuid) == true)
					{
						IntAppointment appointment = m_appointments[a_appointmentGuid] as IntAppointment;

						if (appointment != null && appointment.HasKeepAlive != a_hasKeepAlive)
						{
							appointment.SetKeepAliveFlag(a_hasKeepAlive);
							DBServices.UpdateKeepAliveFlagInDB(appointment);
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.SetKeepAliveFlag", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Delete an appointment from the appointment list.
		/// </summary>
		/// <param name="a_appointmentGuid">The appointment GUID.</param>
		private void DeleteAppointmentInternal(ATGuid a_appointmentGuid)
		{
			try
			{
				lock (m_appointments.SyncRoot)
				{
					IntAppointment appointment = m_appointments[a_appointmentGuid] as IntAppointment;
						
					if (appointment == null)
					{
						return;
					}

					// Data rollback happens before the database delete and map removal, all inside
					// the map lock.
					RollbackAppointmentData(appointment.AppointmentGuid, appointment.GetDataEnumerator(), appointment.StatusGuid);

					DBServices.DeleteAppointmentFromDB(a_appointmentGuid);
					m_appointments.Remove(a_appointmentGuid);
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteAppointmentInternal", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Matching is case-insensitive: an empty name and the fixed origin names count as known,
		/// as does any name containing the listed substring.
		/// </summary>
		private bool IsWellKnownOriginName(string a_OriginName)
		{
			a_OriginName = a_OriginName.ToLower();
			if (a_OriginName.Equals("") ||					// appointments from web client
				a_OriginName.Equals("outlook") ||			// outlook appointments
				a_OriginName.Equals("notes") ||				// notes appointments
				a_OriginName.Equals("api") ||				// API appointment
				a_OriginName.Contains("skype") == true)		// skype appointments
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Delete all expired appointments and the inactive ones set by unknown origins.
		/// </summary>
		private void DeleteOldAppointments()
		{
			try
			{
				lock(m_appointments.SyncRoot)
				{
					// Outlook and Notes appointments added by CALBEREL presence service have name = null
					DateTime curTime = DateTime.UtcNow;
					// Guids are collected first and deleted after the loop, because removing
					// entries while enumerating Values would invalidate the enumeration.
					ATGuidCollection deleteAppointments = new ATGuidCollection();
					StringBuilder message = new StringBuilder();

					message.AppendLine(ResX.Ids_UserNameText(m_userName));
					message.AppendLine("Expired appointments (and those set by other users) that with be deleted:");

					foreach (IntAppointment app in m_appointments.Values)
					{
						// #7935 Appointment durations longer than 1 hour do not get deleted
						if (app.ValidityPeriod.EndTime.CompareTo(curTime) <= 0)
						{
							// An appointment whose end time is at or before now counts as expired.
							deleteAppointments.Add(app.AppointmentGuid);
							message.AppendLine(app.ToString(m_userName, false));
						}
						else if (IsWellKnownOriginName(app.OriginName) == false)
						{
							// Appointments from unknown origins are removed only when inactive and
							// not based on a pattern.
							if (app.PatternName == "" && app.Active == false)
							{
								deleteAppointments.Add(app.AppointmentGuid);
								message.AppendLine(app.ToString(m_userName, false) + "(foreign)");
							}
						}
					}

					for (int i = 0; i < deleteAppointments.Count; i++)
					{
						// DeleteAppointmentInternal takes the same SyncRoot lock again; monitor
						// locks are reentrant on one thread, so this does not block.
						DeleteAppointmentInternal(deleteAppointments[i]);
					}

					if (deleteAppointments.Count != 0)
					{
						Log.Module.LOG_DEBUGHIGH("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteOldAppointments", message.ToString());
					}
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.DeleteOldAppointments", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}
		
		/// <summary>
		/// Update an userdefined pattern identified by the unique guid.
		/// </summary>
		/// <param name="a_updatedPattern">The updated pattern.</param>
		private void UpdatePatternInternal(IntAppointmentPattern a_updatedPattern)
		{
			if (a_updatedPattern == null)
			{
				return;
			}

			try
			{
				if (a_updatedPattern.IsDirty)
				{
					// Predefined patterns for away, pause, booked, signed-off and signed-on may
					// not change their status; such an update is dropped without error.
					IntAppointmentPattern previousPattern = m_patterns[a_updatedPattern.AppointmentPatternGuid] as IntAppointmentPattern;

					// Do not update the values of a predefined pattern, except StatusText or Durations
					if (previousPattern != null && previousPattern.Default)
					{
						if (previousPattern.StatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid ||
							previousPattern.StatusGuid == IntUserPresenceServices.Instance.StdPauseStatusGuid ||
							previousPattern.StatusGuid == IntUserPresenceServices.Instance.StdBookedStatusGuid ||
							previousPattern.StatusGuid == IntUserPresenceServices.Instance.StdSignedOffStatusGuid ||
							previousPattern.StatusGuid == IntUserPresenceServices.Instance.StdSignedOnStatusGuid)
						{
							if (previousPattern.StatusGuid != a_updatedPattern.StatusGuid)
							{
								return;
							}
						}
					}

					// Owner and modification time are stamped before storing and persisting.
					a_updatedPattern.OwnerGuid = m_userGuid;
					a_updatedPattern.ModificationDateUTC = DateTime.UtcNow;

					m_patterns[a_updatedPattern.AppointmentPatternGuid] = a_updatedPattern;
					DBServices.UpdatePatternInDB(a_updatedPattern);
				}
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR("CALBEREL.Atlas.UserPresence.AUPUserPresence.UpdatePatternInternal", new ATFormatString("{0}\r\n{1}",
																								ResX.Ids_UserNameText(m_userName),
																								e.ToString()));
			}
		}

		/// <summary>
		/// Set the logged off appointment as actual appointment.
		/// </summary>
		private void SetLoggedOffAppointment()
		{
			try
			{
				AUPAppointmentPattern appPattern = FindDefaultPattern(IntUserPresenceServices.Instance.StdSignedOffStatusGuid, true);
				if (appPattern == null)
				{
					string statusGuidAsString = IntUserPresenceServices.Instance.StdSignedOffStatusGuid.ToString();
					// Missing default pattern: a warning if the user has no template, otherwise an
					// error. In either case no appointment is added.
					if (m_guidCurrentTemplate.IsEmptyGuid) // in CC_User is no templatename for this user
					{
						Log.Module.LOG_WARNING(
							"AUPUserPresence.SetLoggedOffAppointment",
							new ATFormatString("{0}\r\n{1}\r\n{2}",
								ResX.Ids_UserNameText(m_userName),
								ResX.Ids_NoDefaultPatternForUser(statusGuidAsString),
								ResX.Ids_UserHasNoPresenceTemplate(m_userName)));
						return;
					}

					Log.Module.LOG_ERROR(
						"AUPUserPresence.SetLoggedOffAppointment",
						new ATFormatString("{0}\r\n{1}\r\n{2}",
						ResX.Ids_UserNameText(m_userName),
						ResX.Ids_NoDefaultPatternForUser(statusGuidAsString),
						ResX.Ids_CheckAndResetPresenceTemplate(m_userName)));
					return;
				}

				// The injected appointment has an unlimited period and the system guid as creator.
				IntAppointment loggedOffAppointment = new IntAppointment(appPattern, AUPPeriod.NewPeriodUnlimited);
				loggedOffAppointment.CreationUser = ATServices.UserXSSystemGuid;

				// Data from the current appointment is carried into the new signed-off
				// appointment.
				MergeAppointmentData(loggedOffAppointment, m_actualAppointment);

				//#9210, if the LogOffAppointment gets set, the LogOnAppointment shouldn't be set
				DeleteSignedOnAppointment();
				lock(m_appointments.SyncRoot)
				{
					m_appointments.Add(loggedOffAppointment.AppointmentGuid, loggedOffAppointment);
				}
				DBServices.AddAppointmentToDB(loggedOffAppointment);
			}
			catch (Exception e)
			{
				Log.Module.LOG_ERROR(
					"CALBEREL.Atlas.UserPresence.AUPUserPresence.SetLoggedOffAppointment",
					new ATFormatString("{0}\r\n{1}",
						ResX.Ids_UserNameText(m_userName),
						e.ToString()));
			}
		}

		/// <summary>
		/// Check whether a LoggedOffAppointment exists
		/// </summary>
		private bool LoggedOffAppointmentExists
		{
			get
			{
				lock (m_appointments.SyncRoot)
				{
					// Any appointment with the signed-off status counts, regardless of its period
					// or active flag.
					ATGuid signedOffStatusGuid = IntUserPresenceServices.Instance.StdSignedOffStatusGuid;
					foreach (IntAppointment appointment in m_appointments.Values)
					{
						if (appointment.StatusGuid == signedOffStatusGuid)
						{
							return true;
						}
					}
				}
				return false;
			}
		}
		#endregion
	}
}
