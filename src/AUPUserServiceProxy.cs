/*
 * Serves one connected client's user-presence requests by looking up the requested user's presence
 * service and forwarding each call to it. It also turns that service's permission checks and
 * appointment-data capabilities into the contract's capability objects. The constructor builds a
 * per-connection identifier from the client's computer name and a fresh guid, and every
 * appointment added here is tagged with it. Auto-delete appointments register their keep-alive
 * guids in a concurrent dictionary. When the connection is disposed, those keep-alives are removed
 * in the background with the timeout flag set, along with the workstation entry if any appointment
 * was added. OnInit rejects the client unless Root is started, so Root must be assigned before
 * clients connect.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.UserPresence
{
	public class AUPUserServiceProxy : IAUPUserServiceContract, IATConnectionServerControlEvents
	{
		/// <summary>
		/// Must be set before the first OnInit call, which dereferences it without a null check.
		/// </summary>
		public UserPresenceModuleInfo Root { get; set; }
		public AUPUserServiceProxy(IATConnectionClientControl a_clientControl)
		{
			// ClientId is new for each proxy, so two connections from the same computer still get
			// distinct WorkstationAndClientId values.
			ClientControl = a_clientControl; ClientId = ATGuid.NewGuid();
			WorkstationAndClientId = string.Format("{0}-{1}", ClientControl.ComputerName, ClientId);
		}
		/// <summary>
		/// Every contract method goes through here, so an unknown user surfaces as
		/// InvalidOperationException rather than as a null result.
		/// </summary>
		private IAUPUserPresence GetService(ATGuid a_user)
		{
			var service = IntUserPresenceServices.Instance.GetUserPresence(a_user);
			if (service == null)
				throw new InvalidOperationException("User not found");
			return service;
		}
		/// <summary>
		/// The keys are copied first because KeepAlives is cleared synchronously below, while the
		/// background task iterates only the copy. Remote removals run off the caller's thread and
		/// any exception there is swallowed, so the caller never sees a failure. StaticRemove and
		/// Clear always run, whether or not the remote calls succeed.
		/// </summary>
		private void RemoveKeepAlives(bool a_timeoutAction)
		{
			var keepAlivesCopy = KeepAlives.Keys.ToList();
			Task.Run(() =>
			{
				try
				{
					foreach (var keepAlive in keepAlivesCopy)
					{
						IntUserPresenceServices.Instance.RemoveKeepAlive(null, keepAlive, a_timeoutAction, WorkstationAndClientId);
					}

					// The workstation entry is removed only if AddAppointment ran at least once on
					// this proxy.
					if (m_workstationUsed)
						IntUserPresenceServices.Instance.RemoveWorkstation(null, WorkstationAndClientId);
				}
				catch { }
			});
			KeepAlive.StaticRemove(keepAlivesCopy);
			KeepAlives.Clear();
		}
		private readonly IATConnectionClientControl ClientControl;
		private readonly ATGuid ClientId;
		private readonly string WorkstationAndClientId;
		private readonly ConcurrentDictionary<ATGuid, object> KeepAlives = new ConcurrentDictionary<ATGuid, object>();

		#region ATConnectionServerControlEvents
		/// <summary>
		/// Returning false rejects the connection in every module state other than Started.
		/// </summary>
		public bool OnInit(IATConnectionClientControl a_client)
		{
			if (Root.State != ATModuleState.Started)
				return false;
			return true;
		}

		/// <summary>
		/// Passes true as the timeout action for every keep-alive this client registered.
		/// </summary>
		public void OnDispose(IATConnectionClientControl a_client, ATClientDisconnectReason a_reason)
		{
			RemoveKeepAlives(true);
		}
		#endregion

		#region IAUPUserServiceContract implementation

		/// <summary>
		/// a_user is unused because the caps come from the shared instance, not from the per-user
		/// service.
		/// </summary>
		public AUPSystemCaps GetSystemCaps(ATGuid a_user)
		{
			return new AUPSystemCaps(IntUserPresenceServices.Instance.AppointmentStatusList, IntUserPresenceServices.Instance.StdSignedOffStatusGuid,
				IntUserPresenceServices.Instance.StdAwayStatusGuid, IntUserPresenceServices.Instance.StdSignedOnStatusGuid, IntUserPresenceServices.Instance.StdBookedStatusGuid);
		}

		/// <summary>
		/// Builds the rights mask by OR-ing one flag per permission the service reports. For
		/// example, a client querying its own user with only read rights gets UserIsMe |
		/// MayReadAppointment.
		/// </summary>
		public AUPUserCaps GetUserCaps(ATGuid a_user)
		{
			var service = GetService(a_user);
			AUPAccessRights accessRights = AUPAccessRights.None;
			if (service.UserGuid == ClientControl.User.UserGuid)
				accessRights |= AUPAccessRights.UserIsMe;
			if (service.MayReadAppointment)
				accessRights |= AUPAccessRights.MayReadAppointment;
			if (service.MayCreateAppointment)
				accessRights |= AUPAccessRights.MayCreateAppointment;
			if (service.MayDeleteAppointment)
				accessRights |= AUPAccessRights.MayDeleteAppointment;
			if (service.MayReadAppointmentPattern)
				accessRights |= AUPAccessRights.MayReadAppointmentPattern;
			if (service.MayCreateAppointmentPattern)
				accessRights |= AUPAccessRights.MayCreateAppointmentPattern;
			if (service.MayDeleteAppointmentPattern)
				accessRights |= AUPAccessRights.MayDeleteAppointmentPattern;
			if (service.MaySetAppointmentData("CompanyStatusText"))
				accessRights |= AUPAccessRights.MayModifyCompanyStatusText;
			if (service.MaySetAppointmentData("TeamStatusText"))
				accessRights |= AUPAccessRights.MayModifyTeamStatusText;
			if (service.MaySetAppointmentData("CallForwarding"))
				accessRights |= AUPAccessRights.MayModifyCallForwarding;
			if (service.MaySetAppointmentData("AgentState"))
				accessRights |= AUPAccessRights.MayModifyAgentState;
			if (service.MaySetAppointmentData("SetupConference"))
				accessRights |= AUPAccessRights.MayModifySetupConference;
			if (service.MayShowUserPicture)
				accessRights |= AUPAccessRights.MayShowUserPicture;
			if (service.MayShowUserLocation)
				accessRights |= AUPAccessRights.MayShowUserLocation;

			// SetupConference contributes a rights flag above but has no entry in this dictionary.
			// For AgentState, the "providerInfo:callCenter" marker is removed from the list and
			// reported only as agentProvider = CallCenter. The other identifiers pass their caps
			// through unchanged.
			Dictionary<string, List<string>> appointmentDataCaps = new Dictionary<string, List<string>>();
			var agentProvider = AUPAgentProvider.None;
			foreach (var identifier in new[] { "CompanyStatusText", "TeamStatusText", "CallForwarding", "AgentState" })
			{
				var caps = new List<string>(service.GetAppointmentDataCaps(identifier).Cast<string>());
				if (identifier == "AgentState")
				{
					if (caps.Remove("providerInfo:callCenter"))
						agentProvider = AUPAgentProvider.CallCenter;
				}
				appointmentDataCaps.Add(identifier, caps);
			}

			return new AUPUserCaps(service.AppointmentStatusList, service.Policy, accessRights, appointmentDataCaps, agentProvider);
		}

		/// <summary>
		/// Runs synchronously on the caller's thread and returns an already completed task.
		/// </summary>
		public Task<AUPUserCaps> GetUserCapsAsync(ATGuid a_user)
		{
			return Task.FromResult(GetUserCaps(a_user));
		}

		public AUPUserConfig GetUserConfig(ATGuid a_user)
		{
			return GetService(a_user).UserConfig;
		}

		public AUPAppointmentPatternCollection GetAppointmentPatterns(ATGuid a_user)
		{
			return GetService(a_user).AppointmentPatterns;
		}

		public AUPAppointmentPattern GetAppointmentPattern(ATGuid a_user, ATGuid a_appointmentPatternGuid)
		{
			return GetService(a_user).GetAppointmentPattern(a_appointmentPatternGuid);
		}

		public ATGuid GetDefaultAppointmentPattern(ATGuid a_user, ATGuid a_appointmentStatusGuid)
		{
			var appointmentPattern = GetService(a_user).GetDefaultAppointmentPattern(a_appointmentStatusGuid);
			// A missing default pattern is reported as the empty guid instead of throwing.
			if (appointmentPattern == null)
				return ATGuid.EmptyGuid();
			return appointmentPattern.AppointmentPatternGuid;
		}

		public AUPAppointment GetCurrentAppointment(ATGuid a_user)
		{
			return GetService(a_user).CurrentAppointment;
		}

		public AUPAppointmentCollection GetAppointments(ATGuid a_user)
		{
			return GetService(a_user).Appointments;
		}

		public AUPAppointment GetAppointment(ATGuid a_user, ATGuid a_appointmentGuid)
		{
			return GetService(a_user).GetAppointment(a_appointmentGuid);
		}

		public ATGuid AddAppointment(ATGuid a_user, AUPAppointment a_appointment, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
		{
			var service = GetService(a_user);
			// The flag is set before the service call, so a later disconnect removes the
			// workstation entry even if this add throws.
			m_workstationUsed = true;
			ATGuid appointmentGuid;
			if (a_autoDelete)
			{
				ATGuid keepAliveGuid;
				appointmentGuid = service.AddAppointment(a_appointment, WorkstationAndClientId, out keepAliveGuid, a_flags);
				// An empty guid means the service created no keep-alive. TryAdd lets StaticAdd run
				// only the first time a given guid is seen.
				if (!keepAliveGuid.IsEmptyGuid)
				{
					if (KeepAlives.TryAdd(keepAliveGuid, null))
						KeepAlive.StaticAdd(keepAliveGuid);
				}
			}
			else
			{
				appointmentGuid = service.AddAppointment(a_appointment, WorkstationAndClientId, a_flags);
			}
			return appointmentGuid;
		}

		public ATGuid AddAppointment(ATGuid a_user, ATGuid a_appointmentPatternGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
		{
			var appointmentPattern = GetService(a_user).GetAppointmentPattern(a_appointmentPatternGuid);
			if (appointmentPattern == null)
				throw new ArgumentOutOfRangeException(nameof(a_appointmentPatternGuid));
			return AddAppointment(a_user, new AUPAppointment(appointmentPattern, a_period), a_flags, a_autoDelete);
		}

		public ATGuid AddWellknownAppointment(ATGuid a_user, ATGuid a_appointmentStatusGuid, AUPPeriod a_period, AUPAddAppointmentFlags a_flags, bool a_autoDelete)
		{
			var appointmentPattern = GetService(a_user).GetDefaultAppointmentPattern(a_appointmentStatusGuid);
			if (appointmentPattern == null)
				throw new ArgumentOutOfRangeException(nameof(a_appointmentStatusGuid));
			var appointment = new AUPAppointment(appointmentPattern, a_period);
			// Only for the standard away status is StatusGuid overwritten with the requested guid.
			// Other statuses keep whatever the AUPAppointment constructor set.
			if (a_appointmentStatusGuid == IntUserPresenceServices.Instance.StdAwayStatusGuid)
			{
				appointment.StatusGuid = a_appointmentStatusGuid;
			}
			return AddAppointment(a_user, appointment, a_flags, a_autoDelete);
		}

		public void UpdateAppointment(ATGuid a_user, AUPAppointment a_appointment)
		{
			GetService(a_user).UpdateAppointment(a_appointment);
		}

		public void UpdateAppointments(ATGuid a_user, List<ATGuid> a_delete, List<AUPAppointment> a_addOrUpdate)
		{
			GetService(a_user).UpdateAppointments(a_delete, a_addOrUpdate, false);
		}

		public void DeleteAppointment(ATGuid a_user, ATGuid a_appointmentGuid)
		{
			GetService(a_user).DeleteAppointment(a_appointmentGuid);
		}

		public void DeleteAllAppointments(ATGuid a_user)
		{
			GetService(a_user).DeleteAllAppointments();
		}

		public void DeleteCurrentAppointments(ATGuid a_user, AUPAddAppointmentFlags a_flags)
		{
			GetService(a_user).DeleteCurrentAppointments(a_flags);
		}

		public AUPAppointmentData GetCurrentAppointmentData(ATGuid a_user, string a_identifier)
		{
			return GetService(a_user).GetCurrentAppointmentData(a_identifier);
		}

		public void SetCurrentAppointmentData(ATGuid a_user, AUPAppointmentData a_data)
		{
			GetService(a_user).SetCurrentAppointmentData(a_data);
		}

		public AUPAppointmentInfo GetCurrentAppointmentInfo(ATGuid a_user, string a_language)
		{
			return GetService(a_user).GetCurrentAppointmentInfo(a_language);
		}

		public AUPAppointmentInfo GetNextAppointmentInfo(ATGuid a_user, string a_language)
		{
			return GetService(a_user).GetNextAppointmentInfo(a_language);
		}

		public AUPAppointmentInfo GetAppointmentInfo(ATGuid a_user, DateTime a_dateTime, string a_language)
		{
			return GetService(a_user).GetAppointmentInfo(a_dateTime, a_language);
		}

		public void UpdateAppointments2(ATGuid a_user, CalendarAppointmentListData a_calendarAppointmentListData)
		{
			// a_user is unused; the whole list goes straight to the static dispatcher.
			CalendarSyncDispatcher.UpdateAppointments(a_calendarAppointmentListData);
		}

		#endregion

		/// <summary>
		/// Only ever set to true and never reset, not even when RemoveKeepAlives clears the
		/// keep-alives.
		/// </summary>
		bool m_workstationUsed;
	}
}
