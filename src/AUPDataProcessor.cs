/*
 * Keeps, for one user, one DataProcessor per supported identifier ("CallForwarding" or
 * "AgentState"), restoring their state from the database at construction. ProcessData screens an
 * incoming change with CheckInfo and hands it to the matching DataProcessor, which is created on
 * first use. Each DataProcessor holds the active record, a stack of earlier records that rollbacks
 * restore, and a queue of changes not yet applied. It drains the queue in order and writes all
 * three back to the database. StartUpdateCycle is the periodic call that retries queued work and
 * moves the caller's next cycle time earlier while work remains.
 */
using System;
using System.Collections;
using CALBEREL.Atlas.Resource;

namespace CALBEREL.Atlas.UserPresence
{
	internal class AUPDataProcessor
	{
		private ATGuid m_userGuid;
		/// <summary>
		/// Maps identifier to DataProcessor. Enumeration and lookup-then-insert also lock SyncRoot,
		/// because a synchronized Hashtable guards only single operations.
		/// </summary>
		private Hashtable m_procs = Hashtable.Synchronized( new Hashtable() );
		/// <summary>
		/// MinValue marks that no full pass has run, so the first StartUpdateCycle always does one.
		/// </summary>
		private DateTime m_lastUpdateCycle = DateTime.MinValue;

		public AUPDataProcessor( ATGuid a_userGuid )
		{
			m_userGuid = a_userGuid;

			ReadFromDB();
		}

		/// <summary>
		/// An identifier gets a restored processor only when its read reports success. An exception
		/// skips any identifier not yet read, and Processor later creates that one empty.
		/// </summary>
		private void ReadFromDB()
		{
			try
			{
				AUPDataInfo info = null;
				ArrayList stack = null;
				ArrayList queue = null;

				if (
					DBServices.ReadDataStateFromDB( m_userGuid,
						"CallForwarding", out info, out stack, out queue ) )
				{
					m_procs[ "CallForwarding" ] =
						new DataProcessor( m_userGuid,
							"CallForwarding", info, stack, queue );
				}

				if (
					DBServices.ReadDataStateFromDB( m_userGuid,
						"AgentState", out info, out stack, out queue ) )
				{
					m_procs[ "AgentState" ] =
						new DataProcessor( m_userGuid,
							"AgentState", info, stack, queue );
				}
			}
			catch ( Exception ex )
			{
				Log.Module.LOG_ERROR(
					"CALBEREL.Atlas.UserPresence.AUPDataProcessor.ReadFromDB", ex );
			}
		}

		public void ProcessData( AUPDataInfo a_info )
		{
			if ( !CheckInfo( a_info ) )
				return;

			Processor( a_info.Identifier ).ProcessData( a_info );
		}

