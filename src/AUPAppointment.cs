using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CALBEREL.Atlas.UserPresence
{
	public enum AUPAppointmentPriority
	{
		Default,
		/// <summary>Set by the user; wins over appointments of default priority.</summary>
		User,
	}

	public enum AUPAppointmentConfidentiality : byte
	{
		AUP_CONFIDENTIALITY_PUBLIC,
		AUP_CONFIDENTIALITY_PRIVATE,
	}

	public interface IAUPAppointment
	{
		IAUPAppointmentData GetData(AUPAppointmentDataType a_type);
	}

	/// <summary>
	/// A presence appointment of a user: a status for a validity period, with data items (texts,
	/// call forwarding, agent state, conference) by identifier. Every change sets IsDirty until the
	/// appointment is stored.
	/// </summary>
	[Serializable]
	public class AUPAppointment : IAUPAppointment
	{
		private AUPAppointmentDataItems m_data = new AUPAppointmentDataItems();
		private AUPPeriod m_validityPeriod = AUPPeriod.NewPeriodUnlimited;
		private AUPAppointmentPriority m_priority;
		private AUPAppointmentConfidentiality m_confidentiality;
		private bool m_active = true;
		private ATGuid m_statusGuid;
		private ATGuid? m_creationUser;
		private string m_originName = string.Empty;
		private string m_originItemID;
		private DateTime m_originModificationTimeUTC = DateTime.MinValue;
		private string m_organizer;
		private string m_location;

		public AUPAppointment()
		{
			AppointmentGuid = ATGuid.NewGuid();
			CreationDateUTC = DateTime.UtcNow;
			ModificationDateUTC = CreationDateUTC;
			FirstTimeActive = true;
			IsDirty = true;
		}

		/// <summary>An appointment of the pattern's owner with the pattern's status, name, confidentiality and data items.</summary>
		public AUPAppointment(AUPAppointmentPattern a_pattern, AUPPeriod a_validityPeriod)
			: this()
		{
			OwnerGuid = a_pattern.OwnerGuid;
			m_validityPeriod = a_validityPeriod;
			m_statusGuid = a_pattern.StatusGuid;
			PatternName = a_pattern.Name;
			m_confidentiality = a_pattern.Confidentiality;
			m_active = a_pattern.Active;
			IEnumerator data = a_pattern.GetDataEnumerator();
			while (data.MoveNext())
				SetData(((AUPAppointmentData)data.Current).Clone());
		}

		public ATGuid AppointmentGuid { get; protected set; }
		public string PatternName { get; protected set; } = string.Empty;
		public ATGuid OwnerGuid { get; protected set; }
		public DateTime CreationDateUTC { get; protected set; }
		public DateTime ModificationDateUTC { get; protected set; }
		public bool HasKeepAlive { get; protected set; }
		/// <summary>The appointment has not been current yet: its call forwarding and agent state are still to be applied.</summary>
		public bool FirstTimeActive { get; protected set; }
		/// <summary>Set by every change, cleared when the appointment is stored.</summary>
		public bool IsDirty { get; protected set; }

		public AUPPeriod ValidityPeriod
		{
			get
			{
				return m_validityPeriod;
			}
			set
			{
				m_validityPeriod = value;
				IsDirty = true;
			}
		}

		public AUPAppointmentPriority Priority
		{
			get
			{
				return m_priority;
			}
			set
			{
				m_priority = value;
				IsDirty = true;
			}
		}

		public AUPAppointmentConfidentiality Confidentiality
		{
			get
			{
				return m_confidentiality;
			}
			set
			{
				m_confidentiality = value;
				IsDirty = true;
			}
		}

		public bool Active
		{
			get
			{
				return m_active;
			}
			set
			{
				m_active = value;
				IsDirty = true;
			}
		}

		public ATGuid StatusGuid
		{
			get
			{
				return m_statusGuid;
			}
			set
			{
				m_statusGuid = value;
				IsDirty = true;
			}
		}

		/// <summary>The user who created the appointment; none until it is set.</summary>
		public ATGuid? CreationUser
		{
			get
			{
				return m_creationUser;
			}
			set
			{
				m_creationUser = value;
				IsDirty = true;
			}
		}

		/// <summary>Where the appointment comes from (e.g. a calendar synchronization).</summary>
		public string OriginName
		{
			get
			{
				return m_originName;
			}
			set
			{
				m_originName = value;
				IsDirty = true;
			}
		}

		public string OriginItemID
		{
			get
			{
				return m_originItemID;
			}
			set
			{
				m_originItemID = value;
				IsDirty = true;
			}
		}

		public DateTime OriginModificationTimeUTC
		{
			get
			{
				return m_originModificationTimeUTC;
			}
			set
			{
				m_originModificationTimeUTC = value;
				IsDirty = true;
			}
		}

		public string Organizer
		{
			get
			{
				return m_organizer;
			}
			set
			{
				m_organizer = value;
				IsDirty = true;
			}
		}

		public string Location
		{
			get
			{
				return m_location;
			}
			set
			{
				m_location = value;
				IsDirty = true;
			}
		}

		public AUPTeamStatusText TeamStatusText
		{
			get
			{
				return GetData(AUPTeamStatusText.IdentifierConst) as AUPTeamStatusText;
			}
		}

		public IAUPAppointmentDataConference Conference
		{
			get
			{
				return GetData(AUPConference.IdentifierConst) as IAUPAppointmentDataConference;
			}
		}

		/// <summary>The data item with the identifier, or null.</summary>
		public IAUPAppointmentData GetData(string a_identifier)
		{
			return m_data.Get(a_identifier);
		}

		public IAUPAppointmentData GetData(AUPAppointmentDataType a_type)
		{
			return GetData(a_type.ToString());
		}

		/// <summary>Adds the item, replacing one with the same identifier.</summary>
		public void SetData(AUPAppointmentData a_data)
		{
			m_data.Set(a_data);
			IsDirty = true;
		}

		public void RemoveData(string a_identifier)
		{
			if (m_data.Remove(a_identifier))
				IsDirty = true;
		}

		/// <summary>An enumerator over a snapshot of the data items (AUPAppointmentData).</summary>
		public IEnumerator GetDataEnumerator()
		{
			return m_data.Snapshot().GetEnumerator();
		}

		/// <summary>Same appointment with the same status, period, settings and data items.</summary>
		public bool CompareContent(AUPAppointment a_other)
		{
			if (a_other == null || a_other.AppointmentGuid != AppointmentGuid || a_other.StatusGuid != StatusGuid ||
				!Equals(a_other.ValidityPeriod, ValidityPeriod) || a_other.Priority != Priority || a_other.Confidentiality != Confidentiality ||
				a_other.Active != Active || a_other.PatternName != PatternName || a_other.OriginName != OriginName ||
				a_other.OriginItemID != OriginItemID || a_other.Organizer != Organizer || a_other.Location != Location)
				return false;
			return m_data.CompareContent(a_other.m_data);
		}

		public AUPAppointment Clone()
		{
			AUPAppointment clone = (AUPAppointment)MemberwiseClone();
			clone.m_data = m_data.Clone();
			return clone;
		}

		/// <summary>The appointment on one line.</summary>
		public string ToFlatString()
		{
			return $"{AppointmentGuid} '{PatternName}' status {StatusGuid} {ValidityPeriod} origin '{OriginName}'";
		}

		/// <summary>The appointment of the named user, with its data items.</summary>
		public string ToString(string a_userName)
		{
			return ToString(a_userName, true);
		}

		public string ToString(string a_userName, bool a_withData)
		{
			StringBuilder text = new StringBuilder();
			text.AppendLine($"Appointment of {a_userName}: {ToFlatString()}");
			text.AppendLine($"Active: {Active}, Priority: {Priority}, Confidentiality: {Confidentiality}, Modified: {ModificationDateUTC:u}");
			if (a_withData)
			{
				IEnumerator data = GetDataEnumerator();
				while (data.MoveNext())
					text.AppendLine(data.Current.ToString());
			}
			return text.ToString();
		}

		public override string ToString()
		{
			return ToFlatString();
		}
	}

	/// <summary>Appointments, in the order they were added.</summary>
	[Serializable]
	public class AUPAppointmentCollection : IEnumerable
	{
		private readonly List<AUPAppointment> m_appointments = new List<AUPAppointment>();

		public int Count
		{
			get
			{
				return m_appointments.Count;
			}
		}

		public AUPAppointment this[int a_index]
		{
			get
			{
				return m_appointments[a_index];
			}
		}

		public void Add(AUPAppointment a_appointment)
		{
			m_appointments.Add(a_appointment);
		}

		public IEnumerator GetEnumerator()
		{
			return m_appointments.GetEnumerator();
		}
	}
}
