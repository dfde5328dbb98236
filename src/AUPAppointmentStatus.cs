using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Properties of a presence status.</summary>
	[Flags]
	public enum AUPStatusFlags
	{
		None = 0,
		IsStdSignedOn = 0x1,
		IsStdSignedOff = 0x2,
		IsStdAway = 0x4,
		IsStdBooked = 0x8,
		IsStdPause = 0x10,
		IsStdDontDisturb = 0x20,
		/// <summary>The status is set while the user's phone is connected remotely.</summary>
		ConnectedToRemotePhone = 0x100,
		/// <summary>On a connected phone the status needs the user's input.</summary>
		ForcesUserInputOnConnectedPhone = 0x200,
		/// <summary>The status stays until the user changes it.</summary>
		PermanentUntilUserInput = 0x400,
		/// <summary>The status is set by the groupware (calendar) synchronization.</summary>
		GroupWareSync = 0x1000,
		/// <summary>The status cannot be set permanently.</summary>
		PermNoSet = 0x2000,
		/// <summary>The "free" status, used only for the end of calendar events.</summary>
		FreeStatus = 0x4000,
		AUP_APPOINTMENTSTATUS_HIDDEN = 0x10000,
		AUP_APPOINTMENTSTATUS_DONOTDISTURB = 0x20000,
		AUP_APPOINTMENTSTATUS_BACKHOME = 0x40000,
	}

	/// <summary>Durations offered for a status.</summary>
	[Flags]
	public enum AUPStatusDurations : ulong
	{
		None = 0,
		/// <summary>The status may be set without an end.</summary>
		Unlimited = 0x100,
		/// <summary>An unlimited period is not replaced by the default duration.</summary>
		NoDefaultDuration = 0x200,
	}

	/// <summary>Definition of a presence status: flags, icon, names per language, durations and order.</summary>
	[Serializable]
	public class AUPAppointmentStatus
	{
		private readonly bool m_readonly;
		private bool m_active;

		public AUPAppointmentStatus(ATGuid a_statusGuid, bool a_deletable, bool a_active, byte a_iconId, AUPStatusFlags a_flags,
			Hashtable a_names, AUPStatusDurations a_durations, int a_index, bool a_readonly)
			: this(a_statusGuid, a_deletable, a_active, a_iconId, a_flags, a_names, a_durations, a_index, a_readonly,
				ATGuid.EmptyGuid(), ATGuid.EmptyGuid(), null)
		{
		}

		public AUPAppointmentStatus(ATGuid a_statusGuid, bool a_deletable, bool a_active, byte a_iconId, AUPStatusFlags a_flags,
			Hashtable a_names, AUPStatusDurations a_durations, int a_index, bool a_readonly,
			ATGuid a_teamStatusGuid, ATGuid a_commonStatusGuid, List<StringDictionary> a_profiles)
		{
			StatusGuid = a_statusGuid;
			Deletable = a_deletable;
			m_active = a_active;
			IconId = a_iconId;
			Flags = a_flags;
			Names = a_names ?? new Hashtable();
			Durations = a_durations;
			Index = a_index;
			m_readonly = a_readonly;
			TeamStatusGuid = a_teamStatusGuid;
			CommonStatusGuid = a_commonStatusGuid;
			Profiles = a_profiles;
		}

		public ATGuid StatusGuid { get; }
		public bool Deletable { get; }
		public byte IconId { get; }
		public AUPStatusFlags Flags { get; }
		public AUPStatusDurations Durations { get; }
		public int Index { get; }
		/// <summary>Names by language id.</summary>
		public Hashtable Names { get; }
		/// <summary>Names of the status' profiles (patterns), each by language id.</summary>
		public List<StringDictionary> Profiles { get; }
		/// <summary>The status shown to the team instead of this one (empty: this one).</summary>
		public ATGuid TeamStatusGuid { get; }
		/// <summary>The status shown to everybody else instead of this one (empty: this one).</summary>
		public ATGuid CommonStatusGuid { get; }

		/// <exception cref="InvalidOperationException">The status is a read-only copy.</exception>
		public bool Active
		{
			get
			{
				return m_active;
			}
			set
			{
				if (m_readonly)
					throw new InvalidOperationException("The appointment status is read-only.");
				m_active = value;
			}
		}

		/// <summary>The name in the language; else the name of the "default" language id, else any name.</summary>
		public string GetName(string a_language)
		{
			string name = (a_language != null ? Names[a_language] : null) as string ?? Names["default"] as string;
			return name ?? Names.Values.OfType<string>().FirstOrDefault() ?? string.Empty;
		}

		public AUPAppointmentStatus Clone(bool a_readonly)
		{
			return new AUPAppointmentStatus(StatusGuid, Deletable, m_active, IconId, Flags, (Hashtable)Names.Clone(), Durations, Index, a_readonly,
				TeamStatusGuid, CommonStatusGuid, Profiles);
		}

		public override string ToString()
		{
			return $"{GetName(null)} ({StatusGuid})";
		}
	}

	/// <summary>Presence statuses by GUID, in order.</summary>
	[Serializable]
	public class AUPAppointmentStatusCollection : IEnumerable
	{
		private readonly List<AUPAppointmentStatus> m_statuses = new List<AUPAppointmentStatus>();

		public AUPAppointmentStatusCollection()
		{
		}

		/// <param name="a_statuses">the statuses to take</param>
		/// <param name="a_clone">whether the collection holds copies of them</param>
		/// <param name="a_readonly">whether the copies are read-only</param>
		public AUPAppointmentStatusCollection(ICollection a_statuses, bool a_clone, bool a_readonly)
		{
			foreach (AUPAppointmentStatus status in a_statuses)
				m_statuses.Add(a_clone ? status.Clone(a_readonly) : status);
		}

		public AUPAppointmentStatus this[ATGuid a_statusGuid]
		{
			get
			{
				return m_statuses.FirstOrDefault(s => s.StatusGuid == a_statusGuid);
			}
		}

		public void Add(AUPAppointmentStatus a_status)
		{
			m_statuses.Add(a_status);
		}

		public AUPAppointmentStatusCollection Clone(bool a_readonly)
		{
			return new AUPAppointmentStatusCollection(m_statuses, true, a_readonly);
		}

		/// <summary>Orders the statuses by their Index.</summary>
		public void SortIndex(bool a_ascending)
		{
			m_statuses.Sort((x, y) => a_ascending ? x.Index.CompareTo(y.Index) : y.Index.CompareTo(x.Index));
		}

		/// <param name="a_activeOnly">only the GUIDs of active statuses</param>
		public ATGuidCollection GetGuids(bool a_activeOnly)
		{
			return new ATGuidCollection(m_statuses.Where(s => !a_activeOnly || s.Active).Select(s => s.StatusGuid));
		}

		public IEnumerator GetEnumerator()
		{
			return m_statuses.GetEnumerator();
		}
	}
}
