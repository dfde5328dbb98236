/*
 * Defines typed DataTable and DataRow classes for the calendar tables: time zones, appointment
 * member lists and their entries, and appointment definitions and their exceptions. Every table
 * derives from CalendarTable, which builds the Id key column and the remaining columns from name,
 * type and length tuples. It pairs GetRowType with NewRowFromBuilder so that NewRow yields the
 * matching row class. Row properties read through the shared Get helper, which turns DBNull into
 * StrongTypingException, so callers test the IsNull-style methods before reading nullable columns
 * and use the SetNull-style methods to clear them.
 */
using System;
using System.Data;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase.Datasets
{
    /// <summary>
    /// Typed tables and rows of the calendar database (the tables of the SqlScripts). The tables are used on their own,
    /// filled by the adapters in CalendarDataSetV01TableAdapters or created empty, so the DataSet holds no tables itself.
    /// </summary>
    public class CalendarDataSetV01 : DataSet
    {
        /// <summary>
        /// A typed table whose key is the identity column Id. New rows get negative Ids until the adapter's insert reads
        /// back the one the database gave.
        /// </summary>
        public abstract class CalendarTable<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            /// <summary>
            /// Id is int or long depending on the table. Example: the first two rows created on a
            /// fresh table get Id -1 and -2, and each further row goes one lower.
            /// </summary>
            protected CalendarTable(string a_tableName, Type a_idType, params (string Name, Type Type, int MaxLength)[] a_columns)
            {
                TableName = a_tableName;
                DataColumn id = Columns.Add("Id", a_idType);
                id.AutoIncrement = true;
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                // Making Id the primary key is what lets Rows.Find work in FindById.
                PrimaryKey = new[] { id };
                // Non-text columns pass -1, the DataColumn value meaning no length limit.
                foreach (var column in a_columns)
                {
                    // Text columns have the length of their database column, so that the code can cut text to it.
                    Columns.Add(column.Name, column.Type).MaxLength = column.MaxLength;
                }
            }

            /// <summary>
            /// Count and the indexer read the Rows collection directly. The indexer casts to TRow,
            /// which holds because every row is built by the subclass's NewRowFromBuilder.
            /// </summary>
            public int Count => Rows.Count;

            public TRow this[int a_index] => (TRow)Rows[a_index];

            /// <summary>
            /// GetRowType and each subclass's NewRowFromBuilder must name the same row class,
            /// because the indexer and the typed add and new methods cast NewRow results to it.
            /// </summary>
            protected override Type GetRowType() => typeof(TRow);
        }

        /// <summary>
        /// Reads a column as T by unboxing. DBNull throws StrongTypingException naming the column
        /// and table, and a stored value of another type throws InvalidCastException; reading an
        /// int column as long would throw even though the value fits.
        /// </summary>
        private static T Get<T>(DataRow a_row, string a_column)
        {
            object value = a_row[a_column];
            if (value is DBNull)
                throw new StrongTypingException($"The value for column '{a_column}' in table '{a_row.Table.TableName}' is DBNull.", null);
            return (T)value;
        }

        public class CalendarTimezoneDataTable : CalendarTable<CalendarTimezoneRow>
        {
            /// <summary>
            /// The time zone Id is an int key, while the other tables use long.
            /// </summary>
            public CalendarTimezoneDataTable()
                : base("CalendarTimezone", typeof(int), ("TimezoneName", typeof(string), 256)) { }

            /// <summary>
            /// The row is already in the table when it is returned, so FindById finds it by its
            /// temporary Id.
            /// </summary>
            public CalendarTimezoneRow AddCalendarTimezoneRow(string a_timezoneName)
            {
                CalendarTimezoneRow row = (CalendarTimezoneRow)NewRow();
                row["TimezoneName"] = a_timezoneName;
                Rows.Add(row);
                return row;
            }

            /// <summary>
            /// Returns null when no row has that Id, as Rows.Find does.
            /// </summary>
            public CalendarTimezoneRow FindById(int a_id) => (CalendarTimezoneRow)Rows.Find(a_id);

            protected override DataRow NewRowFromBuilder(DataRowBuilder a_builder) => new CalendarTimezoneRow(a_builder);
        }

        public class CalendarTimezoneRow : DataRow
        {
            internal CalendarTimezoneRow(DataRowBuilder a_builder) : base(a_builder) { }

            public int Id => Get<int>(this, "Id");
            public string TimezoneName => Get<string>(this, "TimezoneName");
        }

        public class CalendarAppointmentMemberListDataTable : CalendarTable<CalendarAppointmentMemberListRow>
        {
            /// <summary>
            /// The member list table has no column but Id, which has the same long type as the
            /// MemberListId columns in the other tables.
            /// </summary>
            public CalendarAppointmentMemberListDataTable() : base("CalendarAppointmentMemberList", typeof(long)) { }

            /// <summary>
            /// The empty row is added at once, so its temporary Id exists in the table before any
            /// other row stores it.
            /// </summary>
            public CalendarAppointmentMemberListRow AddCalendarAppointmentMemberListRow()
            {
                CalendarAppointmentMemberListRow row = (CalendarAppointmentMemberListRow)NewRow();
                Rows.Add(row);
                return row;
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder a_builder) => new CalendarAppointmentMemberListRow(a_builder);
        }

        public class CalendarAppointmentMemberListRow : DataRow
        {
            internal CalendarAppointmentMemberListRow(DataRowBuilder a_builder) : base(a_builder) { }

            public long Id => Get<long>(this, "Id");
        }

        public class CalendarAppointmentMemberListEntryDataTable : CalendarTable<CalendarAppointmentMemberListEntryRow>
        {
            /// <summary>
            /// Name and eMail are limited to 255 characters, while MemberListId and UserGuid have
            /// no limit set.
            /// </summary>
            public CalendarAppointmentMemberListEntryDataTable()
                : base("CalendarAppointmentMemberListEntry", typeof(long),
                    ("MemberListId", typeof(long), -1),
                    ("Name", typeof(string), 255),
                    ("eMail", typeof(string), 255),
                    ("UserGuid", typeof(Guid), -1)) { }

            /// <summary>
            /// These two columns are exposed so callers can read their MaxLength without naming the
            /// column.
            /// </summary>
            public DataColumn NameColumn => Columns["Name"];
            public DataColumn eMailColumn => Columns["eMail"];

            /// <summary>
            /// Unlike the time zone and member list tables, entry rows are created and added in two
            /// steps, so the caller fills the fields between
            /// NewCalendarAppointmentMemberListEntryRow and
            /// AddCalendarAppointmentMemberListEntryRow.
            /// </summary>
            public CalendarAppointmentMemberListEntryRow NewCalendarAppointmentMemberListEntryRow() => (CalendarAppointmentMemberListEntryRow)NewRow();

            public void AddCalendarAppointmentMemberListEntryRow(CalendarAppointmentMemberListEntryRow a_row) => Rows.Add(a_row);

            protected override DataRow NewRowFromBuilder(DataRowBuilder a_builder) => new CalendarAppointmentMemberListEntryRow(a_builder);
        }

        public class CalendarAppointmentMemberListEntryRow : DataRow
        {
            internal CalendarAppointmentMemberListEntryRow(DataRowBuilder a_builder) : base(a_builder) { }

            /// <summary>
            /// Only Name and eMail have null tests, so reading MemberListId or UserGuid while it
            /// holds DBNull throws StrongTypingException.
            /// </summary>
            public long MemberListId { get => Get<long>(this, "MemberListId"); set => this["MemberListId"] = value; }
            public string Name { get => Get<string>(this, "Name"); set => this["Name"] = value; }
            public string eMail { get => Get<string>(this, "eMail"); set => this["eMail"] = value; }
            public Guid UserGuid { get => Get<Guid>(this, "UserGuid"); set => this["UserGuid"] = value; }

            public bool IsNameNull() => IsNull("Name");
            public bool IseMailNull() => IsNull("eMail");
        }

        public class CalendarAppointmentDefinitionDataTable : CalendarTable<CalendarAppointmentDefinitionRow>
        {
            /// <summary>
            /// DataSourceKey is limited to 128 characters and the four free-text columns to 255;
            /// DataSourceEntryId and the remaining columns carry no limit.
            /// </summary>
            public CalendarAppointmentDefinitionDataTable()
                : base("CalendarAppointmentDefinition", typeof(long),
                    ("UserGuid", typeof(Guid), -1),
                    ("DataSourceType", typeof(byte), -1),
                    ("DataSourceKey", typeof(string), 128),
                    ("DataSourceEntryId", typeof(string), -1),
                    ("LastModificationTime", typeof(DateTime), -1),
                    ("Date", typeof(DateTime), -1),
                    ("StartTime_TZ", typeof(TimeSpan), -1),
                    ("Duration_min", typeof(int), -1),
                    ("TimezoneId", typeof(int), -1),
                    ("ClipStartUtc", typeof(DateTime), -1),
                    ("ClipEndUtc", typeof(DateTime), -1),
                    ("AllDayEvent", typeof(bool), -1),
                    ("Subject", typeof(string), 255),
                    ("Location", typeof(string), 255),
                    ("Category", typeof(string), 255),
                    ("IsPrivate", typeof(bool), -1),
                    ("BusyState", typeof(int), -1),
                    ("ResponseState", typeof(int), -1),
                    ("Organizer", typeof(string), 255),
                    ("MemberListId", typeof(long), -1),
                    ("XPhoneMeeting", typeof(Guid), -1),
                    ("RecurrencePattern", typeof(byte[]), -1)) { }

            /// <summary>
            /// Column accessors exist for the four 255-character text columns, but not for
            /// DataSourceKey.
            /// </summary>
            public DataColumn SubjectColumn => Columns["Subject"];
            public DataColumn LocationColumn => Columns["Location"];
            public DataColumn CategoryColumn => Columns["Category"];
            public DataColumn OrganizerColumn => Columns["Organizer"];

            /// <summary>
            /// Definition rows are created and added in two steps, like entry rows.
            /// </summary>
            public CalendarAppointmentDefinitionRow NewCalendarAppointmentDefinitionRow() => (CalendarAppointmentDefinitionRow)NewRow();

            public void AddCalendarAppointmentDefinitionRow(CalendarAppointmentDefinitionRow a_row) => Rows.Add(a_row);

            protected override DataRow NewRowFromBuilder(DataRowBuilder a_builder) => new CalendarAppointmentDefinitionRow(a_builder);
        }

        public class CalendarAppointmentDefinitionRow : DataRow
        {
            internal CalendarAppointmentDefinitionRow(DataRowBuilder a_builder) : base(a_builder) { }

            /// <summary>
            /// UserGuid, DataSourceType, DataSourceKey, TimezoneId, ClipStartUtc and ClipEndUtc
            /// have no null test, so reading any of them while it holds DBNull throws
            /// StrongTypingException. Every other column pairs with an IsNull-style method.
            /// </summary>
            public Guid UserGuid { get => Get<Guid>(this, "UserGuid"); set => this["UserGuid"] = value; }
            public byte DataSourceType { get => Get<byte>(this, "DataSourceType"); set => this["DataSourceType"] = value; }
            public string DataSourceKey { get => Get<string>(this, "DataSourceKey"); set => this["DataSourceKey"] = value; }
            public string DataSourceEntryId { get => Get<string>(this, "DataSourceEntryId"); set => this["DataSourceEntryId"] = value; }
            public DateTime LastModificationTime { get => Get<DateTime>(this, "LastModificationTime"); set => this["LastModificationTime"] = value; }
            public DateTime Date { get => Get<DateTime>(this, "Date"); set => this["Date"] = value; }
            public TimeSpan StartTime_TZ { get => Get<TimeSpan>(this, "StartTime_TZ"); set => this["StartTime_TZ"] = value; }
            public int Duration_min { get => Get<int>(this, "Duration_min"); set => this["Duration_min"] = value; }
            public int TimezoneId { get => Get<int>(this, "TimezoneId"); set => this["TimezoneId"] = value; }
            public DateTime ClipStartUtc { get => Get<DateTime>(this, "ClipStartUtc"); set => this["ClipStartUtc"] = value; }
            public DateTime ClipEndUtc { get => Get<DateTime>(this, "ClipEndUtc"); set => this["ClipEndUtc"] = value; }
            public bool AllDayEvent { get => Get<bool>(this, "AllDayEvent"); set => this["AllDayEvent"] = value; }
            public string Subject { get => Get<string>(this, "Subject"); set => this["Subject"] = value; }
            public string Location { get => Get<string>(this, "Location"); set => this["Location"] = value; }
            public string Category { get => Get<string>(this, "Category"); set => this["Category"] = value; }
            public bool IsPrivate { get => Get<bool>(this, "IsPrivate"); set => this["IsPrivate"] = value; }
            public int BusyState { get => Get<int>(this, "BusyState"); set => this["BusyState"] = value; }
            public int ResponseState { get => Get<int>(this, "ResponseState"); set => this["ResponseState"] = value; }
            public string Organizer { get => Get<string>(this, "Organizer"); set => this["Organizer"] = value; }
            public long MemberListId { get => Get<long>(this, "MemberListId"); set => this["MemberListId"] = value; }
            public Guid XPhoneMeeting { get => Get<Guid>(this, "XPhoneMeeting"); set => this["XPhoneMeeting"] = value; }
            public byte[] RecurrencePattern { get => Get<byte[]>(this, "RecurrencePattern"); set => this["RecurrencePattern"] = value; }

            public bool IsDataSourceEntryIdNull() => IsNull("DataSourceEntryId");
            public bool IsLastModificationTimeNull() => IsNull("LastModificationTime");
            public bool IsDateNull() => IsNull("Date");
            public bool IsStartTime_TZNull() => IsNull("StartTime_TZ");
            public bool IsDuration_minNull() => IsNull("Duration_min");
            public bool IsAllDayEventNull() => IsNull("AllDayEvent");
            public bool IsSubjectNull() => IsNull("Subject");
            public bool IsLocationNull() => IsNull("Location");
            public bool IsCategoryNull() => IsNull("Category");
            public bool IsIsPrivateNull() => IsNull("IsPrivate");
            public bool IsBusyStateNull() => IsNull("BusyState");
            public bool IsResponseStateNull() => IsNull("ResponseState");
            public bool IsOrganizerNull() => IsNull("Organizer");
            public bool IsMemberListIdNull() => IsNull("MemberListId");
            public bool IsXPhoneMeetingNull() => IsNull("XPhoneMeeting");
            public bool IsRecurrencePatternNull() => IsNull("RecurrencePattern");

            /// <summary>
            /// Only these four columns have a method that sets them to DBNull; the other nullable
            /// columns can be tested but not cleared through a dedicated method.
            /// </summary>
            public void SetOrganizerNull() => this["Organizer"] = DBNull.Value;
            public void SetMemberListIdNull() => this["MemberListId"] = DBNull.Value;
            public void SetXPhoneMeetingNull() => this["XPhoneMeeting"] = DBNull.Value;
            public void SetRecurrencePatternNull() => this["RecurrencePattern"] = DBNull.Value;
        }

        public class CalendarAppointmentExceptionDataTable : CalendarTable<CalendarAppointmentExceptionRow>
        {
            /// <summary>
            /// ChangedSubject and ChangedLocation carry no length limit here, unlike Subject and
            /// Location in the definition table.
            /// </summary>
            public CalendarAppointmentExceptionDataTable()
                : base("CalendarAppointmentException", typeof(long),
                    ("UserGuid", typeof(Guid), -1),
                    ("DataSourceType", typeof(byte), -1),
                    ("DataSourceKey", typeof(string), 128),
                    ("OriginalDate", typeof(DateTime), -1),
                    ("Cancelled", typeof(bool), -1),
                    ("ChangedDate", typeof(DateTime), -1),
                    ("ChangedStartTime_TZ", typeof(TimeSpan), -1),
                    ("ChangedAllDayEvent", typeof(bool), -1),
                    ("ChangedDuration_min", typeof(int), -1),
                    ("ChangedSubject", typeof(string), -1),
                    ("ChangedLocation", typeof(string), -1),
                    ("ChangedTimezoneId", typeof(int), -1),
                    ("ChangedXPhoneMeeting", typeof(Guid), -1),
                    ("ResponseState", typeof(int), -1),
                    ("ChangedMemberListId", typeof(long), -1)) { }

            /// <summary>
            /// Exception rows are also created and added in two steps.
            /// </summary>
            public CalendarAppointmentExceptionRow NewCalendarAppointmentExceptionRow() => (CalendarAppointmentExceptionRow)NewRow();

            public void AddCalendarAppointmentExceptionRow(CalendarAppointmentExceptionRow a_row) => Rows.Add(a_row);

            protected override DataRow NewRowFromBuilder(DataRowBuilder a_builder) => new CalendarAppointmentExceptionRow(a_builder);
        }

        public class CalendarAppointmentExceptionRow : DataRow
        {
            internal CalendarAppointmentExceptionRow(DataRowBuilder a_builder) : base(a_builder) { }

            /// <summary>
            /// UserGuid, DataSourceType, DataSourceKey and OriginalDate have no null test, so
            /// reading one of them while it holds DBNull throws StrongTypingException.
            /// </summary>
            public Guid UserGuid { get => Get<Guid>(this, "UserGuid"); set => this["UserGuid"] = value; }
            public byte DataSourceType { get => Get<byte>(this, "DataSourceType"); set => this["DataSourceType"] = value; }
            public string DataSourceKey { get => Get<string>(this, "DataSourceKey"); set => this["DataSourceKey"] = value; }
            public DateTime OriginalDate { get => Get<DateTime>(this, "OriginalDate"); set => this["OriginalDate"] = value; }
            public bool Cancelled { get => Get<bool>(this, "Cancelled"); set => this["Cancelled"] = value; }
            public DateTime ChangedDate { get => Get<DateTime>(this, "ChangedDate"); set => this["ChangedDate"] = value; }
            public TimeSpan ChangedStartTime_TZ { get => Get<TimeSpan>(this, "ChangedStartTime_TZ"); set => this["ChangedStartTime_TZ"] = value; }
            public bool ChangedAllDayEvent { get => Get<bool>(this, "ChangedAllDayEvent"); set => this["ChangedAllDayEvent"] = value; }
            public int ChangedDuration_min { get => Get<int>(this, "ChangedDuration_min"); set => this["ChangedDuration_min"] = value; }
            public string ChangedSubject { get => Get<string>(this, "ChangedSubject"); set => this["ChangedSubject"] = value; }
            public string ChangedLocation { get => Get<string>(this, "ChangedLocation"); set => this["ChangedLocation"] = value; }
            public int ChangedTimezoneId { get => Get<int>(this, "ChangedTimezoneId"); set => this["ChangedTimezoneId"] = value; }
            public Guid ChangedXPhoneMeeting { get => Get<Guid>(this, "ChangedXPhoneMeeting"); set => this["ChangedXPhoneMeeting"] = value; }
            public int ResponseState { get => Get<int>(this, "ResponseState"); set => this["ResponseState"] = value; }
            public long ChangedMemberListId { get => Get<long>(this, "ChangedMemberListId"); set => this["ChangedMemberListId"] = value; }

            /// <summary>
            /// Every other column has both a null test and a method that sets it to DBNull, so each
            /// can be left empty on its own.
            /// </summary>
            public bool IsCancelledNull() => IsNull("Cancelled");
            public bool IsChangedDateNull() => IsNull("ChangedDate");
            public bool IsChangedStartTime_TZNull() => IsNull("ChangedStartTime_TZ");
            public bool IsChangedAllDayEventNull() => IsNull("ChangedAllDayEvent");
            public bool IsChangedDuration_minNull() => IsNull("ChangedDuration_min");
            public bool IsChangedSubjectNull() => IsNull("ChangedSubject");
            public bool IsChangedLocationNull() => IsNull("ChangedLocation");
            public bool IsChangedTimezoneIdNull() => IsNull("ChangedTimezoneId");
            public bool IsChangedXPhoneMeetingNull() => IsNull("ChangedXPhoneMeeting");
            public bool IsResponseStateNull() => IsNull("ResponseState");
            public bool IsChangedMemberListIdNull() => IsNull("ChangedMemberListId");

            public void SetCancelledNull() => this["Cancelled"] = DBNull.Value;
            public void SetChangedDateNull() => this["ChangedDate"] = DBNull.Value;
            public void SetChangedStartTime_TZNull() => this["ChangedStartTime_TZ"] = DBNull.Value;
            public void SetChangedAllDayEventNull() => this["ChangedAllDayEvent"] = DBNull.Value;
            public void SetChangedDuration_minNull() => this["ChangedDuration_min"] = DBNull.Value;
            public void SetChangedSubjectNull() => this["ChangedSubject"] = DBNull.Value;
            public void SetChangedLocationNull() => this["ChangedLocation"] = DBNull.Value;
            public void SetChangedTimezoneIdNull() => this["ChangedTimezoneId"] = DBNull.Value;
            public void SetChangedXPhoneMeetingNull() => this["ChangedXPhoneMeeting"] = DBNull.Value;
            public void SetResponseStateNull() => this["ResponseState"] = DBNull.Value;
            public void SetChangedMemberListIdNull() => this["ChangedMemberListId"] = DBNull.Value;
        }
    }
}
