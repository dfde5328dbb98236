using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence
{
	/// <summary>Parts of a pattern that an administrator's template fixes for the user.</summary>
	[Flags]
	public enum AUPAppointmentPatternData
	{
		None = 0,
		/// <summary>The team status text comes from the template.</summary>
		StatusTextTemplate = 0x1,
		/// <summary>The company status text comes from the template.</summary>
		DefaultStatusText = 0x2,
	}

	/// <summary>What applying a presence template resets in the user's settings.</summary>
	[Flags]
	public enum AUPTemplateResetFlags
	{
		None = 0,
		/// <summary>The user's patterns are replaced by the template's, in the template's order.</summary>
		ResetSequence = 0x1,
		/// <summary>Settings the template fixes are set again even where the user has not changed them.</summary>
		AdminConfig = 0x2,
		AgentSettings = 0x4,
		AwayAutoSettings = 0x8,
		GroupWareAutoSettings = 0x10,
		MicrousageConfig = 0x20,
	}

	/// <summary>
	/// A pattern (profile) from which appointments are made: a name, a status, settings and data
	/// items by identifier. Every change sets IsDirty until the pattern is stored.
	/// </summary>
	[Serializable]
	public class AUPAppointmentPattern
	{
		private AUPAppointmentDataItems m_data = new AUPAppointmentDataItems();
		private string m_name = string.Empty;
		private ATGuid? m_creationUser;
		private ATGuid m_statusGuid;
		private AUPAppointmentConfidentiality m_confidentiality;
		private bool m_active = true;
		private bool m_default;

		public AUPAppointmentPattern()
		{
			AppointmentPatternGuid = ATGuid.NewGuid();
			CreationDateUTC = DateTime.UtcNow;
			ModificationDateUTC = CreationDateUTC;
			IsDirty = true;
		}

		public ATGuid AppointmentPatternGuid { get; protected set; }
		public ATGuid OwnerGuid { get; protected set; }
		public DateTime CreationDateUTC { get; protected set; }
		public DateTime ModificationDateUTC { get; protected set; }
		public bool IsDirty { get; protected set; }
		/// <summary>The pattern is a user's copy of a template's (administrator's) pattern.</summary>
		public bool IsAdmin { get; protected set; }
		public AUPAppointmentPatternData ReadonlyMask { get; protected set; }
		/// <summary>The template pattern this copy was made from.</summary>
		public ATGuid AdminPatternGuid { get; protected set; }

		public string Name
		{
			get
			{
				return m_name;
			}
			set
			{
				m_name = value;
				IsDirty = true;
			}
		}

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

		/// <summary>The default pattern of its status.</summary>
		public bool Default
		{
			get
			{
				return m_default;
			}
			set
			{
				m_default = value;
				IsDirty = true;
			}
		}

		public IAUPAppointmentData GetData(string a_identifier)
		{
			return m_data.Get(a_identifier);
		}

		public IAUPAppointmentData GetData(AUPAppointmentDataType a_type)
		{
			return GetData(a_type.ToString());
		}

		public void SetData(AUPAppointmentData a_data)
		{
			m_data.Set(a_data);
			IsDirty = true;
		}

		/// <summary>An enumerator over a snapshot of the data items (AUPAppointmentData).</summary>
		public IEnumerator GetDataEnumerator()
		{
			return m_data.Snapshot().GetEnumerator();
		}

		public AUPAppointmentPattern Clone()
		{
			AUPAppointmentPattern clone = (AUPAppointmentPattern)MemberwiseClone();
			clone.m_data = m_data.Clone();
			return clone;
		}

		/// <summary>
		/// Brings a user's copy of a template pattern up to date: name, status, settings and read-only
		/// mask come from the template pattern, and so do its data items, except those the user has
		/// set himself and the template does not fix (ReadonlyMask); with AdminConfig the template's
		/// items replace the user's too.
		/// </summary>
		/// <returns>Whether the copy changed.</returns>
		public static bool MergeContent(AUPAppointmentPattern a_adminPattern, AUPAppointmentPattern a_pattern, AUPTemplateResetFlags a_resetFlags)
		{
			bool modified = false;
			if (a_pattern.Name != a_adminPattern.Name)
			{
				a_pattern.Name = a_adminPattern.Name;
				modified = true;
			}
			if (a_pattern.StatusGuid != a_adminPattern.StatusGuid)
			{
				a_pattern.StatusGuid = a_adminPattern.StatusGuid;
				modified = true;
			}
			if (a_pattern.Confidentiality != a_adminPattern.Confidentiality)
			{
				a_pattern.Confidentiality = a_adminPattern.Confidentiality;
				modified = true;
			}
			if (a_pattern.Active != a_adminPattern.Active)
			{
				a_pattern.Active = a_adminPattern.Active;
				modified = true;
			}
			if (a_pattern.Default != a_adminPattern.Default)
			{
				a_pattern.Default = a_adminPattern.Default;
				modified = true;
			}
			if (a_pattern.ReadonlyMask != a_adminPattern.ReadonlyMask)
			{
				a_pattern.ReadonlyMask = a_adminPattern.ReadonlyMask;
				modified = true;
			}

			IEnumerator adminData = a_adminPattern.GetDataEnumerator();
			while (adminData.MoveNext())
			{
				AUPAppointmentData data = (AUPAppointmentData)adminData.Current;
				IAUPAppointmentData own = a_pattern.GetData(data.Identifier);
				bool fixedByTemplate = (a_resetFlags & AUPTemplateResetFlags.AdminConfig) != 0 ||
					(data is AUPTeamStatusText && (a_adminPattern.ReadonlyMask & AUPAppointmentPatternData.StatusTextTemplate) != 0) ||
					(data is AUPCompanyStatusText && (a_adminPattern.ReadonlyMask & AUPAppointmentPatternData.DefaultStatusText) != 0);
				if ((own == null || fixedByTemplate) && !data.CompareContent(own as AUPAppointmentData))
				{
					a_pattern.SetData(data.Clone());
					modified = true;
				}
			}
			return modified;
		}

		public override string ToString()
		{
			return $"{AppointmentPatternGuid} '{Name}' status {StatusGuid}";
		}
	}

	/// <summary>Patterns in order, found by index, GUID or name.</summary>
	[Serializable]
	public class AUPAppointmentPatternCollection : ICollection
	{
		private readonly List<AUPAppointmentPattern> m_patterns = new List<AUPAppointmentPattern>();

		public AUPAppointmentPatternCollection()
		{
		}

		/// <param name="a_patterns">the patterns to take</param>
		/// <param name="a_clone">whether the collection holds copies of them</param>
		public AUPAppointmentPatternCollection(ICollection a_patterns, bool a_clone)
		{
			foreach (AUPAppointmentPattern pattern in a_patterns)
				m_patterns.Add(a_clone ? pattern.Clone() : pattern);
		}

		public int Count
		{
			get
			{
				return m_patterns.Count;
			}
		}

		public AUPAppointmentPattern this[int a_index]
		{
			get
			{
				return m_patterns[a_index];
			}
		}

		public AUPAppointmentPattern this[ATGuid a_patternGuid]
		{
			get
			{
				return m_patterns.FirstOrDefault(p => p.AppointmentPatternGuid == a_patternGuid);
			}
		}

		public void Add(AUPAppointmentPattern a_pattern)
		{
			m_patterns.Add(a_pattern);
		}

		public void Clear()
		{
			m_patterns.Clear();
		}

		public bool ContainGuid(ATGuid a_patternGuid)
		{
			return this[a_patternGuid] != null;
		}

		/// <summary>The default pattern of the status, else its first pattern, else the empty GUID.</summary>
		public ATGuid FindDefaultPatternGuid(ATGuid a_statusGuid)
		{
			AUPAppointmentPattern pattern = m_patterns.FirstOrDefault(p => p.StatusGuid == a_statusGuid && p.Default)
				?? m_patterns.FirstOrDefault(p => p.StatusGuid == a_statusGuid);
			return pattern?.AppointmentPatternGuid ?? ATGuid.EmptyGuid();
		}

		public AUPAppointmentPattern GetPatternByName(string a_name)
		{
			return m_patterns.FirstOrDefault(p => p.Name == a_name);
		}

		public bool IsValidPattern(string a_patternName)
		{
			return GetPatternByName(a_patternName) != null;
		}

		public AUPAppointmentPatternCollection Clone()
		{
			return new AUPAppointmentPatternCollection(m_patterns, true);
		}

		public IEnumerator GetEnumerator()
		{
			return m_patterns.GetEnumerator();
		}

		bool ICollection.IsSynchronized
		{
			get
			{
				return false;
			}
		}

		object ICollection.SyncRoot
		{
			get
			{
				return ((ICollection)m_patterns).SyncRoot;
			}
		}

		void ICollection.CopyTo(Array a_array, int a_index)
		{
			((ICollection)m_patterns).CopyTo(a_array, a_index);
		}
	}
}
