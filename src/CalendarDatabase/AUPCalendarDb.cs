/*
 * Gives callers of IAUPCalendarDb a per-user view of stored calendar appointment definitions. Add,
 * delete and single-key lookups go straight to the shared CalendarDbManager.Instance. The range
 * query opens its own connection, transaction and sync context and loads each matching row itself.
 * GetAppointmentsForUser runs that query and hands the result to CalendarSourceAppointmentSplitter
 * with the same time window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.Datasets;
using CALBEREL.Atlas.UserPresence.CalendarSync;
using static CALBEREL.Atlas.UserPresence.CalendarDatabase.CalendarDbManager;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
	/// <summary>
	/// Implementation of <see cref="IAUPCalendarDb"/>.
	/// </summary>
	class AUPCalendarDb : IAUPCalendarDb
	{
		/// <summary>
		/// Returns the manager's result tuple unchanged; the new definition key is produced by the
		/// manager, not here.
		/// </summary>
		public (CalendarSyncResult_t Result, string NewDefinitionKey) AddOrUpdateAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment)
		{
			return CalendarDbManager.Instance.AddOrUpdateAppointmentDefinition(a_user, a_source,a_appointment);
		}

		public CalendarSyncResult_t DeleteAppointmentDefinition(ATGuid a_user, CalendarSyncSource a_source, CalendarSourceAppointment a_appointment)
		{
			return CalendarDbManager.Instance.DeleteAppointmentDefinition(a_user,a_source,a_appointment);
		}

		public CalendarSyncResult_t DeleteAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey)
		{
			return CalendarDbManager.Instance.DeleteAppointmentDefinitionByKey(a_user, a_source, a_appointmentKey);
		}

		public CalendarSourceAppointment GetAppointmentDefinitionByKey(ATGuid a_user, CalendarSyncSource a_source, string a_appointmentKey)
		{
			return CalendarDbManager.Instance.GetAppointmentDefinitionByKey(a_user, a_source, a_appointmentKey);
		}

		public List<CalendarSourceAppointment> GetAppointmentDefinitionsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_includeMembers)
		{
			var dbConnection = ATDataServices.GetDBConnection("Main");

			// Only a SqlConnection can back the adapter used below. Any other connection logs an
			// error and returns null, not an empty list, so callers must check for null.
			if(!dbConnection.IsSqlConnection)
			{
				Log.CalendarDb.ERROR(() => $"{nameof(AUPCalendarDb)}: Database connection is not a SqlConnection. Abort DB Query.");
				return null;
			}

			// The using blocks dispose in reverse order: the context first, then the
			// SqlConnection, then the data-access scope opened with a read-write transaction.
			using(dbConnection.StartDataAccess(openRWTransaction: true))
			using(SqlConnection sqlConnection = dbConnection.SqlConnection)
			using(var context = new CalendarDbSyncContext(sqlConnection, a_user, IsolationLevel.ReadCommitted))
			{
				var list = new List<CalendarSourceAppointment>();

				// The adapter filters rows by the user's Guid and the earliest and latest UTC
				// bounds. Each row becomes one appointment, with members loaded only when
				// a_includeMembers is set.
				using(var calendarAppointmentDefinitionTable = context.Adapter_AppointmentDefinitions.GetDataByUserGuid(a_user.Guid, a_earliest_utc, a_latest_utc))
				{
					foreach(var row in calendarAppointmentDefinitionTable)
					{
						list.Add(AUPCalendarDbClientImpl.LoadAppointmentDefinition(context, row, a_includeMembers, true));
					}
				}

				return list;
			}
		}

		public List<CalendarSourceAppointment> GetAppointmentsForUser(ATGuid a_user, DateTime a_earliest_utc, DateTime a_latest_utc, bool a_convertToUtc, bool a_includeMembers, int a_maxSplitCount)
		{
			// The same range and member flag feed both the query and the splitter, and a null from
			// the query is passed straight on.
			List<CalendarSourceAppointment> appointments = GetAppointmentDefinitionsForUser(a_user, a_earliest_utc, a_latest_utc, a_includeMembers);

			return CalendarSourceAppointmentSplitter.Split(appointments, a_earliest_utc, a_latest_utc, a_convertToUtc, a_includeMembers, a_maxSplitCount);
		}
	}
}