		public void StartUpdateCycle( DateTime a_utcNow, ref DateTime a_utcCycleTime )
		{
			try
			{
				bool doTimeout = false;

				// On the first call, or after more than 10 seconds, every processor is rerun
				// without input so its queue is retried and its state saved. Between those passes,
				// queue lengths are only checked, stopping at the first non-empty one.
				bool pingData = m_lastUpdateCycle == DateTime.MinValue ||
					a_utcNow.Subtract( m_lastUpdateCycle ).TotalSeconds > 10;

				lock ( m_procs.SyncRoot )
				{
					IDictionaryEnumerator e = m_procs.GetEnumerator();

					while ( e.MoveNext() )
					{
						DataProcessor proc = (DataProcessor) e.Value;

						if ( pingData )
						{
							if ( proc.ProcessData( null ) > 0 )
								doTimeout = true;
						}
						else if ( proc.ProcessQueue > 0 )
						{
							doTimeout = true;
							break;
						}
					}
				}

				if ( pingData )
					m_lastUpdateCycle = a_utcNow;

				if ( doTimeout )
				{
					// The cycle time is only pulled earlier. With now at t and the cycle time at
					// t+60 s, it becomes t+30 s. At t+20 s it is kept, and an unset MinValue
					// becomes t+30 s.
					if ( a_utcCycleTime == DateTime.MinValue ||
						a_utcCycleTime.Subtract( a_utcNow ).TotalSeconds > 30 )
					{
						a_utcCycleTime = a_utcNow.AddSeconds( 30 );
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Null throws. An Activate with an inactive payload is dropped. A rollback is dropped when
		/// no processor exists for its identifier yet. Whatever passes, including None, must still
		/// carry a supported identifier.
		/// </summary>
		private bool CheckInfo( AUPDataInfo a_info )
		{
			if ( a_info == null )
				throw new ArgumentNullException();

			switch ( a_info.GetAction )
			{
				case AUPDataInfo.Action.Activate:
					if ( !a_info.Active )
						return false;

					break;

				case AUPDataInfo.Action.Rollback:
				case AUPDataInfo.Action.RollbackNoAction:
					if ( !m_procs.ContainsKey( a_info.Identifier ) )
						return false;
					break;
			}

			switch ( a_info.Identifier )
			{
				case "CallForwarding":
				case "AgentState":
					return true;
			}

			return false;
		}

		/// <summary>
		/// Lookup and insert share one lock, so concurrent callers cannot create two processors for
		/// one identifier.
		/// </summary>
		private DataProcessor Processor( string a_identifer )
		{
			lock ( m_procs.SyncRoot )
			{
				DataProcessor proc = (DataProcessor) m_procs[ a_identifer ];
				if ( proc == null )
				{
					proc = new DataProcessor( m_userGuid, a_identifer );
					m_procs[ a_identifer ] = proc;
				}

				return proc;
			}
		}

		private class DataProcessor
		{
			private ATGuid m_userGuid;
			private IAUPDataServices m_services;
			/// <summary>
			/// Record whose change is applied now; null until an activation succeeds, and again
			/// after a rollback reset.
			/// </summary>
			private AUPDataInfo m_current;
			/// <summary>
			/// Records that were active before later activations, newest last; rolling back the
			/// current record reactivates the last entry.
			/// </summary>
			private ArrayList m_stack;
			/// <summary>
			/// Accepted changes not yet applied successfully, handled from index 0.
			/// </summary>
			private ArrayList m_queue;

			public DataProcessor( ATGuid a_userGuid, string a_identifer )
			{
				m_userGuid = a_userGuid;
				m_current = null;
				m_stack = new ArrayList();
				m_queue = new ArrayList();
				InitServices( a_identifer );
			}

			public DataProcessor( ATGuid a_userGuid, string a_identifer, AUPDataInfo a_current, ArrayList a_stack, ArrayList a_queue )
			{
				m_userGuid = a_userGuid;
				m_current = a_current;
				m_stack = a_stack;
				m_queue = a_queue;

				// Lists read from the database may be null; empty lists let later code count and
				// index them.
				if ( m_stack == null )
					m_stack = new ArrayList();
				if ( m_queue == null )
					m_queue = new ArrayList();

				InitServices( a_identifer );
			}

			/// <summary>
			/// Unknown identifiers leave m_services null, and CheckInfo keeps such changes from
			/// reaching ProcessData.
			/// </summary>
			private void InitServices( string a_identifer )
			{
				switch ( a_identifer )
				{
					case "CallForwarding":
						m_services = Telephony.GetDataServices( a_identifer );
						break;
					case "AgentState":
						m_services = Telephony.GetDataServices( a_identifer );
						break;
					default:
						m_services = null;
						break;
				}
			}

			public string Identifier
			{
				get
				{
					return m_services.Identifier;
				}
			}

			public int ProcessQueue
			{
				get
				{
					lock( this )
					{
						return m_queue.Count;
					}
				}
			}

			/// <summary>
			/// A non-null info is queued, after duplicate and rollback pruning; null only retries
			/// the queue. Returns how many changes remain queued, which StartUpdateCycle uses to
			/// decide on a retry.
			/// </summary>
			public int ProcessData( AUPDataInfo a_info )
			{
				bool pingData = a_info != null;

				lock( this )
				{
					try
					{
						if( a_info != null )
						{
							// A change equal in action and content to the last queued one is dropped.
							if( m_queue.Count > 0 && ( (AUPDataInfo) m_queue[ m_queue.Count - 1 ] ).GetAction == a_info.GetAction && ( (AUPDataInfo) m_queue[ m_queue.Count - 1 ] ).Data.CompareContent( a_info.Data ) )
								return m_queue.Count;

							if( a_info.GetAction == AUPDataInfo.Action.Rollback ||
								a_info.GetAction == AUPDataInfo.Action.RollbackNoAction )
							{
								// remove/cancel pending activations of the same appointment
								for( int i = m_queue.Count - 1; i >= 0; i-- )
								{
									// Walking backwards keeps the indices still to be visited
									// valid after RemoveAt.
									if( ( (AUPDataInfo) m_queue[ i ] ).AppointmentGuid == a_info.AppointmentGuid )
										m_queue.RemoveAt( i );
								}

								// if not current, check stack...
								if( m_current == null || m_current.AppointmentGuid != a_info.AppointmentGuid )
								{
									bool found = false;

									foreach( AUPDataInfo info in m_stack )
									{
										if( info.AppointmentGuid == a_info.AppointmentGuid )
										{
											found = true;
											break;
										}
									}

									// if not found: nothing to rollback! The queue without the cancelled activations is saved first.
									if( !found )
									{
										WriteToDB();
										return m_queue.Count;
									}
								}
							}

							m_queue.Add( a_info );
						}

						bool ok = true;

						// Draining stops at the first step returning false, leaving that change at
						// the head, and so every change behind it, for a later call.
						while( ok && m_queue.Count > 0 )
						{
							AUPDataInfo info = (AUPDataInfo) m_queue[ 0 ];

							VerifyData( info );

							switch( info.GetAction )
							{
								case AUPDataInfo.Action.Activate:
									ok = ActionActivate( info );
									break;

								case AUPDataInfo.Action.Rollback:
								case AUPDataInfo.Action.RollbackNoAction:
									ok = ActionRollback( info );
									break;
								// Other actions leave ok true, so they are removed without effect.
								default:
									break;
							}

							if( ok )
							{
								m_queue.RemoveAt( 0 );
								pingData = true;
							}
						}
					}
					catch( Exception ex )
					{
						// An exception ends the drain, but state is still written below when
						// pingData is set.
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ProcessData",
							ex.ToString() );
					}

					if( pingData )
					{
						WriteToDB();
					}

					return m_queue.Count;
				}
			}

			private void WriteToDB()
			{
				try
				{
					DBServices.WriteDataStateToDB( m_userGuid, m_services.Identifier, m_current, m_stack, m_queue );
				}
				catch ( Exception ex )
				{
					Log.Module.LOG_ERROR(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.WriteToDB", ex );
				}
			}

			/// <summary>
			/// Applies only if the service gives a snapshot and accepts the payload. If the current
			/// record no longer matches the snapshot, the stack is cleared and the snapshot becomes
			/// the record to return to. The previous record is pushed unless it belongs to the same
			/// appointment, and the new info becomes current.
			/// </summary>
			private bool ActionActivate( AUPDataInfo a_info )
			{
				try
				{
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
						( a_info != null ? a_info.ToString() : "null" )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid );

					AUPAppointmentData curData =
						m_services.Snapshot( m_userGuid );

					if ( curData == null || !m_services.InitData( m_userGuid, a_info.Data ) )
					{
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
							( curData == null ? "curData is null" : "InitData failed" )
							+ "\r\n"
							+ ( a_info != null ? a_info.ToString() : "null" )
							+ "\r\n"
							+ "OwnerGuid: " + m_userGuid );

						return false;
					}

					AUPDataInfo current = m_current;
					bool reset = false;

					if ( current != null && current.Data == null )
					{
						Log.Module.LOG_WARNING(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
							new ATFormatString( "current.Data is null"
							+ "\r\n" + " a_info: {0}"
							+ "\r\n" + " OwnerGuid: {1}",
							( a_info != null ? a_info.ToString() : "null" ),
							m_userGuid ) );
					}

					if ( current == null || current.Data == null ||
						!current.Data.CompareActiveData( curData ) )
					{
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
							string.Format( "Resetting stack"
							+ "\r\n" + " a_info: {0}"
							+ "\r\n" + " OwnerGuid: {1}"
							+ "\r\n" + " current: {2}"
							+ "\r\n" + " curData: {3}",
							( a_info != null ? a_info.ToString() : "null" ),
							m_userGuid,
							( current != null ? current.ToString() : "null" ),
							( curData != null ? curData.ToString() : "null" ) ) );

						current =
							new AUPDataInfo( AUPDataInfo.Action.Activate, ATGuid.EmptyGuid(),
							ATGuid.EmptyGuid(), curData );
						reset = true;
					}

					if ( !m_services.Activate( m_userGuid, a_info.Data ) )
						return false;

					if ( reset )
						m_stack.Clear();

					// When the appointment already has a stack entry, the entry just below it is
					// taken out and pushed again. With stack [A, B, C] and the info matching C, i
					// moves to 1 and B is removed, giving [A, C]. B's appointment differs, so B is
					// pushed, giving [A, C, B]. Index 0 is never matched.
					for ( int i = m_stack.Count - 1; i >= 1; i-- )
					{
						AUPDataInfo stackInfo = (AUPDataInfo) m_stack[ i ];

						if ( a_info.AppointmentGuid == stackInfo.AppointmentGuid )
						{
							i--;
							current = (AUPDataInfo) m_stack[ i ];
							m_stack.RemoveAt( i );
							break;
						}
					}

					if ( current == null )
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
							"current is null"
							+ "\r\n"
							+ "OwnerGuid: " + m_userGuid );

					if ( current.AppointmentGuid != a_info.AppointmentGuid )
						m_stack.Add( current );

					m_current = a_info;
					return true;
				}
				catch ( AUPException )
				{
					// Returning true makes ProcessData remove the change from the queue instead of
					// retrying it.
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
						( a_info != null ? a_info.ToString() : string.Empty )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid
						+ "\r\n"
						+ "Exception: " + "AUPException" );

					return true; //avoid repeating of error
				}
				catch ( Exception ex )
				{
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionActivate",
						( a_info != null ? a_info.ToString() : string.Empty )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid
						+ "\r\n"
						+ "Exception: " + ex );
				}

