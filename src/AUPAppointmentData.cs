using System;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Kinds of appointment data, addressed by type instead of identifier; the name is the identifier.</summary>
	public enum AUPAppointmentDataType
	{
		AgentState,
	}

	/// <summary>What activating a data item does.</summary>
	public enum AUPActionType
	{
		None,
		/// <summary>The item changes the user's telephony configuration (forwarding, agent login or logoff).</summary>
		ConfigurationChange,
	}

	public enum AUPCallForwardingAction
	{
		Off,
		On,
		Forward,
		ForwardInternal,
		ForwardExternal,
		ForwardImmediate,
		ForwardDelayed,
		Busy,
	}

	public enum AUPAgentStateAction
	{
		NoChange,
		Login,
		Logoff,
	}

	/// <summary>Placeholder for a forwarding number that is resolved for the appointment's owner.</summary>
	public enum AUPNumberTemplate
	{
		None,
		HomeNumber,
		MobileNumber,
		VoiceMail,
		UMSVoiceMail,
	}

	public interface IAUPAppointmentData
	{
		string Value { get; }
		bool Enabled { get; }
		bool Active { get; }
		AUPAppointmentData Clone();
		bool CompareContent(AUPAppointmentData a_other);
	}

	public interface IAUPAppointmentDataAgentState : IAUPAppointmentData
	{
		AUPAgentStateAction AgentStateAction { get; }
	}

	public interface IAUPAppointmentDataConference : IAUPAppointmentData
	{
		ATGuid Guid { get; }
	}

	/// <summary>
	/// A data item of an appointment or pattern, identified by its Identifier. Value is the item's
	/// text form, as it is stored; Enabled tells whether the appointment applies it.
	/// </summary>
	[Serializable]
	public class AUPAppointmentData : IAUPAppointmentData
	{
		protected AUPAppointmentData(string a_identifier)
		{
			Identifier = a_identifier;
		}

		public string Identifier { get; }
		public bool Enabled { get; set; }
		public virtual string Value { get; set; } = string.Empty;

		/// <summary>Whether the item does something when the appointment becomes current.</summary>
		public virtual bool Active
		{
			get
			{
				return Enabled;
			}
		}

		public AUPAppointmentData Clone()
		{
			return (AUPAppointmentData)MemberwiseClone();
		}

		/// <summary>Same kind of item with the same settings.</summary>
		public bool CompareContent(AUPAppointmentData a_other)
		{
			return a_other != null && a_other.Identifier == Identifier && a_other.Enabled == Enabled && a_other.Value == Value;
		}

		/// <summary>Same effect on the user's line; by default the same content.</summary>
		public virtual bool CompareActiveData(AUPAppointmentData a_other)
		{
			return CompareContent(a_other);
		}

		/// <summary>A new, empty item for the identifier.</summary>
		/// <exception cref="ArgumentOutOfRangeException">The identifier is unknown.</exception>
		public static AUPAppointmentData CreateData(string a_identifier)
		{
			switch (a_identifier)
			{
				case AUPCompanyStatusText.IdentifierConst:
					return new AUPCompanyStatusText();
				case AUPTeamStatusText.IdentifierConst:
					return new AUPTeamStatusText();
				case AUPCallForwarding.IdentifierConst:
					return new AUPCallForwarding();
				case AUPAgentState.IdentifierConst:
					return new AUPAgentState();
				case AUPConference.IdentifierConst:
					return new AUPConference();
				default:
					throw new ArgumentOutOfRangeException(nameof(a_identifier), a_identifier, "Unknown appointment data.");
			}
		}

		public static AUPActionType GetActionType(AUPAppointmentData a_data)
		{
			return (a_data is AUPCallForwarding || a_data is AUPAgentState) && a_data.Active ? AUPActionType.ConfigurationChange : AUPActionType.None;
		}

		public override string ToString()
		{
			return $"{Identifier}: {(Enabled ? "enabled" : "disabled")} '{Value}'";
		}
	}

	/// <summary>The data items of an appointment or pattern, by identifier; several threads may use them at once.</summary>
	[Serializable]
	internal sealed class AUPAppointmentDataItems
	{
		private readonly Dictionary<string, AUPAppointmentData> m_items = new Dictionary<string, AUPAppointmentData>();

		public AUPAppointmentData Get(string a_identifier)
		{
			lock (m_items)
				return m_items.TryGetValue(a_identifier, out AUPAppointmentData data) ? data : null;
		}

		/// <summary>Adds the item, replacing one with the same identifier.</summary>
		public void Set(AUPAppointmentData a_data)
		{
			lock (m_items)
				m_items[a_data.Identifier] = a_data;
		}

		public bool Remove(string a_identifier)
		{
			lock (m_items)
				return m_items.Remove(a_identifier);
		}

		public List<AUPAppointmentData> Snapshot()
		{
			lock (m_items)
				return m_items.Values.ToList();
		}

		/// <summary>A copy holding copies of the items.</summary>
		public AUPAppointmentDataItems Clone()
		{
			var clone = new AUPAppointmentDataItems();
			foreach (AUPAppointmentData data in Snapshot())
				clone.Set(data.Clone());
			return clone;
		}

		public bool CompareContent(AUPAppointmentDataItems a_other)
		{
			List<AUPAppointmentData> items = Snapshot();
			return items.Count == a_other.Snapshot().Count && items.All(data => data.CompareContent(a_other.Get(data.Identifier)));
		}
	}

	[Serializable]
	public class AUPCompanyStatusText : AUPAppointmentData
	{
		public const string IdentifierConst = "CompanyStatusText";

		public AUPCompanyStatusText()
			: base(IdentifierConst)
		{
		}
	}

	[Serializable]
	public class AUPTeamStatusText : AUPAppointmentData
	{
		public const string IdentifierConst = "TeamStatusText";

		public AUPTeamStatusText()
			: base(IdentifierConst)
		{
		}
	}

	/// <summary>
	/// Call forwarding: ForwardingType is one of "no_change", "off", "fwd_all", "fwd_internal",
	/// "fwd_external", "fwd_time", "fwd_immediate", "busy" (the forms ConvertForwardingType gives;
	/// "fwd_time" for ForwardDelayed, "fwd_immediate" for ForwardImmediate and any other action).
	/// The text form is "type;number;template".
	/// </summary>
	[Serializable]
	public class AUPCallForwarding : AUPAppointmentData
	{
		public const string IdentifierConst = "CallForwarding";

		public AUPCallForwarding()
			: base(IdentifierConst)
		{
		}

		public string ForwardingType { get; set; } = "no_change";
		public string ForwardingNumber { get; set; } = string.Empty;
		/// <summary>The number in the telephony's compact form, to compare numbers written differently.</summary>
		public string ForwardingNumberHash { get; set; } = string.Empty;
		public AUPNumberTemplate ForwardingNumberTemplate { get; set; }

		public override string Value
		{
			get
			{
				return $"{ForwardingType};{ForwardingNumber};{(int)ForwardingNumberTemplate}";
			}
			set
			{
				string[] parts = (value ?? string.Empty).Split(';');
				ForwardingType = parts[0].Length > 0 ? parts[0] : "no_change";
				ForwardingNumber = parts.Length > 1 ? parts[1] : string.Empty;
				ForwardingNumberTemplate = parts.Length > 2 ? (AUPNumberTemplate)int.Parse(parts[2]) : AUPNumberTemplate.None;
				ForwardingNumberHash = string.Empty;
			}
		}

		public override bool Active
		{
			get
			{
				return Enabled && ForwardingType != "no_change";
			}
		}

		public override bool CompareActiveData(AUPAppointmentData a_other)
		{
			if (!(a_other is AUPCallForwarding other) || other.ForwardingType != ForwardingType)
				return false;
			if (!ForwardingType.StartsWith("fwd_", StringComparison.Ordinal))
				return true;
			return ForwardingNumberHash.Length > 0 && other.ForwardingNumberHash.Length > 0
				? ForwardingNumberHash == other.ForwardingNumberHash
				: ForwardingNumber == other.ForwardingNumber;
		}

		/// <summary>The forwarding actions that appointments can set.</summary>
		public static IEnumerable<AUPCallForwardingAction> ForwardingTypesEx { get; } = new[]
		{
			AUPCallForwardingAction.Off, AUPCallForwardingAction.On, AUPCallForwardingAction.Forward,
			AUPCallForwardingAction.ForwardInternal, AUPCallForwardingAction.ForwardExternal, AUPCallForwardingAction.Busy,
		};

		/// <summary>The ForwardingType text of an action ("On" keeps the line as it is).</summary>
		public static string ConvertForwardingType(AUPCallForwardingAction a_action)
		{
			switch (a_action)
			{
				case AUPCallForwardingAction.Off:
					return "off";
				case AUPCallForwardingAction.On:
					return "no_change";
				case AUPCallForwardingAction.Forward:
					return "fwd_all";
				case AUPCallForwardingAction.ForwardInternal:
					return "fwd_internal";
				case AUPCallForwardingAction.ForwardExternal:
					return "fwd_external";
				case AUPCallForwardingAction.ForwardDelayed:
					return "fwd_time";
				case AUPCallForwardingAction.Busy:
					return "busy";
				default:
					return "fwd_immediate";
			}
		}
	}

	/// <summary>
	/// Agent state of a call centre agent: AgentState is "no_change", "login" or "logoff". The text
	/// form is "state;agent id;agent PIN".
	/// </summary>
	[Serializable]
	public class AUPAgentState : AUPAppointmentData, IAUPAppointmentDataAgentState
	{
		public const string IdentifierConst = "AgentState";

		public AUPAgentState()
			: base(IdentifierConst)
		{
		}

		public string AgentState { get; set; } = "no_change";
		public string AgentID { get; set; } = string.Empty;
		public string AgentPIN { get; set; } = string.Empty;

		public AUPAgentStateAction AgentStateAction
		{
			get
			{
				return AgentState == "login" ? AUPAgentStateAction.Login : AgentState == "logoff" ? AUPAgentStateAction.Logoff : AUPAgentStateAction.NoChange;
			}
			set
			{
				AgentState = value == AUPAgentStateAction.Login ? "login" : value == AUPAgentStateAction.Logoff ? "logoff" : "no_change";
			}
		}

		public override string Value
		{
			get
			{
				return $"{AgentState};{AgentID};{AgentPIN}";
			}
			set
			{
				string[] parts = (value ?? string.Empty).Split(';');
				AgentState = parts[0].Length > 0 ? parts[0] : "no_change";
				AgentID = parts.Length > 1 ? parts[1] : string.Empty;
				AgentPIN = parts.Length > 2 ? parts[2] : string.Empty;
			}
		}

		public override bool Active
		{
			get
			{
				return Enabled && AgentState != "no_change";
			}
		}

		public override bool CompareActiveData(AUPAppointmentData a_other)
		{
			return a_other is AUPAgentState other && other.AgentState == AgentState;
		}
	}

	/// <summary>A conference to set up, named by its GUID and its owner. The text form is "guid;owner".</summary>
	[Serializable]
	public class AUPConference : AUPAppointmentData, IAUPAppointmentDataConference
	{
		public const string IdentifierConst = "SetupConference";

		public AUPConference()
			: base(IdentifierConst)
		{
		}

		public ATGuid Guid { get; set; }
		public ATGuid OwnerGuid { get; set; }

		public override string Value
		{
			get
			{
				return $"{Guid};{OwnerGuid}";
			}
			set
			{
				string[] parts = (value ?? string.Empty).Split(';');
				Guid = new ATGuid(parts[0]);
				OwnerGuid = new ATGuid(parts.Length > 1 ? parts[1] : null);
			}
		}
	}
}
