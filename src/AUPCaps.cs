using System;
using System.Collections;
using System.Collections.Generic;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>What the caller may do with a user's presence.</summary>
	[Flags]
	public enum AUPAccessRights
	{
		None = 0,
		UserIsMe = 0x1,
		MayReadAppointment = 0x2,
		MayCreateAppointment = 0x4,
		MayDeleteAppointment = 0x8,
		MayReadAppointmentPattern = 0x10,
		MayCreateAppointmentPattern = 0x20,
		MayDeleteAppointmentPattern = 0x40,
		MayModifyCompanyStatusText = 0x80,
		MayModifyTeamStatusText = 0x100,
		MayModifyCallForwarding = 0x200,
		MayModifyAgentState = 0x400,
		MayModifySetupConference = 0x800,
		MayShowUserPicture = 0x1000,
		MayShowUserLocation = 0x2000,
	}

	/// <summary>Where an agent's state comes from.</summary>
	public enum AUPAgentProvider
	{
		None,
		CallCenter,
	}

	[Flags]
	public enum AUPAddAppointmentFlags
	{
		None = 0,
		DeleteAfterTimeout = 0x1,
		DeleteManualAppointments = 0x2,
		DeleteExtAppointments = 0x4,
		DisableExtAppointments = 0x8,
		DeleteAwayWhenInactive = 0x10,
		CollectManual = 0x20,
	}

	/// <summary>The statuses of the system and the standard ones among them.</summary>
	[Serializable]
	public class AUPSystemCaps
	{
		public AUPSystemCaps(AUPAppointmentStatusCollection a_statusList, ATGuid a_stdSignedOffStatusGuid, ATGuid a_stdAwayStatusGuid,
			ATGuid a_stdSignedOnStatusGuid, ATGuid a_stdBookedStatusGuid)
		{
			StatusList = a_statusList;
			StdSignedOffStatusGuid = a_stdSignedOffStatusGuid;
			StdAwayStatusGuid = a_stdAwayStatusGuid;
			StdSignedOnStatusGuid = a_stdSignedOnStatusGuid;
			StdBookedStatusGuid = a_stdBookedStatusGuid;
		}

		public AUPAppointmentStatusCollection StatusList { get; }
		public ATGuid StdSignedOffStatusGuid { get; }
		public ATGuid StdAwayStatusGuid { get; }
		public ATGuid StdSignedOnStatusGuid { get; }
		public ATGuid StdBookedStatusGuid { get; }
	}

	/// <summary>A user's statuses, policy, the caller's rights and the values each data item may take.</summary>
	[Serializable]
	public class AUPUserCaps
	{
		public AUPUserCaps(AUPAppointmentStatusCollection a_statusList, AUPPolicy a_policy, AUPAccessRights a_accessRights,
			Dictionary<string, List<string>> a_appointmentDataCaps, AUPAgentProvider a_agentProvider)
		{
			StatusList = a_statusList;
			Policy = a_policy;
			AccessRights = a_accessRights;
			AppointmentDataCaps = a_appointmentDataCaps;
			AgentProvider = a_agentProvider;
		}

		public AUPAppointmentStatusCollection StatusList { get; }
		public AUPPolicy Policy { get; }
		public AUPAccessRights AccessRights { get; }
		public Dictionary<string, List<string>> AppointmentDataCaps { get; }
		public AUPAgentProvider AgentProvider { get; }
	}

	/// <summary>Whether clients keep their appointments alive, and how long one lives without a keep-alive.</summary>
	[Serializable]
	public class AUPKeepAliveInfo
	{
		public AUPKeepAliveInfo(bool a_enabled, TimeSpan a_lifeTime)
		{
			Enabled = a_enabled;
			LifeTime = a_lifeTime;
		}

		public bool Enabled { get; }
		public TimeSpan LifeTime { get; }
	}

	/// <summary>State of the service's resources, as reported to administrators.</summary>
	[Serializable]
	public class AUPResourceInfo
	{
		public AUPResourceInfo(bool a_exhausted, DateTime a_timeUtc, string a_text)
		{
			Exhausted = a_exhausted;
			TimeUtc = a_timeUtc;
			Text = a_text;
		}

		public bool Exhausted { get; }
		public DateTime TimeUtc { get; }
		public string Text { get; }
	}

	/// <summary>An appointment's information as shown to the caller, by key, in a language.</summary>
	[Serializable]
	public class AUPAppointmentInfo
	{
		public AUPAppointmentInfo(Hashtable a_info, DateTime a_modificationDateUTC, string a_language)
		{
			Info = a_info;
			ModificationDateUTC = a_modificationDateUTC;
			Language = a_language;
		}

		public Hashtable Info { get; }
		public DateTime ModificationDateUTC { get; }
		public string Language { get; }
	}
}