				// Other exceptions return false, keeping the change at the queue head for a retry.
				return false;
			}

			/// <summary>
			/// If the current record disagrees with the snapshot, current and stack are cleared and
			/// the rollback counts as done. If the appointment is current, the top stack entry
			/// becomes current and is reactivated. Otherwise the appointment's newest stack entry
			/// is just removed.
			/// </summary>
			private bool ActionRollback( AUPDataInfo a_info )
			{
				try
				{
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
						( a_info != null ? a_info.ToString() : "null" )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid );

					AUPAppointmentData curData =
						m_services.Snapshot( m_userGuid );

					if ( curData == null )
					{
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
							"curData is null"
							+ "\r\n"
							+ ( a_info != null ? a_info.ToString() : "null" )
							+ "\r\n"
							+ "OwnerGuid: " + m_userGuid );

						return false;
					}

					if ( m_current != null && m_current.Data == null )
					{
						Log.Module.LOG_WARNING(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
							new ATFormatString( "m_current.Data is null"
							+ "\r\n" + " a_info: {0}"
							+ "\r\n" + " OwnerGuid: {1}",
							( a_info != null ? a_info.ToString() : "null" ),
							m_userGuid ) );
					}

					if ( m_current == null || m_current.Data == null ||
						!m_current.Data.CompareActiveData( curData ) )
					{
						Log.Module.LOG_DEBUG(
							"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
							string.Format( "Resetting stack"
							+ "\r\n" + " a_info: {0}"
							+ "\r\n" + " OwnerGuid: {1}"
							+ "\r\n" + " m_current: {2}"
							+ "\r\n" + " curData: {3}",
							( a_info != null ? a_info.ToString() : "null" ),
							m_userGuid,
							( m_current != null ? m_current.ToString() : "null" ),
							( curData != null ? curData.ToString() : "null" ) ) );

						m_current = null;
						m_stack.Clear();

						return true;
					}

