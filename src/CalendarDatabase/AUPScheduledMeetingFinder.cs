using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.Data;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.Datasets;
using CALBEREL.Atlas.UserPresence.CalendarDatabase.RecurrencePattern;
using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    /// <summary>
    /// Implements IAUPScheduledMeetingFinder interface on AtlasUserPresence layer
    /// </summary>
    internal sealed class AUPScheduledMeetingFinder : IAUPScheduledMeetingFinder
    {
        /// <summary>
        /// Single shared instance created at type initialization; the private constructor below
        /// leaves this field as the only way to get an instance.
        /// </summary>
        public static readonly IAUPScheduledMeetingFinder Instance = new AUPScheduledMeetingFinder();

        /// <summary> Response state of an accepted appointment </summary>
        private const int RESPONSE_STATE_ACCEPTED = 1;

        private AUPScheduledMeetingFinder() { } // force singleton usage



        /// <inheritdoc/>
        public Task<FindNextMeetingStartsResult> FindNextMeetingStartsAsync(DateTime a_utcNow)
        {
            // Each call fetches the "Main" connection afresh; the adapter queries below work only
            // on a SqlConnection, so any other kind ends the call early.
            var conn = ATDataServices.GetDBConnection("Main");
            if (!conn.IsSqlConnection)
            {
                Log.CalendarDb.ERROR(() => $"{nameof(AUPScheduledMeetingFinder)}: Database connection is not a SqlConnection. Abort DB Query.");
                // Callers get a null Task here rather than a completed one with an empty result,
                // so they must test for null before awaiting.
                return null;
            }

            // Conference guids of all meetings sharing the earliest future start; the set keeps a
            // meeting counted once even when several appointments of it start at that same time.
            ISet<ATGuid> earliestFutureMeetings = new HashSet<ATGuid>();
            // MaxValue acts as "nothing found yet"; if no qualifying occurrence exists, the result
            // carries MaxValue together with an empty set.
            DateTime earliestFutureStartTime_utc = DateTime.MaxValue;

            Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: FindNextMeetingStartsAsync ({a_utcNow} UTC)");

            // a_utcNow may lie before the smallest date the database accepts (1753-01-01 0:00:00), which would cause an SqlTypeException
            if (a_utcNow < SqlDateTime.MinValue.Value)
            {
                // Clamping keeps the adapter parameter in the range SqlDateTime accepts, so very
                // early instants query from the SQL minimum instead of failing.
                a_utcNow = SqlDateTime.MinValue.Value;
            }

            // Read-intensive --> use a transaction to allow dirty reads
            using (conn.StartDataAccess(a_bAllowDirtyReads: true))
            using (var sqlConn = conn.SqlConnection)
            using (var ctx = new CalendarDbSyncContext(sqlConn, new SourceCalendarIdentifier_t(), a_isoLevel: System.Data.IsolationLevel.ReadCommitted))
            {
                // Started before the query so both the row-count trace and the final summary
                // report elapsed time from the same origin.
                var sw = Stopwatch.StartNew();
                // Fetches the meeting definitions filtered by the instant; the table is disposed
                // once every row has been processed and the summary logged.
                using (CalendarDataSetV01.CalendarAppointmentDefinitionDataTable dbAppointmentDefinitionsTable = ctx.Adapter_AppointmentDefinitions.GetDataByIsMeeting2(a_utcNow))
                {
                    Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: GetDataByIsMeeting2 returned {dbAppointmentDefinitionsTable.Count} rows in {sw.ElapsedMilliseconds}ms");
                    foreach (CalendarDataSetV01.CalendarAppointmentDefinitionRow dbAppointment in dbAppointmentDefinitionsTable)
                    {
                        // Rows lacking a date or a local start time are skipped before any
                        // definition is loaded from them.
                        if (dbAppointment.IsDateNull() || dbAppointment.IsStartTime_TZNull())
                        {
                            continue;
                        }
                        // The per-row try makes a failure in one definition cost only that
                        // definition; it is logged below and the loop continues with the next row.
                        try
                        {
                            // Members are left out because only conference guids and start times
                            // are needed here; exceptions are loaded because both the enumeration
                            // and the exception branch below use them.
                            var appDef = AUPCalendarDbClientImpl.LoadAppointmentDefinition(
                                ctx, 
                                dbAppointment, 
                                a_loadMemberList: false, // members not needed
                                a_loadExceptions: true);

                            // A definition qualifies as a meeting only with a conference guid and
                            // the accepted response state; anything else falls through to the
                            // exception check.
                            if (!appDef.ConferenceGuid.IsEmptyGuid && appDef.ResponseState == RESPONSE_STATE_ACCEPTED)
                            {
                                // the appointment is a valid meeting
                                foreach (CalendarSourceAppointment instance in CalendarSourceAppointmentSplitter.Enumerate(
                                    appDef,
                                    a_StartTime_Utc: a_utcNow,
                                    a_EndTime_Utc: CalendarSourceAppointmentSplitter.END_OF_TIME,
                                    a_ForceResolveRecurrences: true,
                                    a_EditFirstRecurrencesDuration: false,
                                    ctx.TimezoneCache,
                                    ctx.CalendarCache))
                                {
                                    // Tested per instance, because an exception applied to one
                                    // occurrence may change its guid or response; the start must
                                    // lie strictly after now, and ties with the current earliest
                                    // are admitted so concurrent meetings collect together.
                                    if (!instance.ConferenceGuid.IsEmptyGuid && instance.ResponseState == RESPONSE_STATE_ACCEPTED 
                                        && instance.StartTime > a_utcNow && instance.StartTime <= earliestFutureStartTime_utc)
                                    {
                                        // Example: earliest is 10:00 holding {A}; an instance of B
                                        // at 10:00 is a tie and yields {A, B}; an instance of C at
                                        // 09:30 is earlier, so the set is reset to {C} and the
                                        // earliest becomes 09:30.
                                        if (instance.StartTime < earliestFutureStartTime_utc)
                                        {
                                            // found a new earliest start time --> clear stored meeting guids
                                            earliestFutureStartTime_utc = instance.StartTime;
                                            // Guids gathered for the later time are no longer
                                            // valid once an earlier start is found.
                                            earliestFutureMeetings.Clear();
                                        }
                                        // Reached for both a new earliest start and a tie with the
                                        // current one.
                                        earliestFutureMeetings.Add(instance.ConferenceGuid);
                                    }
                                    // Checked for every instance, qualifying or not; a qualifying
                                    // instance sets the earliest time to its own start, so this
                                    // test then holds and at most one qualifying instance per
                                    // definition is recorded.
                                    if (instance.StartTime >= earliestFutureStartTime_utc)
                                    {
                                        // Leaves only this definition's enumeration; the outer
                                        // loop continues with the next row.
                                        break;
                                    }
                                }
                            }
                            else if (appDef.RecurrenceExceptions != null)
                            {
                                // Reached when the definition is not an accepted meeting itself;
                                // cancelled exceptions are dropped, and each remaining one may
                                // still describe a single accepted meeting occurrence.
                                foreach (var recurrenceException in appDef.RecurrenceExceptions.Where(rex => !rex.Cancelled))
                                {
                                    // A guid set on the exception wins over the definition's, so
                                    // one occurrence can belong to a meeting the series does not.
                                    ATGuid meetingGuid = recurrenceException.ChangedXPhoneMeeting ?? appDef.ConferenceGuid;
                                    // Same override rule for the response state: the exception's
                                    // value if present, otherwise the definition's.
                                    int responseState = recurrenceException.ResponseState ?? appDef.ResponseState;
                                    // Both values must pass the same test as the main branch
                                    // before a start time is computed.
                                    if (!meetingGuid.IsEmptyGuid && responseState == RESPONSE_STATE_ACCEPTED)
                                    {
                                        // Local start is the changed date, or else the original
                                        // date, plus the changed start time, or else the
                                        // definition's time of day; e.g. an original date at
                                        // midnight with a definition start of 09:30 gives 09:30,
                                        // and a changed start time of 14:00 gives 14:00 instead.
                                        DateTime originalDateTime_local = (recurrenceException.ChangedDate ?? recurrenceException.OriginalDate) + (recurrenceException.ChangedStartTime_TZ ?? appDef.StartTime.TimeOfDay);
                                        // The exception's changed time zone name, if set, replaces
                                        // the definition's zone for the conversion.
                                        string timeZoneId = recurrenceException.ChangedTimezoneName ?? appDef.TimeZoneId;
                                        // Lookup and conversion failures are caught per exception
                                        // so the remaining exceptions and rows are still
                                        // evaluated.
                                        try
                                        {
                                            // Resolved through the context's cache by the name
                                            // chosen above.
                                            TimeZoneInfo tz = ctx.TimezoneCache.GetTimezoneByName(timeZoneId);
                                            // ConvertTimeToUtc throws for a local time that falls
                                            // into a daylight-saving gap of the zone; that case
                                            // ends up in the warning below.
                                            DateTime originalDateTime_utc = TimeZoneInfo.ConvertTimeToUtc(originalDateTime_local, tz);

                                            // Same threshold as the instance branch: strictly
                                            // after now and not later than the current earliest;
                                            // there is no early exit here, so every non-cancelled
                                            // exception is checked.
                                            if (originalDateTime_utc > a_utcNow && originalDateTime_utc <= earliestFutureStartTime_utc)
                                            {
                                                // A strictly earlier start replaces the earliest
                                                // time and discards the guids collected for the
                                                // previous one.
                                                if (originalDateTime_utc < earliestFutureStartTime_utc)
                                                {
                                                    // found a new earliest start time --> clear stored meeting guids
                                                    earliestFutureStartTime_utc = originalDateTime_utc;
                                                    // Guids collected under the previous earliest time
                                                    // are discarded here, before the new meeting guid is
                                                    // added.
                                                    earliestFutureMeetings.Clear();
                                                }
                                                // add future meeting guid to buffer
                                                earliestFutureMeetings.Add(meetingGuid);
                                            }
                                        }
                                        catch (Exception tzEx)
                                        {
                                            // ignore this specific exception and continue with other appointments
                                            Log.CalendarDb.WARNING(tzEx);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only this row is abandoned; guids and start time gathered from
                            // earlier rows are kept.
                            Log.CalendarDb.ERROR(ex);
                        }
                    }

                    // The lambda defers building the message, including the bullet list of guids,
                    // until the log level requires it.
                    Log.CalendarDb.INFO(() => $"{nameof(AUPScheduledMeetingFinder)}: {nameof(FindNextMeetingStartsAsync)} found {earliestFutureMeetings.Count} meeting guids "
                        + $"starting at {earliestFutureStartTime_utc} (UTC) in {sw.ElapsedMilliseconds}ms:{Environment.NewLine}{earliestFutureMeetings.ToBulletPointsList("- ")}");
                }

                // Commits the read transaction opened by the context before the using blocks
                // dispose it and the connection.
                ctx.CommitTransaction();
            }

            // Result pairs the earliest future start with every meeting guid starting at exactly
            // that time.
            var result = new FindNextMeetingStartsResult(earliestFutureStartTime_utc, earliestFutureMeetings);
            // The work above ran synchronously, so the Task is returned already completed.
            return Task.FromResult(result);
        }


        /// <inheritdoc/>
        public Task<FindCurrentAndNextAppointmentsResult> FindCurrentAndNextAppointmentsAsync(ATGuid a_meetingGuid, DateTime a_utcNow)
        {
            // Same connection requirement as the other queries.
            var conn = ATDataServices.GetDBConnection("Main");
            if (!conn.IsSqlConnection)
            {
                Log.CalendarDb.ERROR(() => $"{nameof(AUPScheduledMeetingFinder)}: Database connection is not a SqlConnection. Abort DB Query.");
                // As above, a null Task is returned when the connection is not SQL.
                return null;
            }

            var currentAppointments = new List<ScheduledMeetingAppointment>(); // those appointments happening now
            var nextAppointments = new List<ScheduledMeetingAppointment>(); // the earliest appointments after 'now'

            // Traced before clamping, so the log shows the instant as passed in.
            Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: Find current and next scheduled appointments for meeting guid {a_meetingGuid} (earliest {a_utcNow} UTC)");

            // a_utcNow may lie before the smallest date the database accepts (1753-01-01 0:00:00), which would cause an SqlTypeException
            if (a_utcNow < SqlDateTime.MinValue.Value)
            {
                // Same clamping as in the other queries, so the adapter parameter stays within the
                // SqlDateTime range.
                a_utcNow = SqlDateTime.MinValue.Value;
            }

            // Read-intensive --> use a transaction to allow dirty reads
            using (conn.StartDataAccess(a_bAllowDirtyReads: true))
            using (var sqlConn = conn.SqlConnection)
            using (var ctx = new CalendarDbSyncContext(sqlConn, new SourceCalendarIdentifier_t(), a_isoLevel: System.Data.IsolationLevel.ReadCommitted))
            {
                // Times the query and the processing for both log lines below.
                var sw = Stopwatch.StartNew();
                // Unlike the other two methods, the query is filtered by the meeting guid as well
                // as the instant.
                using (CalendarDataSetV01.CalendarAppointmentDefinitionDataTable dbAppointmentDefinitionsTable =
                    ctx.Adapter_AppointmentDefinitions.GetDataByMeetingGuid2(a_utcNow, a_meetingGuid.Guid))
                {
                    // Reports the raw row count before any filtering by response state or time.
                    Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: GetDataByMeetingGuid2 returned {dbAppointmentDefinitionsTable.Count} rows in {sw.ElapsedMilliseconds}ms");

                    // store current and earliest next appointments in separate buffers
                    // - the time of the found 'next' appointments is stored in a variable, so we can stop searching at the earliest 'next' appointment
                    DateTime nextAppointmentStartTime_utc = DateTime.MaxValue;

                    // No try block wraps the rows here, so an exception while loading or
                    // enumerating one definition leaves the method and reaches the caller.
                    foreach (CalendarDataSetV01.CalendarAppointmentDefinitionRow dbAppointment in dbAppointmentDefinitionsTable)
                    {
                        // Rows without date or local start time are skipped exactly as in the
                        // other queries.
                        if (dbAppointment.IsDateNull() || dbAppointment.IsStartTime_TZNull())
                        {
                            continue;
                        }

                        // Members are loaded here because the instances returned to callers carry
                        // them.
                        var appDef = AUPCalendarDbClientImpl.LoadAppointmentDefinition(
                            ctx,
                            dbAppointment,
                            a_loadMemberList: true, // the instances carry the meeting's members
                            a_loadExceptions: true);

                        // Requires an exact match with the requested meeting rather than just any
                        // non-empty guid.
                        if (appDef.ConferenceGuid == a_meetingGuid && appDef.ResponseState == RESPONSE_STATE_ACCEPTED)
                        {
                            // the appointment is a valid meeting
                            foreach (CalendarSourceAppointment instance in CalendarSourceAppointmentSplitter.Enumerate(
                                appDef,
                                a_StartTime_Utc: a_utcNow,
                                a_EndTime_Utc: CalendarSourceAppointmentSplitter.END_OF_TIME,
                                a_ForceResolveRecurrences: false, // recurrence exceptions already loaded and appended
                                a_EditFirstRecurrencesDuration: true,
                                ctx.TimezoneCache,
                                ctx.CalendarCache))
                            {
                                (DateTime startTime_utc, DateTime endTime_utc) = CalendarDatatypesExtensions.GetUtcStartAndEndDateTimes(instance, ctx.TimezoneCache);

                                // Each instance is tested again against the requested guid and
                                // accepted state, since an exception may have moved that
                                // occurrence to another meeting or changed its response.
                                if (instance.ConferenceGuid == a_meetingGuid && instance.ResponseState == RESPONSE_STATE_ACCEPTED)
                                {
                                    // Running now means start <= now < end; e.g. 09:00 to 10:00 is
                                    // current at 09:30, but at 10:00 it is neither current (end
                                    // exclusive) nor next (start not after now).
                                    if (startTime_utc <= a_utcNow && endTime_utc > a_utcNow)
                                    {
                                        // appointment is currently happening
                                        currentAppointments.Add(new ScheduledMeetingAppointment()
                                        {
                                            StartTime_utc = startTime_utc,
                                            CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                            OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                            CalendarAppointmentInstance = instance
                                        });
                                    }
                                    else if (startTime_utc > a_utcNow && startTime_utc <= nextAppointmentStartTime_utc)
                                    {
                                        // appointment is a upcoming instance
                                        if (startTime_utc < nextAppointmentStartTime_utc)
                                        {
                                            // clear previous next-appointment list if we found a new smaller start time
                                            nextAppointments.Clear();
                                            // The new minimum also tightens the break test below
                                            // for the remaining instances of this definition.
                                            nextAppointmentStartTime_utc = startTime_utc;
                                        }
                                        // Ties with the current next start are appended, so
                                        // several appointments of the same meeting starting
                                        // together are all returned.
                                        nextAppointments.Add(new ScheduledMeetingAppointment()
                                        {
                                            StartTime_utc = startTime_utc,
                                            CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                            OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                            CalendarAppointmentInstance = instance
                                        });
                                    }
                                }

                                // if the start time of this enumerated appoinmtnet instance exceeds the earliest next appointment that we already found 
                                // --> no need to continue enumerating recurrences (as this would never lead to a smaller start time)
                                if (startTime_utc >= nextAppointmentStartTime_utc)
                                {
                                    // Current instances never lower the next start, so enumeration
                                    // continues past them; it stops at the first instance,
                                    // matching or not, whose UTC start reaches the earliest next
                                    // start found so far.
                                    break;
                                }
                            }
                        }
                        else if (appDef.RecurrenceExceptions != null)
                        {
                            // check if a RecurrenceException was added as a new Meeting instance
                            foreach (var recurrenceException in appDef.RecurrenceExceptions.Where(rex => !rex.Cancelled))
                            {
                                // Exception's own meeting guid overrides the definition's; only
                                // occurrences moved to or kept in the requested meeting are
                                // considered.
                                ATGuid meetingGuid = recurrenceException.ChangedXPhoneMeeting ?? appDef.ConferenceGuid;
                                // Response state is likewise taken from the exception when set,
                                // otherwise from the definition.
                                int responseState = recurrenceException.ResponseState ?? appDef.ResponseState;
                                // Both the requested guid and the accepted state must match before
                                // an instance is built.
                                if (meetingGuid == a_meetingGuid && responseState == RESPONSE_STATE_ACCEPTED)
                                {
                                    // Builds a full occurrence from the definition at the
                                    // exception's original date with the exception's details
                                    // applied; its UTC times then come from the same helper as in
                                    // the instance branch.
                                    var appointment = CalendarDatatypesExtensions.CreateRecurrenceInstance(appDef, recurrenceException.OriginalDate, recurrenceException,
                                                        a_ExcludeExceptionDetails: false, a_EditFirstRecurrencesDuration: true, ctx.TimezoneCache);
                                    (DateTime startTime_utc, DateTime endTime_utc) = CalendarDatatypesExtensions.GetUtcStartAndEndDateTimes(appointment, ctx.TimezoneCache);

                                    // Same running-now window as above: start at or before now and
                                    // end strictly after it.
                                    if (startTime_utc <= a_utcNow && endTime_utc > a_utcNow)
                                    {
                                        // appointment is so far in the past that it is currently happening
                                        currentAppointments.Add(new ScheduledMeetingAppointment()
                                        {
                                            StartTime_utc = startTime_utc,
                                            CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                            OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                            CalendarAppointmentInstance = appointment
                                        });
                                    }
                                    else if (startTime_utc > a_utcNow && startTime_utc <= nextAppointmentStartTime_utc)
                                    {
                                        // appointment is a upcoming instance
                                        if (startTime_utc < nextAppointmentStartTime_utc)
                                        {
                                            // clear previous next-appointment list if we found a new smaller start time
                                            nextAppointments.Clear();
                                            // As in the instance branch, a strictly earlier start
                                            // resets the list and lowers the next start time.
                                            nextAppointmentStartTime_utc = startTime_utc;
                                        }
                                        // Ties with the current next start are kept side by side.
                                        nextAppointments.Add(new ScheduledMeetingAppointment()
                                        {
                                            StartTime_utc = startTime_utc,
                                            CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                            OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                            CalendarAppointmentInstance = appointment
                                        });
                                    }
                                }
                            }
                        }
                    }
                    // Summarizes both buffers after all rows have been processed.
                    Log.CalendarDb.INFO(() => $"{nameof(AUPScheduledMeetingFinder)}: Find current and next scheduled appointments for meeting guid {a_meetingGuid} finished. Found {currentAppointments.Count} current and {nextAppointments.Count} upcoming appointments in {sw.ElapsedMilliseconds}ms.");
                }

                // Commits the read transaction before the context and connection are disposed.
                ctx.CommitTransaction();
            }

            // Current and next lists are independent; either may be empty, and the next list holds
            // only appointments sharing one start time.
            var result = new FindCurrentAndNextAppointmentsResult(currentAppointments, nextAppointments);
            // Returned as an already completed Task, as in the other queries.
            return Task.FromResult(result);
        }

        /// <inheritdoc/>
        public Task<IList<ScheduledMeetingAppointment>> FindCurrentMeetingAppointmentsAsync(DateTime a_utcNow)
        {
            // Same connection requirement as the other queries.
            var conn = ATDataServices.GetDBConnection("Main");
            if (!conn.IsSqlConnection)
            {
                Log.CalendarDb.ERROR(() => $"{nameof(AUPScheduledMeetingFinder)}: Database connection is not a SqlConnection. Abort DB Query.");
                // A null Task is returned when the connection is not SQL.
                return null;
            }

            // Collects every accepted meeting occurrence running at the instant, across all
            // definitions.
            IList<ScheduledMeetingAppointment> result = new List<ScheduledMeetingAppointment>();

            // Traced before clamping, so the log shows the instant as passed in.
            Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: FindCurrentMeetingAppointmentsAsync ({a_utcNow} UTC)");

            // a_utcNow may lie before the smallest date the database accepts (1753-01-01 0:00:00), which would cause an SqlTypeException
            if (a_utcNow < SqlDateTime.MinValue.Value)
            {
                // Same clamping as in the other queries.
                a_utcNow = SqlDateTime.MinValue.Value;
            }

            // Read-intensive --> use a transaction to allow dirty reads
            using (conn.StartDataAccess(a_bAllowDirtyReads: true))
            using (var sqlConn = conn.SqlConnection)
            using (var ctx = new CalendarDbSyncContext(sqlConn, new SourceCalendarIdentifier_t(), a_isoLevel: System.Data.IsolationLevel.ReadCommitted))
            {
                // Times the query and the processing for both log lines.
                var sw = Stopwatch.StartNew();
                // Same query as the next-start search, so both work on the same set of meeting
                // definitions.
                using (CalendarDataSetV01.CalendarAppointmentDefinitionDataTable dbAppointmentDefinitionsTable = ctx.Adapter_AppointmentDefinitions.GetDataByIsMeeting2(a_utcNow))
                {
                    // Reports the raw row count before filtering.
                    Log.CalendarDb.TRACE(() => $"{nameof(AUPScheduledMeetingFinder)}: GetDataByIsMeeting2 returned {dbAppointmentDefinitionsTable.Count} rows in {sw.ElapsedMilliseconds}ms");
                    // Each row is evaluated independently; the only state shared across rows is
                    // the result list.
                    foreach (CalendarDataSetV01.CalendarAppointmentDefinitionRow dbAppointment in dbAppointmentDefinitionsTable)
                    {
                        // Rows without date or local start time are skipped.
                        if (dbAppointment.IsDateNull() || dbAppointment.IsStartTime_TZNull())
                        {
                            continue;
                        }
                        // Failures are isolated per row, as in the next-start search.
                        try
                        {
                            // Members are loaded because the returned instances carry them.
                            var appDef = AUPCalendarDbClientImpl.LoadAppointmentDefinition(
                                ctx,
                                dbAppointment,
                                a_loadMemberList: true, // the instances carry the meeting's members
                                a_loadExceptions: true);

                            // Same accepted-meeting test as the next-start search; other
                            // definitions go to the exception check.
                            if (!appDef.ConferenceGuid.IsEmptyGuid && appDef.ResponseState == RESPONSE_STATE_ACCEPTED)
                            {
                                // the appointment is a valid meeting
                                foreach (CalendarSourceAppointment instance in CalendarSourceAppointmentSplitter.Enumerate(
                                    appDef,
                                    a_StartTime_Utc: a_utcNow,
                                    a_EndTime_Utc: CalendarSourceAppointmentSplitter.END_OF_TIME,
                                    a_ForceResolveRecurrences: false, // recurrence exceptions already loaded and appended
                                    a_EditFirstRecurrencesDuration: true,
                                    ctx.TimezoneCache,
                                    ctx.CalendarCache))
                                {
                                    // Each instance is re-tested because an exception may have
                                    // changed its guid or response.
                                    if (!instance.ConferenceGuid.IsEmptyGuid && instance.ResponseState == RESPONSE_STATE_ACCEPTED)
                                    {
                                        (DateTime startTime_utc, DateTime endTime_utc) = CalendarDatatypesExtensions.GetUtcStartAndEndDateTimes(instance, ctx.TimezoneCache);
                                        // Running now is start <= now < end, with UTC times
                                        // computed for this instance.
                                        if (startTime_utc <= a_utcNow && endTime_utc > a_utcNow)
                                        {
                                            // the appointment is currently happening
                                            var meetingData = new ScheduledMeetingAppointment()
                                            {
                                                CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                                CalendarAppointmentInstance = instance,
                                                OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                                StartTime_utc = startTime_utc
                                            };
                                            // Several meetings, or several appointments of one
                                            // meeting, can be running at once, so all are kept.
                                            result.Add(meetingData);
                                        }
                                    }
                                    // Stops at the first instance whose start is not before now;
                                    // that instance was already checked above, e.g. with instances
                                    // 09:00 to 10:00 and 10:00 to 11:00 at 09:30 the first is
                                    // added and the second ends the loop.
                                    if (instance.StartTime >= a_utcNow)
                                    {
                                        break;
                                    }
                                }
                            }
                            else if (appDef.RecurrenceExceptions != null)
                            {
                                // check if a RecurrenceException was added as a new Meeting instance
                                foreach (var recurrenceException in appDef.RecurrenceExceptions.Where(rex => !rex.Cancelled))
                                {
                                    // Built for every non-cancelled exception; the guid and
                                    // response checks are done on the finished appointment, which
                                    // already has the exception's values applied.
                                    var appointment = CalendarDatatypesExtensions.CreateRecurrenceInstance(
                                        appDef, 
                                        recurrenceException.OriginalDate,
                                        recurrenceException, 
                                        a_ExcludeExceptionDetails: false, 
                                        a_EditFirstRecurrencesDuration: true,
                                        ctx.TimezoneCache);

                                    // Occurrences that are not accepted meetings after applying
                                    // the exception are skipped.
                                    if (appointment.ConferenceGuid.IsEmptyGuid || appointment.ResponseState != RESPONSE_STATE_ACCEPTED)
                                    {
                                        continue;
                                    }

                                    (DateTime startTime_utc, DateTime endTime_utc) = CalendarDatatypesExtensions.GetUtcStartAndEndDateTimes(appointment, ctx.TimezoneCache);

                                    // Same running-now window: start at or before now and end
                                    // strictly after it.
                                    if (startTime_utc <= a_utcNow && endTime_utc > a_utcNow)
                                    {
                                        // appointment is so far in the past that it is currently happening
                                        var meetingData = new ScheduledMeetingAppointment()
                                        {
                                            CalendarDefinitionKey = dbAppointment.DataSourceKey,
                                            CalendarAppointmentInstance = appointment,
                                            OrganizerGuid = new ATGuid(dbAppointment.UserGuid),
                                            StartTime_utc = startTime_utc
                                        };
                                        // Added alongside any current instances found through the
                                        // main branch.
                                        result.Add(meetingData);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only this row is abandoned; occurrences collected from earlier rows
                            // stay in the result.
                            Log.CalendarDb.ERROR(ex);
                        }
                    }
                    // Logs the count together with the clamped instant.
                    Log.CalendarDb.INFO(() => $"{nameof(AUPScheduledMeetingFinder)}: {nameof(FindCurrentMeetingAppointmentsAsync)} found {result.Count} current meeting appointments for {a_utcNow} (UTC) in {sw.ElapsedMilliseconds}ms.");
                }

                // Commits the read transaction before the context and connection are disposed.
                ctx.CommitTransaction();
            }
            // Returned as an already completed Task; the list is empty when nothing is running.
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Unification of the '*SyncMethod.*' and '*SyncSource.*' constants as well as the user guid.
    /// Mainly used as an identifier to manage <see cref="CalendarDbSyncContext"/> instances because they may only
    /// contain data for a single <see cref="SyncSource"/> <see cref="SyncMethod"/> combination. 
    /// </summary>
    internal struct SourceCalendarIdentifier_t
    {
        /// <summary> Marks the source that the attached data has been parsed from. </summary>
        public CalendarSyncSource SyncSource;

        /// <summary> Marks the method that was used to get the attached data. </summary>
        public CalendarSyncMethod SyncMethod;

        /// <summary> The id of the user that the calendar belongs to. </summary>
        public ATGuid UserGuid;

        /// <summary> The special feature of this constructor is that it copies the <paramref name="a_SyncData"/> </summary>
        public SourceCalendarIdentifier_t(CalendarAppointmentListData a_SyncData)
        {
            // Takes the user guid, source and method from the sync data object.
            UserGuid = a_SyncData.UserGuid;
            SyncSource = a_SyncData.SyncSource;
            SyncMethod = a_SyncData.SyncMethod;
        }

        /// <summary> Alternative constructor </summary>
        public SourceCalendarIdentifier_t(
            ATGuid a_userGuid,
            CalendarSyncSource a_source = CalendarSyncSource.NONE,
            CalendarSyncMethod a_method = CalendarSyncMethod.NONE)
        {
            // Source and method default to NONE when only the user guid is given.
            UserGuid = a_userGuid;
            SyncSource = a_source;
            SyncMethod = a_method;
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hash depends on the user guid alone, so identifiers differing only in source or
            // method share a hash; the default struct Equals still compares all three fields.
            return UserGuid.GetHashCode();
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            // Lists all three fields for logging.
            return string.Format("UserGuid='{0}', Source='{1}', SyncMethod='{2}'", UserGuid, SyncSource, SyncMethod);
        }
    }
}
