/*
 * Serves one connected client's calendar requests. It reads a user's appointment definitions in a
 * UTC window from the "Main" SQL database and passes adds and deletes to
 * CalendarDbManager.Instance. The read, write and delete operations each check through
 * ThrowIfOtherUser that the caller is the authenticated owner of the requested user's data. Reads
 * open a CalendarDbSyncContext on the connection and turn each definition row into an appointment
 * through LoadAppointmentDefinition, which loads member lists and recurrence exceptions through
 * the same context. GetAppointmentsForUser then hands the definitions to
 * CalendarSourceAppointmentSplitter. The connection-event callbacks accept every client and do
 * nothing on dispose.
 */
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    internal sealed class AUPCalendarDbClientImpl :
        CALBEREL.Atlas.Connection.IATConnectionServerControlEvents,
        IAUPCalendarDbClientContract
    {
        /// <summary>
        /// May be null, and then ThrowIfOtherUser skips the access check completely.
        /// </summary>
        private readonly CALBEREL.Atlas.Connection.IATConnectionClientControl ClientControl;
        private readonly CALBEREL.Atlas.Connection.ATCallbackContractWrapper<IAUPCalendarDbClientCallbackContract> Callback;

        public AUPCalendarDbClientImpl(
            CALBEREL.Atlas.Connection.IATConnectionClientControl a_clientControl,
            CALBEREL.Atlas.Connection.ATCallbackContractWrapper<IAUPCalendarDbClientCallbackContract> a_callback
        )
        {
            this.ClientControl = a_clientControl;
            this.Callback = a_callback;
        }

        /// <summary>
        /// Gets definitions first and then splits them with the same window and member flag. The
        /// access check runs inside GetAppointmentDefinitionsForUser, so a denied caller throws
        /// before any splitting happens.
        /// </summary>
        public List<UserPresence.CalendarSync.CalendarSourceAppointment> GetAppointmentsForUser(
            ATGuid a_user,
            DateTime a_earliest_utc,
            DateTime a_latest_utc,
            bool a_convertToUtc,
            bool a_includeMembers,
            int a_maxSplitCount
        )
        {
            List<UserPresence.CalendarSync.CalendarSourceAppointment> apps =
                this.GetAppointmentDefinitionsForUser(a_user, a_earliest_utc, a_latest_utc, a_includeMembers);

            return CalendarSourceAppointmentSplitter.Split(apps, a_earliest_utc, a_latest_utc, a_convertToUtc, a_includeMembers, a_maxSplitCount);
        }

        public List<UserPresence.CalendarSync.CalendarSourceAppointment> GetAppointmentDefinitionsForUser(
            ATGuid a_user,
            DateTime a_earliest_utc,
            DateTime a_latest_utc,
            bool a_includeMembers
        )
        {
            // The check runs before a connection is requested, so a denied caller never reaches
            // the database.
            ThrowIfOtherUser(a_user);

            Data.ATDataConnection dbc = Data.ATDataServices.GetDBConnection("Main");
            // This path returns null, not an empty list. Callers have to handle null apart from
            // "no appointments".
            if (dbc.IsSqlConnection == false)
            {
                Log.CalendarDb.ERROR(() => $"{nameof(AUPCalendarDbClientImpl)}: Database connection is not a SqlConnection. Abort DB Query.");
                return null;
            }

            List<UserPresence.CalendarSync.CalendarSourceAppointment> ret = new List<UserPresence.CalendarSync.CalendarSourceAppointment>();
            // The using blocks dispose in reverse order: data table, context, connection, then the
            // data-access scope. The context's transaction is never committed here, and since this
            // path only reads, disposing it discards nothing.
            using (dbc.StartDataAccess(true))
            using (System.Data.SqlClient.SqlConnection conn = dbc.SqlConnection)
            using (CalendarDbSyncContext ctx = new CalendarDbSyncContext(conn, a_user))
            using (Datasets.CalendarDataSetV01.CalendarAppointmentDefinitionDataTable appDefs = 
                    ctx.Adapter_AppointmentDefinitions.GetDataByUserGuid(a_user.Guid, a_earliest_utc, a_latest_utc)
            )
            {
                foreach (Datasets.CalendarDataSetV01.CalendarAppointmentDefinitionRow appDefRow in appDefs)
                {
                    // LoadAppointmentDefinition returns null for rows that lack Date, StartTime_TZ
                    // or Duration_min. Such nulls are added as they are, so the result can hold
                    // null entries.
                    ret.Add(LoadAppointmentDefinition(ctx, appDefRow, a_includeMembers, true /* load exceptions */));
                }
            }

            return ret;
        }

        public string AddOrUpdateAppointmentDefinition(
            ATGuid a_user,
            UserPresence.CalendarSync.CalendarSyncSource a_source,
            UserPresence.CalendarSync.CalendarSourceAppointment a_appointment
        )
        {
            if (a_appointment == null)
            {
                throw new ArgumentNullException(nameof(a_appointment));
            }
            ThrowIfOtherUser(a_user);

            // Only the second item of the manager's result tuple is returned; the first is
            // dropped.
            return CalendarDbManager.Instance.AddOrUpdateAppointmentDefinition(a_user, a_source, a_appointment).Item2;
        }

        public bool DeleteAppointmentDefinitionByKey(
            ATGuid a_user,
            UserPresence.CalendarSync.CalendarSyncSource a_source,
            string a_appointmentKey
        )
        {
            if (a_appointmentKey == null)
            {
                throw new ArgumentNullException(nameof(a_appointmentKey));
            }
            ThrowIfOtherUser(a_user);

            // True when at least one row was deleted. No match gives false and does not throw.
            return CalendarDbManager.Instance.DeleteAppointmentDefinitionByKey(a_user, a_source, a_appointmentKey).CountDeleted > 0;
        }

        public bool DeleteAppointmentDefinition(
            ATGuid a_user,
            UserPresence.CalendarSync.CalendarSyncSource a_source,
            UserPresence.CalendarSync.CalendarSourceAppointment a_appointment
        )
        {
            if (a_appointment == null)
            {
                throw new ArgumentNullException(nameof(a_appointment));
            }
            ThrowIfOtherUser(a_user);

            return CalendarDbManager.Instance.DeleteAppointmentDefinition(a_user, a_source, a_appointment).CountDeleted > 0;
        }

        /// <summary>
        /// Turns one definition row into an appointment and returns null when any of the three
        /// timing columns is null. Start is Date plus StartTime_TZ, and end adds Duration_min
        /// minutes. For example, 09:30 with 45 minutes ends at 10:15 on the row's Date, with no
        /// zone conversion here.
        /// </summary>
        public static UserPresence.CalendarSync.CalendarSourceAppointment LoadAppointmentDefinition(
            CalendarDbSyncContext a_ctx,
            Datasets.CalendarDataSetV01.CalendarAppointmentDefinitionRow a_appDefRow,
            bool a_loadMemberList = true,
            bool a_loadExceptions = true
        )
        {
            if (a_appDefRow.IsDateNull() || a_appDefRow.IsStartTime_TZNull() || a_appDefRow.IsDuration_minNull())
            {
                return null;
            }
            // Nullable text columns become empty strings, except EntryId and OrganizerName, which
            // stay null. Missing flags become false and a missing meeting id becomes ATGuid.Empty.
            // TimeZoneId is null when the id is not in the timezone table.
            UserPresence.CalendarSync.CalendarSourceAppointment ret = new UserPresence.CalendarSync.CalendarSourceAppointment
            {
                EntryId = (a_appDefRow.IsDataSourceEntryIdNull()) ? null : a_appDefRow.DataSourceEntryId,
                LastModificationTime = (a_appDefRow.IsLastModificationTimeNull()) ? default : a_appDefRow.LastModificationTime,

                StartTime = a_appDefRow.Date + a_appDefRow.StartTime_TZ,
                Duration = a_appDefRow.Duration_min,
                EndTime = a_appDefRow.Date + a_appDefRow.StartTime_TZ + TimeSpan.FromMinutes(a_appDefRow.Duration_min),

                TimeZoneId = a_ctx.GetTimezoneName(a_appDefRow.TimezoneId),

                Subject = (a_appDefRow.IsSubjectNull()) ? string.Empty : a_appDefRow.Subject,
                Location = (a_appDefRow.IsLocationNull()) ? string.Empty : a_appDefRow.Location,
                Category = (a_appDefRow.IsCategoryNull()) ? string.Empty : a_appDefRow.Category,

                AllDayEvent = !a_appDefRow.IsAllDayEventNull() && a_appDefRow.AllDayEvent,
                Private = !a_appDefRow.IsIsPrivateNull() && a_appDefRow.IsPrivate,

                BusyState = a_appDefRow.IsBusyStateNull() ? default : a_appDefRow.BusyState,
                ResponseState = a_appDefRow.IsResponseStateNull() ? default : a_appDefRow.ResponseState,

                OrganizerName = a_appDefRow.IsOrganizerNull() ? null : a_appDefRow.Organizer,
                ConferenceGuid = a_appDefRow.IsXPhoneMeetingNull() ? ATGuid.Empty : new ATGuid(a_appDefRow.XPhoneMeeting),
            };
            // With no stored pattern, RecurrencePattern is left at the initializer's default.
            if (a_appDefRow.IsRecurrencePatternNull() == false)
            {
                ret.RecurrencePattern = UserPresence.CalendarDatabase.RecurrencePattern.RecurrencePatternBlob_t.FromBytes(a_appDefRow.RecurrencePattern);
            }

            // Recipients load only when they are requested and the row points to a list.
            if (a_loadMemberList && a_appDefRow.IsMemberListIdNull() == false)
            {
                ret.MessageRecipients = LoadMemberList(a_ctx, a_appDefRow.MemberListId);
            }

            // Exceptions are matched by the row's user guid, data source type and key, not by a
            // definition id. No matching rows gives null, not an empty list. The member flag is
            // passed on so exception member lists follow it too.
            if (a_loadExceptions)
            {
                ret.RecurrenceExceptions = LoadExceptions(a_ctx, new ATGuid(a_appDefRow.UserGuid), a_appDefRow.DataSourceType, a_appDefRow.DataSourceKey, a_loadMemberList);
            }

            return ret;
        }

        /// <summary>
        /// Builds one recipient per list entry and returns an empty list, never null, when the list
        /// has no entries. The eMail column fills both SmtpAddress and EmailAddress, and null
        /// columns become empty strings.
        /// </summary>
        public static List<UserPresence.CalendarSync.CalendarMessageRecipient> LoadMemberList(
            CalendarDbSyncContext a_ctx,
            long a_listId
        )
        {
            List<UserPresence.CalendarSync.CalendarMessageRecipient> list = new List<UserPresence.CalendarSync.CalendarMessageRecipient>();
            using (Datasets.CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable entries =
                    a_ctx.Adapter_MemberListEntries.GetDataByListId(a_listId)
            )
            {
                foreach (Datasets.CalendarDataSetV01.CalendarAppointmentMemberListEntryRow row in entries)
                {
                    list.Add(new UserPresence.CalendarSync.CalendarMessageRecipient
                    {
                        DisplayName = row.IsNameNull() ? string.Empty : row.Name,
                        SmtpAddress = row.IseMailNull() ? string.Empty : row.eMail,
                        EmailAddress = row.IseMailNull() ? string.Empty : row.eMail
                    });
                }
            }

            return list;
        }

        public static List<UserPresence.CalendarDatabase.RecurrencePattern.RecurrenceException> LoadExceptions(
            CalendarDbSyncContext a_ctx,
            ATGuid a_userGuid,
            byte a_DataSourceType,
            string a_DataSourceKey,
            bool a_loadMemberList = true
        )
        {
            // The list is created only on the first exception row, so IsValueCreated later tells
            // whether any row was read. Thread safety is off because the Lazy is local to this
            // call.
            Lazy<List<UserPresence.CalendarDatabase.RecurrencePattern.RecurrenceException>> exceptions =
                new Lazy<List<UserPresence.CalendarDatabase.RecurrencePattern.RecurrenceException>>(false);
            using (Datasets.CalendarDataSetV01.CalendarAppointmentExceptionDataTable exDefs =
                   a_ctx.Adapter_AppointmentExceptions.GetDataByDataSourceKey(a_userGuid.Guid, a_DataSourceType, a_DataSourceKey)
            )
            {
                foreach (Datasets.CalendarDataSetV01.CalendarAppointmentExceptionRow exRow in exDefs)
                {
                    UserPresence.CalendarDatabase.RecurrencePattern.RecurrenceException ex =
                        new UserPresence.CalendarDatabase.RecurrencePattern.RecurrenceException
                    {
                        OriginalDate = exRow.OriginalDate,
                        Cancelled = !exRow.IsCancelledNull() && exRow.Cancelled,
                        ChangedDate = (exRow.IsChangedDateNull()) ? default(DateTime?) : exRow.ChangedDate,

                        ChangedStartTime_TZ = (exRow.IsChangedStartTime_TZNull()) ? default(TimeSpan?) : exRow.ChangedStartTime_TZ,
                        ChangedAllDayEvent = (exRow.IsChangedAllDayEventNull()) ? default(bool?) : exRow.ChangedAllDayEvent,
                        ChangedDuration = (exRow.IsChangedDuration_minNull()) ? default(TimeSpan?) : TimeSpan.FromMinutes(exRow.ChangedDuration_min),

                        ChangedSubject = (exRow.IsChangedSubjectNull()) ? null : exRow.ChangedSubject,
                        ChangedLocation = (exRow.IsChangedLocationNull()) ? null : exRow.ChangedLocation,
                        ChangedTimezoneName = (exRow.IsChangedTimezoneIdNull()) ? null : a_ctx.GetTimezoneName(exRow.ChangedTimezoneId),

                        ChangedXPhoneMeeting = (exRow.IsChangedXPhoneMeetingNull()) ? default(ATGuid?) : new ATGuid(exRow.ChangedXPhoneMeeting),

                        ResponseState = (exRow.IsResponseStateNull()) ? default(int?) : exRow.ResponseState
                    };
                    // Changed members load per exception only when requested and when the row has
                    // its own list id.
                    if (a_loadMemberList && exRow.IsChangedMemberListIdNull()==false)
                    {
                        ex.ChangedMembers = LoadMemberList(a_ctx, exRow.ChangedMemberListId);
                    }
                    exceptions.Value.Add(ex);
                }
            }

            // No exception rows means the list was never created, so the method returns null.
            if (exceptions.IsValueCreated == false)
            {
                return null;
            }
            return exceptions.Value;
        }

        /// <summary>
        /// Throws when the client is unauthenticated or is signed in as a different user than
        /// requested. The exception message carries the requested user's guid.
        /// </summary>
        private void ThrowIfOtherUser(ATGuid a_user)
        {
            if (this.ClientControl != null &&
                (this.ClientControl.User.IsAuthenticated == false
                    ||
                    this.ClientControl.User.UserGuid != a_user)
            )
            {
                throw new AUPAccessDeniedException(a_user.ToString());
            }
        }

        void CALBEREL.Atlas.Connection.IATConnectionServerControlEvents.OnDispose(Connection.IATConnectionClientControl a_client, Connection.ATClientDisconnectReason a_reason)
        {
        }

        /// <summary>
        /// Returning true accepts every client at initialization.
        /// </summary>
        bool CALBEREL.Atlas.Connection.IATConnectionServerControlEvents.OnInit(Connection.IATConnectionClientControl a_client)
        {
            return true;
        }
    }
}
