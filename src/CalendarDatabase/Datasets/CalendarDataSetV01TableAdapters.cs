/*
 * Table adapters that move rows between the CalendarDataSetV01 tables and the SQL Server tables of
 * the same name. The generic base builds every SQL text once in its constructor from the table
 * name, the Id type and the column list. That gives one shared SELECT and the insert, update and
 * delete commands that SqlDataAdapter.Update runs for each changed row. Subclasses add queries by
 * appending a WHERE clause to that SELECT through Fill, or run whole statements through Execute.
 * Connection and Transaction must be set before any call: the stored update commands take them
 * when they are set, and query commands take them when they run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase.Datasets.CalendarDataSetV01TableAdapters
{
    /// <summary>
    /// Reads and writes one table of CalendarDataSetV01. Update inserts, updates and deletes rows by their Id; an
    /// insert reads the new row back, so its Id holds the identity value afterwards. All commands run on Connection
    /// within Transaction.
    /// </summary>
    public abstract class CalendarTableAdapter<TTable> : Component where TTable : DataTable, new()
    {
        /// <summary>
        /// Protected so that a subclass can update only chosen rows. It holds the three commands
        /// the constructor builds and is disposed together with the adapter.
        /// </summary>
        protected readonly SqlDataAdapter m_adapter = new SqlDataAdapter();
        /// <summary>
        /// The bare SELECT of Id and all columns, with no WHERE clause; Fill and the insert command
        /// both append to it.
        /// </summary>
        private readonly string m_select;
        /// <summary>
        /// Kept here as well as on the update commands, because query commands are built later and
        /// read their connection and transaction from these fields.
        /// </summary>
        private SqlConnection m_connection;
        private SqlTransaction m_transaction;

        /// <param name="a_columns">The table's columns except Id, with their parameter type and size.</param>
        protected CalendarTableAdapter(string a_tableName, SqlDbType a_idType, params (string Name, SqlDbType Type, int Size)[] a_columns)
        {
            // For CalendarTimezone with its one column TimezoneName, this yields
            // [dbo].[CalendarTimezone], the column list "[TimezoneName]" and m_select "SELECT
            // [Id], [TimezoneName] FROM [dbo].[CalendarTimezone]". With no columns the comma is
            // left out, giving "SELECT [Id] FROM ...".
            string table = $"[dbo].[{a_tableName}]";
            string columns = string.Join(", ", a_columns.Select(c => $"[{c.Name}]"));
            m_select = $"SELECT [Id]{(a_columns.Length > 0 ? ", " : "")}{columns} FROM {table}";

            // A table with only its identity Id has nothing to list, so its row is inserted with
            // DEFAULT VALUES, as for CalendarAppointmentMemberList.
            string insert = a_columns.Length > 0
                ? $"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", a_columns.Select(c => "@" + c.Name))})"
                : $"INSERT INTO {table} DEFAULT VALUES";
            // The batch inserts the row, then selects it by SCOPE_IDENTITY, which returns only the
            // identity made in this scope and not one made by a trigger. A new SqlCommand defaults
            // to UpdatedRowSource.Both, so the adapter copies the returned row, Id included, into
            // the DataRow. Id itself is never a parameter.
            m_adapter.InsertCommand = Command($"{insert}; {m_select} WHERE ([Id] = SCOPE_IDENTITY())", RowParameters(a_columns));
            // With no columns there is nothing to SET, so no UpdateCommand is made, and
            // UpdateCommands skips the null.
            if (a_columns.Length > 0)
            {
                string set = string.Join(", ", a_columns.Select(c => $"[{c.Name}] = @{c.Name}"));
                // Each @Column parameter reads the current value of its column in the row being
                // updated, and the row is found by the Id it was loaded with.
                m_adapter.UpdateCommand = Command($"UPDATE {table} SET {set} WHERE ([Id] = @Original_Id)", RowParameters(a_columns));
                m_adapter.UpdateCommand.Parameters.Add(OriginalId(a_idType));
            }
            // A delete finds the row by its original Id, because a deleted DataRow offers only its
            // original values.
            m_adapter.DeleteCommand = Command($"DELETE FROM {table} WHERE ([Id] = @Original_Id)", OriginalId(a_idType));
        }

        /// <summary>
        /// Fill and Update open a closed connection for the call and close it again. Execute calls
        /// ExecuteNonQuery directly, so it needs the connection already open.
        /// </summary>
        public SqlConnection Connection
        {
            get => m_connection;
            set
            {
                m_connection = value;
                foreach (SqlCommand command in UpdateCommands)
                    command.Connection = value;
            }
        }

        /// <summary>
        /// Must be null or a transaction begun on Connection. SqlClient rejects a command whose
        /// transaction belongs to another connection, and also a command with no transaction while
        /// its connection has one pending.
        /// </summary>
        public SqlTransaction Transaction
        {
            get => m_transaction;
            set
            {
                m_transaction = value;
                foreach (SqlCommand command in UpdateCommands)
                    command.Transaction = value;
            }
        }

        /// <summary>The commands that Update runs. Queries make their commands when they run, with Connection and Transaction.</summary>
        private IEnumerable<SqlCommand> UpdateCommands =>
            new[] { m_adapter.InsertCommand, m_adapter.UpdateCommand, m_adapter.DeleteCommand }.Where(c => c != null);

        /// <summary>
        /// Sends every Added, Modified and Deleted row of the table, one command per row, and
        /// returns the number of rows affected. After success the rows are accepted, so a second
        /// call sends nothing.
        /// </summary>
        public int Update(TTable a_table) => m_adapter.Update(a_table);

        /// <summary>The rows of the table that the WHERE (and ORDER BY) clause selects.</summary>
        protected TTable Fill(string a_where, params SqlParameter[] a_parameters)
        {
            // A new table for each call, so a result never holds rows of an earlier query.
            TTable table = new TTable();
            // a_where is appended directly to the SELECT, so it must begin with a space, as in "
            // WHERE ..."; GetData passes an empty string to read every row.
            using (SqlCommand command = Command($"{m_select}{a_where}", a_parameters))
            using (SqlDataAdapter adapter = new SqlDataAdapter(command))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>Runs a statement and returns the number of rows it affected.</summary>
        protected int Execute(string a_sql, params SqlParameter[] a_parameters)
        {
            using (SqlCommand command = Command(a_sql, a_parameters))
            {
                // ExecuteNonQuery returns the rows affected; for the DELETE statements below, that
                // is the number of definitions removed.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Selects the rows of one appointment: user, source type and key (the parameters of KeyParameters).</summary>
        protected const string WhereKey = "([UserGuid] = @UserGuid) AND ([DataSourceType] = @DataSourceType) AND ([DataSourceKey] = @DataSourceKey)";

        /// <summary>
        /// Builds new parameters on each call, because a SqlParameter can belong to only one
        /// command's collection at a time. DataSourceKey is sized 128, the same as the column's
        /// insert and update parameter.
        /// </summary>
        protected static SqlParameter[] KeyParameters(Guid a_userGuid, byte a_dataSourceType, string a_dataSourceKey)
        {
            return new[]
            {
                Parameter("@UserGuid", SqlDbType.UniqueIdentifier, a_userGuid),
                Parameter("@DataSourceType", SqlDbType.TinyInt, a_dataSourceType),
                Parameter("@DataSourceKey", SqlDbType.NVarChar, a_dataSourceKey, 128),
            };
        }

        /// <summary>
        /// A size of 0 stays the default for fixed-length types, where SqlClient does not use it.
        /// </summary>
        protected static SqlParameter Parameter(string a_name, SqlDbType a_type, object a_value, int a_size = 0)
        {
            return new SqlParameter(a_name, a_type, a_size) { Value = a_value };
        }

        private SqlCommand Command(string a_sql, params SqlParameter[] a_parameters)
        {
            // Reads the fields when it is called. The constructor's commands therefore start with
            // the null connection of a new object, until the Connection and Transaction setters
            // replace it.
            SqlCommand command = new SqlCommand(a_sql, m_connection) { Transaction = m_transaction };
            command.Parameters.AddRange(a_parameters);
            return command;
        }

        private static SqlParameter[] RowParameters((string Name, SqlDbType Type, int Size)[] a_columns)
        {
            // The four-argument constructor ties each parameter to the DataRow column of the same
            // name, so Update fills it from the row's current value. A size of -1 means max, as
            // for DataSourceEntryId and RecurrencePattern.
            return a_columns.Select(c => new SqlParameter("@" + c.Name, c.Type, c.Size, c.Name)).ToArray();
        }

        private static SqlParameter OriginalId(SqlDbType a_idType)
        {
            // SourceVersion Original takes the Id the row had when it was loaded or last accepted.
            // Size 0 fits the fixed Int or BigInt Id types.
            return new SqlParameter("@Original_Id", a_idType, 0, "Id") { SourceVersion = DataRowVersion.Original };
        }

        protected override void Dispose(bool a_disposing)
        {
            // Only on a managed dispose; query commands are already disposed at the end of each
            // call.
            if (a_disposing)
                m_adapter.Dispose();
            base.Dispose(a_disposing);
        }
    }

    public class CalendarTimezoneTableAdapter : CalendarTableAdapter<CalendarDataSetV01.CalendarTimezoneDataTable>
    {
        public CalendarTimezoneTableAdapter()
            : base("CalendarTimezone", SqlDbType.Int, ("TimezoneName", SqlDbType.NVarChar, 256)) { }

        /// <summary>
        /// An empty clause returns every timezone row.
        /// </summary>
        public CalendarDataSetV01.CalendarTimezoneDataTable GetData() => Fill("");
    }

    public class CalendarAppointmentMemberListTableAdapter : CalendarTableAdapter<CalendarDataSetV01.CalendarAppointmentMemberListDataTable>
    {
        /// <summary>
        /// Only the identity Id is stored, so inserting a row makes a new list Id through DEFAULT
        /// VALUES and reads it back into the row.
        /// </summary>
        public CalendarAppointmentMemberListTableAdapter() : base("CalendarAppointmentMemberList", SqlDbType.BigInt) { }
    }

    public class CalendarAppointmentMemberListEntryTableAdapter : CalendarTableAdapter<CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable>
    {
        public CalendarAppointmentMemberListEntryTableAdapter()
            : base("CalendarAppointmentMemberListEntry", SqlDbType.BigInt,
                ("MemberListId", SqlDbType.BigInt, 0),
                ("Name", SqlDbType.NVarChar, 255),
                ("eMail", SqlDbType.NVarChar, 255),
                ("UserGuid", SqlDbType.UniqueIdentifier, 0)) { }

        /// <summary>The entries of one member list, in the order they were written.</summary>
        public CalendarDataSetV01.CalendarAppointmentMemberListEntryDataTable GetDataByListId(long a_memberListId)
        {
            // Sorting in SQL fixes the order in which the rows are added to the returned table.
            return Fill(" WHERE ([MemberListId] = @MemberListId) ORDER BY [Id]",
                Parameter("@MemberListId", SqlDbType.BigInt, a_memberListId));
        }
    }

    public class CalendarAppointmentDefinitionTableAdapter : CalendarTableAdapter<CalendarDataSetV01.CalendarAppointmentDefinitionDataTable>
    {
        /// <summary>
        /// Is there an exception of the definition (same user, source type and key) that fulfils the given condition
        /// on its columns (alias x)?
        /// </summary>
        private static string ExceptionExists(string a_condition) =>
            "EXISTS (SELECT 1 FROM [dbo].[CalendarAppointmentException] x WHERE (x.[UserGuid] = [CalendarAppointmentDefinition].[UserGuid]) " +
            "AND (x.[DataSourceType] = [CalendarAppointmentDefinition].[DataSourceType]) " +
            $"AND (x.[DataSourceKey] = [CalendarAppointmentDefinition].[DataSourceKey]) AND ({a_condition}))";

        public CalendarAppointmentDefinitionTableAdapter()
            : base("CalendarAppointmentDefinition", SqlDbType.BigInt,
                ("UserGuid", SqlDbType.UniqueIdentifier, 0),
                ("DataSourceType", SqlDbType.TinyInt, 0),
                ("DataSourceKey", SqlDbType.NVarChar, 128),
                ("DataSourceEntryId", SqlDbType.NVarChar, -1),
                ("LastModificationTime", SqlDbType.DateTime, 0),
                ("Date", SqlDbType.Date, 0),
                ("StartTime_TZ", SqlDbType.Time, 0),
                ("Duration_min", SqlDbType.Int, 0),
                ("TimezoneId", SqlDbType.Int, 0),
                ("ClipStartUtc", SqlDbType.DateTime, 0),
                ("ClipEndUtc", SqlDbType.DateTime, 0),
                ("AllDayEvent", SqlDbType.Bit, 0),
                ("Subject", SqlDbType.NVarChar, 255),
                ("Location", SqlDbType.NVarChar, 255),
                ("Category", SqlDbType.NVarChar, 255),
                ("IsPrivate", SqlDbType.Bit, 0),
                ("BusyState", SqlDbType.Int, 0),
                ("ResponseState", SqlDbType.Int, 0),
                ("Organizer", SqlDbType.NVarChar, 255),
                ("MemberListId", SqlDbType.BigInt, 0),
                ("XPhoneMeeting", SqlDbType.UniqueIdentifier, 0),
                ("RecurrencePattern", SqlDbType.VarBinary, -1)) { }

        /// <summary>
        /// Sends only this one row and leaves the other changed rows of its table pending; the
        /// inherited Update(table) sends them all.
        /// </summary>
        public int Update(CalendarDataSetV01.CalendarAppointmentDefinitionRow a_row) => m_adapter.Update(new DataRow[] { a_row });

        /// <summary>The user's definitions that overlap the range; touching edges do not count.</summary>
        public CalendarDataSetV01.CalendarAppointmentDefinitionDataTable GetDataByUserGuid(Guid a_userGuid, DateTime a_earliestUtc, DateTime a_latestUtc)
        {
            // An overlap test with strict comparisons. For the range 10:00 to 11:00, a definition
            // clipped to 09:00–10:00 fails ClipEndUtc > 10:00 and is left out, while 09:30–10:01
            // is returned.
            return Fill(" WHERE ([UserGuid] = @UserGuid) AND ([ClipEndUtc] > @EarliestUtc) AND ([ClipStartUtc] < @LatestUtc)",
                Parameter("@UserGuid", SqlDbType.UniqueIdentifier, a_userGuid),
                Parameter("@EarliestUtc", SqlDbType.DateTime, a_earliestUtc),
                Parameter("@LatestUtc", SqlDbType.DateTime, a_latestUtc));
        }

        public CalendarDataSetV01.CalendarAppointmentDefinitionDataTable GetDataByDataSourceKey(Guid a_userGuid, byte a_dataSourceType, string a_dataSourceKey)
        {
            // WhereKey carries no WHERE of its own, so it is prefixed here.
            return Fill(" WHERE " + WhereKey, KeyParameters(a_userGuid, a_dataSourceType, a_dataSourceKey));
        }

        /// <summary>
        /// The definitions that end after now and carry a meeting, on the definition or on one of its exceptions. Whether
        /// the meeting was accepted is left to the caller.
        /// </summary>
        public CalendarDataSetV01.CalendarAppointmentDefinitionDataTable GetDataByIsMeeting2(DateTime a_utcNow)
        {
            // The correlated EXISTS matches exceptions on the definition's user, source type and
            // key. A meeting on the definition, or a changed meeting on any of its exceptions,
            // selects the definition. ClipEndUtc > @UtcNow drops definitions that have already
            // ended.
            return Fill(" WHERE ([ClipEndUtc] > @UtcNow) AND (([XPhoneMeeting] IS NOT NULL) OR " + ExceptionExists("x.[ChangedXPhoneMeeting] IS NOT NULL") + ")",
                Parameter("@UtcNow", SqlDbType.DateTime, a_utcNow));
        }

        /// <summary>As GetDataByIsMeeting2, for one meeting.</summary>
        public CalendarDataSetV01.CalendarAppointmentDefinitionDataTable GetDataByMeetingGuid2(DateTime a_utcNow, Guid a_meetingGuid)
        {
            // @MeetingGuid appears twice in the SQL but is passed once; SQL Server binds both uses
            // to the same value.
            return Fill(" WHERE ([ClipEndUtc] > @UtcNow) AND (([XPhoneMeeting] = @MeetingGuid) OR " + ExceptionExists("x.[ChangedXPhoneMeeting] = @MeetingGuid") + ")",
                Parameter("@UtcNow", SqlDbType.DateTime, a_utcNow),
                Parameter("@MeetingGuid", SqlDbType.UniqueIdentifier, a_meetingGuid));
        }

        public int DeleteByKey(Guid a_userGuid, byte a_dataSourceType, string a_dataSourceKey)
        {
            // Deletes only definition rows, and Execute needs Connection already open.
            return Execute("DELETE FROM [dbo].[CalendarAppointmentDefinition] WHERE " + WhereKey, KeyParameters(a_userGuid, a_dataSourceType, a_dataSourceKey));
        }

        public int DeleteByUserGuid(Guid a_userGuid)
        {
            // Removes every definition of the user, whatever its source type or key.
            return Execute("DELETE FROM [dbo].[CalendarAppointmentDefinition] WHERE ([UserGuid] = @UserGuid)",
                Parameter("@UserGuid", SqlDbType.UniqueIdentifier, a_userGuid));
        }

        /// <summary>Deletes the definitions that end before the limit.</summary>
        public int DeleteByEndDateTimeUtc(DateTime a_limitUtc)
        {
            // The comparison is strict: with a limit of 12:00, a definition clipped to end at
            // 12:00 is kept and one ending at 11:59 is removed.
            return Execute("DELETE FROM [dbo].[CalendarAppointmentDefinition] WHERE ([ClipEndUtc] < @EndDateTimeUtc)",
                Parameter("@EndDateTimeUtc", SqlDbType.DateTime, a_limitUtc));
        }
    }

    public class CalendarAppointmentExceptionTableAdapter : CalendarTableAdapter<CalendarDataSetV01.CalendarAppointmentExceptionDataTable>
    {
        /// <summary>
        /// Uses the same key columns and the same NVarChar(128) key as the definition table, which
        /// ExceptionExists joins on.
        /// </summary>
        public CalendarAppointmentExceptionTableAdapter()
            : base("CalendarAppointmentException", SqlDbType.BigInt,
                ("UserGuid", SqlDbType.UniqueIdentifier, 0),
                ("DataSourceType", SqlDbType.TinyInt, 0),
                ("DataSourceKey", SqlDbType.NVarChar, 128),
                ("OriginalDate", SqlDbType.Date, 0),
                ("Cancelled", SqlDbType.Bit, 0),
                ("ChangedDate", SqlDbType.Date, 0),
                ("ChangedStartTime_TZ", SqlDbType.Time, 0),
                ("ChangedAllDayEvent", SqlDbType.Bit, 0),
                ("ChangedDuration_min", SqlDbType.Int, 0),
                ("ChangedSubject", SqlDbType.NVarChar, -1),
                ("ChangedLocation", SqlDbType.NVarChar, -1),
                ("ChangedTimezoneId", SqlDbType.Int, 0),
                ("ChangedXPhoneMeeting", SqlDbType.UniqueIdentifier, 0),
                ("ResponseState", SqlDbType.Int, 0),
                ("ChangedMemberListId", SqlDbType.BigInt, 0)) { }

        /// <summary>The exceptions of one definition, which share its user, source type and key.</summary>
        public CalendarDataSetV01.CalendarAppointmentExceptionDataTable GetDataByDataSourceKey(Guid a_userGuid, byte a_dataSourceType, string a_dataSourceKey)
        {
            // Uses the same WhereKey and KeyParameters as the definition query, so both results
            // are selected by one key.
            return Fill(" WHERE " + WhereKey, KeyParameters(a_userGuid, a_dataSourceType, a_dataSourceKey));
        }
    }
}
