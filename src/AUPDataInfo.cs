/*
 * Holds one pending presence change: an action, the owning appointment and creator, and an
 * appointment-data payload keyed by an identifier. The first constructor builds an empty record
 * for an identifier, flagging whether it came from the database. The second takes its identifier
 * from the payload. SetData replaces the payload only when the identifiers match.
 */
using System;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.UserPresence
{
	public class AUPDataInfo
	{
		public enum Action
		{
			None,
			Activate,
			Rollback,
			RollbackNoAction
		}

		private string m_identifier;
		private Action m_action;
		private ATGuid m_appGuid;
		private ATGuid m_creatorGuid;
		private AUPAppointmentData m_data;

		/// <summary>
		/// Read only by ToString, so logs show whether a record without payload was loaded from the
		/// database.
		/// </summary>
		private bool m_fromDb;

		public AUPDataInfo( string a_identifier, bool a_fromDb )
		{
			m_action = Action.None;
			m_appGuid = ATGuid.EmptyGuid();
			m_creatorGuid = ATGuid.EmptyGuid();
			m_data = null;

			m_identifier = a_identifier;
			m_fromDb = a_fromDb;
		}

		public AUPDataInfo( Action a_action, ATGuid a_appGuid, ATGuid a_creatorGuid, AUPAppointmentData a_data )
		{
			m_action = a_action;
			m_appGuid = a_appGuid;
			m_creatorGuid = a_creatorGuid;
			m_data = a_data;
			// Dereferences a_data, so passing null throws NullReferenceException.
			m_identifier = a_data.Identifier;
			m_fromDb = false;
		}

		public string Identifier
		{
			get
			{
				return m_identifier;
			}
		}

		public Action GetAction
		{
			get
			{
				return m_action;
			}
			set
			{
				m_action = value;
			}
		}

		public ATGuid AppointmentGuid
		{
			get
			{
				return m_appGuid;
			}
			set
			{
				m_appGuid = value;
			}
		}

		public ATGuid CreatorGuid
		{
			get
			{
				return m_creatorGuid;
			}
			set
			{
				m_creatorGuid = value;
			}
		}

		public bool Active
		{
			get
			{
				// A record without payload counts as active; otherwise the payload decides.
				return m_data == null || m_data.Active;
			}
		}

		public AUPAppointmentData Data
		{
			get
			{
				return m_data;
			}
			private set
			{
				// A payload whose identifier differs from this info's is refused.
				if ( value != null && value.Identifier != m_identifier )
					throw new ArgumentOutOfRangeException();

				m_data = value;
			}
		}

		public void SetData( AUPAppointmentData a_data )
		{
			// A null payload is logged but still stored, because the Data setter lets null
			// through.
			if ( a_data == null )
				Log.Module.LOG_WARNING( "CALBEREL.Atlas.UserPresence.AUPDataInfo.SetData",
					new ATFormatString( "a_data is null"
					+ "\r\n" + "{0}",
					ToString() ) );

			Data = a_data;
		}

		public override string ToString()
		{
			string s = "AppointmentGuid: " + m_appGuid
				+ "\r\n"
				+ "Identifier: " + m_identifier
				+ "\r\n"
				+ "Value: ";

			if ( m_data != null )
				s += m_data;
			else
			{
				s += "null";
				s += m_fromDb ?
					"\r\n" + "from DB" :
					"\r\n" + "not from DB";
			}

			return s;
		}
	}
}