					if ( m_current != null && m_current.AppointmentGuid == a_info.AppointmentGuid )
					{
						int index = m_stack.Count - 1;

						if ( index >= 0 )
						{
							AUPDataInfo info = (AUPDataInfo) m_stack[ index ];
							m_stack.RemoveAt( index );

							m_current = info;
							if ( a_info.GetAction == AUPDataInfo.Action.RollbackNoAction
								|| !m_services.Activate( m_userGuid, info.Data ) )
							{
								// For RollbackNoAction or a failed activation, the record takes
								// the data the service actually holds rather than the data it did
								// not restore.
								m_current.SetData( curData );
							}
						}
					}
					else
					{
						for ( int i = m_stack.Count - 1; i >= 0; i-- )
						{
							AUPDataInfo info = (AUPDataInfo) m_stack[ i ];

							if ( a_info.AppointmentGuid == info.AppointmentGuid )
							{
								m_stack.RemoveAt( i );
								break;
							}
						}
					}

					return true;
				}
				catch ( AUPException )
				{
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
						( a_info != null ? a_info.ToString() : string.Empty )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid
						+ "\r\n"
						+ "Exception: " + "AUPException" );

					return true; //avoid repeating of error
				}
				catch ( Exception ex )
				{
					Log.Module.LOG_DEBUG(
						"CALBEREL.Atlas.UserPresence.AUPDataProcessor.DataProcessor.ActionRollback",
						( a_info != null ? a_info.ToString() : string.Empty )
						+ "\r\n"
						+ "OwnerGuid: " + m_userGuid
						+ "\r\n"
						+ "Exception: " + ex );
				}

				return false;
			}

			/// <summary>
			/// For AgentState, a payload without AgentID takes AgentID and AgentPIN from the
			/// current record's agent-state payload, changing the queued payload itself. Other
			/// identifiers pass unchanged.
			/// </summary>
			private void VerifyData( AUPDataInfo a_info )
			{
				try
				{
					AUPAgentState agentStateData;

					switch ( a_info.Identifier )
					{
						case "AgentState":
							agentStateData = a_info.Data as AUPAgentState;
							if ( agentStateData != null &&
								string.IsNullOrEmpty( agentStateData.AgentID ) )
							{
								AUPAgentState curAgentStateData =
									m_current?.Data as AUPAgentState;

								if ( curAgentStateData != null )
								{
									agentStateData.AgentID = curAgentStateData.AgentID;
									agentStateData.AgentPIN = curAgentStateData.AgentPIN;
								}
							}
							break;
						default:
							break;
					}
				}
				catch
				{ }
			}

		}
	}
}
