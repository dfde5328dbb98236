using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence
{
	public enum AUPVersion
	{
		Version1 = 1,
	}

	/// <summary>Sections of a user's presence configuration.</summary>
	[Flags]
	public enum AUPUserConfigData
	{
		None = 0,
		SignedOnData = 0x1,
		SignedOffData = 0x2,
		AwayData = 0x4,
		GroupWareData = 0x8,
		AgentData = 0x10,
		SkypeForBusinessData = 0x20,
		MsTeamsData = 0x40,
		MicrophoneUsageSyncData = 0x80,
		/// <summary>The sections that a template defines by default: all of them.</summary>
		Defaults = SignedOnData | SignedOffData | AwayData | GroupWareData | AgentData | SkypeForBusinessData | MsTeamsData | MicrophoneUsageSyncData,
	}

	[Flags]
	public enum AUPAwayFlags
	{
		None = 0,
		/// <summary>Away is also set while the screen is blanked.</summary>
		Blank = 0x1,
	}

	/// <summary>How appointments are made from the user's groupware calendar.</summary>
	[Flags]
	public enum AUPGroupWareFlags
	{
		None = 0,
		CalendarEnabled = 0x1,
		UpdateAfterEventEnd = 0x2,
		MultiDayEventsAsFull = 0x4,
		PrivateEventsAsFull = 0x8,
		OverwriteStatus = 0x10,
		AUPGroupWareLocalCalendarSyncToServer = 0x20,
		AUPGroupWareTaskSync = 0x40,
		AlwaysCombineLocation = 0x80,
		DoNotCreateOutOfOfficeAppointments = 0x100,
		DoNotCreatePresenceAppointments = 0x200,
		PrivateColleague = 0x400,
		PublicColleague = 0x800,
		SaveTeamStatusText = 0x1000,
		DisableSaveTeamStatusTextOnOwn = 0x2000,
		DisableSaveTeamStatusTextOnNonOwn = 0x4000,
		SetOwnAppointments = 0x8000,
		SetForeingAppointments = 0x10000,
		SetPrivateAppointments = 0x20000,
		USERPRESENCE_DISPLAY_NOT_PRIVATE_APPOINTMENTS_FOR_ALL_USERS = 0x40000,
		USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_READ_ACCESS = 0x80000,
		USERPRESENCE_DISPLAY_PRIVATEAPPOINTMENT_WRITE_ACCESS = 0x100000,
		withoutProfile = 0x200000,
		withoutProfileRec = 0x400000,
		withProfile = 0x800000,
		withProfileRec = 0x1000000,
		withProfileAsDefault = 0x2000000,
		withProfileAsDefaultRec = 0x4000000,
	}

	internal static class AUPGroupWareConstants
	{
		/// <summary>The groupware flags of a user who has set none.</summary>
		public const int AppointmentGeneratorDefaultFlags = (int)(AUPGroupWareFlags.CalendarEnabled | AUPGroupWareFlags.UpdateAfterEventEnd);
	}

	public enum AUPGroupWareLocalSyncType
	{
		None,
		Office365,
		GraphApi,
	}

	public enum AUPSkypeForBusinessSyncType
	{
		ByEvents,
	}

	public enum AUPMsTeamsSyncType
	{
		ByEvents,
	}

	/// <summary>What a user may do with his presence configuration.</summary>
	[Flags]
	public enum AUPPolicy
	{
		None = 0,
		Enabled = 0x1,
		Disabled = 0x2,
		ReadOnly = 0x4,
		/// <summary>Applying the template resets the user's own settings.</summary>
		ResetSelf = 0x8,
	}

	/// <summary>
	/// Processes whose use of the microphone counts as a call; the text form is the names separated and ended by ';'
	/// (";" for the empty list), so that an empty list is still stored and read back as a value.
	/// </summary>
	[Serializable]
	public class MicrophoneUsageSyncProcessEntryCollection : List<string>
	{
		public MicrophoneUsageSyncProcessEntryCollection()
		{
		}

		private MicrophoneUsageSyncProcessEntryCollection(IEnumerable<string> a_processes)
			: base(a_processes)
		{
		}

		public static MicrophoneUsageSyncProcessEntryCollection Parse(string a_text)
		{
			return new MicrophoneUsageSyncProcessEntryCollection((a_text ?? string.Empty).Split(';').Where(p => p.Length > 0));
		}

		/// <summary>The whitelist of a new template: no process.</summary>
		public static MicrophoneUsageSyncProcessEntryCollection DefaultWhitelist()
		{
			return new MicrophoneUsageSyncProcessEntryCollection();
		}

		public override string ToString()
		{
			return string.Join(";", this) + ";";
		}
	}

	/// <summary>A user's presence configuration, with the sections the user may not change (ReadonlyMask).</summary>
	[Serializable]
	public class AUPUserConfig
	{
		public AUPUserConfig()
			: this(AUPVersion.Version1, AUPUserConfigData.None)
		{
		}

		public AUPUserConfig(AUPVersion a_version, AUPUserConfigData a_readonlyMask)
		{
			Version = a_version;
			ReadonlyMask = a_readonlyMask;
		}

		public AUPVersion Version { get; }
		public AUPUserConfigData ReadonlyMask { get; private set; }

		public static void SetReadonlyMask(AUPUserConfig a_config, AUPUserConfigData a_mask)
		{
			a_config.ReadonlyMask = a_mask;
		}

		public ATGuid SignedOnDefaultPattern { get; set; }
		public bool SignedOnAutoEnabled { get; set; }
		public ATGuid SignedOffDefaultPattern { get; set; }
		public bool SignedOffAutoEnabled { get; set; }
		public ATGuid AwayDefaultPattern { get; set; }
		public bool AwayAutoEnabled { get; set; }
		public int AwayAutoMinutes { get; set; }
		public AUPAwayFlags AwayFlags { get; set; }
		public bool GroupWareAutoEnabled { get; set; }
		public bool GroupWareSyncMethodeByServer { get; set; }
		public AUPGroupWareLocalSyncType GroupWareLocalSyncType { get; set; }
		public string GroupWareOutlook365AppId { get; set; }
		public string GroupWareOutlook365AppName { get; set; }
		public string GroupWareOutlook365ClientSecret { get; set; }
		public string GroupWareOutlook365Tenant { get; set; }
		public string GroupWareOutlook365RedirectUrl { get; set; }
		public ATGuid GroupWareDefaultPattern { get; set; }
		public int GroupWareSyncDays { get; set; }
		public AUPGroupWareFlags GroupWareFlags { get; set; }
		public bool AgentEnabled { get; set; }
		public string AgentID { get; set; }
		public string AgentPIN { get; set; }
		public AUPSkypeForBusinessSyncType SkypeForBusinessSyncType { get; set; }
		public bool SkypeForBusinessPresenceSyncMethodByServer { get; set; }
		public bool SkypeForBusinessPresenceSyncOneWay { get; set; }
		public AUPMsTeamsSyncType MsTeamsSyncType { get; set; }
		public bool MsTeamsRememberAccount { get; set; }
		public bool MicrophoneUsageSyncEnabled { get; set; }
		public MicrophoneUsageSyncProcessEntryCollection MicrophoneUsageSyncWhitelist { get; set; }

		internal AUPUserConfig Clone()
		{
			return (AUPUserConfig)MemberwiseClone();
		}
	}
}
