using System;
using System.Collections.Specialized;

namespace CALBEREL.Atlas.UserPresence
{
	public enum AUPTemplateQueryParam
	{
		Name,
		OwnGuid,
		TemplateGuid,
	}

	/// <summary>
	/// A presence template: the user configuration it defines (with the sections it defines), the
	/// administrator's patterns, the statuses offered and the policy, as it is exchanged with clients.
	/// </summary>
	[Serializable]
	public class AUPUserPresenceTemplateSerial
	{
		private AUPUserConfig m_userConfig = new AUPUserConfig();
		private AUPUserConfigData m_userConfigMask = AUPUserConfigData.None;

		public AUPUserPresenceTemplateSerial() : this(ATGuid.EmptyGuid(), DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)) { }

		public AUPUserPresenceTemplateSerial(ATGuid a_guid, DateTime a_modifyTimeStamp)
		{
			Guid = a_guid;
			ModifyTimeStamp = a_modifyTimeStamp;
		}

		public ATGuid Guid { get; private set; }
		public DateTime ModifyTimeStamp { get; private set; }
		/// <summary>The container (group) the template is created in.</summary>
		public ATGuid GuidTemplateContainer { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public AUPPolicy Policy { get; set; }
		public AUPTemplateResetFlags ResetFlags { get; set; }
		public AUPAppointmentPatternCollection AdminPatterns { get; set; } = new AUPAppointmentPatternCollection();
		public AUPAppointmentStatusCollection AppointmentStatusList { get; set; } = new AUPAppointmentStatusCollection();
		/// <summary>Status texts offered by default, by name.</summary>
		public ListDictionary DefaultsStatusTextList { get; set; }

		public static void SetGuid(AUPUserPresenceTemplateSerial a_template, ATGuid a_guid) => a_template.Guid = a_guid;
		public static void SetModifyTimeStamp(AUPUserPresenceTemplateSerial a_template, DateTime a_timeStamp) => a_template.ModifyTimeStamp = a_timeStamp;

		/// <summary>A copy of the user configuration and the sections the template defines.</summary>
		public void GetUserConfig(out AUPUserConfig a_config, out AUPUserConfigData a_mask)
		{
			a_config = m_userConfig.Clone();
			a_mask = m_userConfigMask;
		}

		public void SetUserConfig(AUPUserConfig a_config, AUPUserConfigData a_mask)
		{
			m_userConfig = a_config.Clone();
			m_userConfigMask = a_mask;
		}

		public AUPUserPresenceTemplateSerial Clone()
		{
			AUPUserPresenceTemplateSerial clone = (AUPUserPresenceTemplateSerial)MemberwiseClone();
			clone.m_userConfig = m_userConfig.Clone();
			clone.AdminPatterns = AdminPatterns?.Clone();
			clone.AppointmentStatusList = AppointmentStatusList?.Clone(false);
			return clone;
		}
	}
}
