/*
 * Wraps one SqlConnection and a transaction begun on it at construction. It hands out table
 * adapters and SQL commands bound to that transaction, so work done through the context commits or
 * rolls back as one unit. It also holds the source calendar identity, a copy of the timezone table
 * loaded once and used to map names to ids and back, lazily created TimeZoneInfo and Calendar
 * caches, a SHA-512 hasher created on first use, and sync range dates set by callers. Changes
 * persist only after CommitTransaction. Dispose releases the adapters, transaction and hasher but
 * leaves the connection to its owner.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

using CALBEREL.Atlas.UserPresence.CalendarSync;

namespace CALBEREL.Atlas.UserPresence.CalendarDatabase
{
    internal sealed class CalendarDbSyncContext : IDisposable
    {
        private SqlConnection m_Connection;
        private SqlTransaction m_Transaction;

        public SourceCalendarIdentifier_t SourceCalendar { get; private set; }
        public ATGuid UserGuid => this.SourceCalendar.UserGuid;

        /// <summary>
        /// Loaded on the first timezone lookup and kept for the context's lifetime. Rows that other
        /// connections add later are not reread.
        /// </summary>
        private Datasets.CalendarDataSetV01.CalendarTimezoneDataTable m_Timezones;

        public Datasets.CalendarDataSetV01TableAdapters.CalendarTimezoneTableAdapter Adapter_Timezones { get; private set; }
        public Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentDefinitionTableAdapter Adapter_AppointmentDefinitions { get; private set; }
        public Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentExceptionTableAdapter Adapter_AppointmentExceptions { get; private set; }
        public Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentMemberListTableAdapter Adapter_MemberLists { get; private set; }
        public Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentMemberListEntryTableAdapter Adapter_MemberListEntries { get; private set; }

        /// <summary>
        /// Created only on first access to HashAlg, so Dispose can skip creating one just to
        /// dispose it.
        /// </summary>
        private Lazy<HashAlgorithm> m_HashAlg = new Lazy<HashAlgorithm>(CreateHashAlg);
        public HashAlgorithm HashAlg => this.m_HashAlg.Value;

        private IDictionary<string, TimeZoneInfo> m_TimezoneCache;
        private IDictionary<CalendarType_t, Calendar> m_CalendarCache;

        /// <summary>
        /// Created empty on first read. The setter can share or replace the dictionary, and setting
        /// null makes the next read create a fresh one.
        /// </summary>
        public IDictionary<string, TimeZoneInfo> TimezoneCache
        {
            get
            {
                if (m_TimezoneCache == null)
                {
                    m_TimezoneCache = new Dictionary<string, TimeZoneInfo>();
                }

                return m_TimezoneCache;
            }
            set { m_TimezoneCache = value; }
        }

        /// <summary>
        /// Works like TimezoneCache: it is created empty on first read and can be replaced or reset
        /// to null.
        /// </summary>
        public IDictionary<CalendarType_t, Calendar> CalendarCache
        {
            get
            {
                if (m_CalendarCache == null)
                {
                    m_CalendarCache = new Dictionary<CalendarType_t, Calendar>();
                }

                return m_CalendarCache;
            }
            set { m_CalendarCache = value; }
        }

        public DateTime SyncRangeStart_utc { get; set; }
        public DateTime SyncRangeEnd_utc { get; set; }
        public DateTime RetainHistoricLimit_utc { get; set; }

        /// <summary>
        /// Throws on a null connection. The transaction begins at once, so
        /// SqlConnection.BeginTransaction requires the connection to be open already.
        /// </summary>
        public CalendarDbSyncContext(
            SqlConnection a_sqlConnection,
            SourceCalendarIdentifier_t a_sourceCalendar = default,
            System.Data.IsolationLevel a_isoLevel = System.Data.IsolationLevel.ReadCommitted
        )
        {
            if (a_sqlConnection == null)
            {
                throw new ArgumentNullException(nameof(a_sqlConnection));
            }
            this.SourceCalendar = a_sourceCalendar;
            this.m_Connection = a_sqlConnection;
            // isolation level: ReadCommitted -- changes in process must not be seen, but committed prior changes are visible
            this.m_Transaction = a_sqlConnection.BeginTransaction(a_isoLevel);

            // Every adapter gets the same connection and transaction. SqlClient rejects commands
            // on a connection with a pending local transaction unless they carry that transaction.
            this.Adapter_Timezones = new Datasets.CalendarDataSetV01TableAdapters.CalendarTimezoneTableAdapter
            {
                Connection = a_sqlConnection,
                Transaction = m_Transaction
            };
            this.Adapter_AppointmentDefinitions = new Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentDefinitionTableAdapter
            {
                Connection = a_sqlConnection,
                Transaction = m_Transaction
            };
            this.Adapter_AppointmentExceptions = new Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentExceptionTableAdapter
            {
                Connection = a_sqlConnection,
                Transaction = m_Transaction
            };
            this.Adapter_MemberLists = new Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentMemberListTableAdapter
            {
                Connection = a_sqlConnection,
                Transaction = m_Transaction
            };
            this.Adapter_MemberListEntries = new Datasets.CalendarDataSetV01TableAdapters.CalendarAppointmentMemberListEntryTableAdapter
            {
                Connection = a_sqlConnection,
                Transaction = m_Transaction
            };
        }

        /// <summary>
        /// Fills source and method with Unknown so read-only callers need only a user guid.
        /// </summary>
        public CalendarDbSyncContext(
            SqlConnection a_sqlConnection,
            ATGuid a_userGuid,
            System.Data.IsolationLevel a_isoLevel = System.Data.IsolationLevel.ReadCommitted
        ):
            this(a_sqlConnection, 
                new SourceCalendarIdentifier_t(
                    a_userGuid, 
                    CalendarSync.CalendarSyncSource.Unknown, 
                    CalendarSync.CalendarSyncMethod.Unknown
                ),
                a_isoLevel
            )
        {
        }

        /// <summary>
        /// A null name is looked up as the empty string through a linear search of the cached rows.
        /// A missing name gets a new row, which Update writes inside this transaction. The Id is
        /// read only after Update has run, and the new row stays in the cache for later lookups.
        /// </summary>
        public int GetOrCreateTimezoneId(string a_TimezoneName)
        {
            if (this.m_Timezones == null)
            {
                this.m_Timezones = this.Adapter_Timezones.GetData();
            }

            string timezoneName = a_TimezoneName ?? string.Empty;
            Datasets.CalendarDataSetV01.CalendarTimezoneRow timezoneRow =
                this.m_Timezones.FirstOrDefault(r => r.TimezoneName == timezoneName);

            if (timezoneRow != null)
            {
                return timezoneRow.Id;
            }

            timezoneRow = this.m_Timezones.AddCalendarTimezoneRow(timezoneName);
            this.Adapter_Timezones.Update(this.m_Timezones);
            return timezoneRow.Id;
        }

        /// <summary>
        /// Returns null when the id is not in the cached table.
        /// </summary>
        public string GetTimezoneName(int a_TimezoneId)
        {
            if (this.m_Timezones == null)
            {
                this.m_Timezones = this.Adapter_Timezones.GetData();
            }

            Datasets.CalendarDataSetV01.CalendarTimezoneRow timezoneRow = this.m_Timezones.FindById(a_TimezoneId);
            return timezoneRow?.TimezoneName;
        }

        /// <summary>
        /// Inserts one empty list row through a temporary table and returns its Id as read after
        /// Update. Only the id outlives the disposed table.
        /// </summary>
        public long CreateNewMemberListId()
        {
            using (Datasets.CalendarDataSetV01.CalendarAppointmentMemberListDataTable listTable =
                new Datasets.CalendarDataSetV01.CalendarAppointmentMemberListDataTable())
            {
                Datasets.CalendarDataSetV01.CalendarAppointmentMemberListRow listRow = listTable.AddCalendarAppointmentMemberListRow();
                this.Adapter_MemberLists.Update(listTable);
                return listRow.Id;
            }
        }

        /// <summary>
        /// The command is bound to the context's transaction, and disposing it is up to the caller.
        /// </summary>
        public SqlCommand CreateSqlCommand()
        {
            SqlCommand cmd = this.m_Connection.CreateCommand();
            cmd.Transaction = this.m_Transaction;
            return cmd;
        }

        /// <summary>
        /// A SqlTransaction completes once, so a second Commit or Rollback throws
        /// InvalidOperationException.
        /// </summary>
        public void CommitTransaction()
        {
            this.m_Transaction.Commit();
        }

        public void RollbackTransaction()
        {
            this.m_Transaction.Rollback();
        }

        /// <summary>
        /// Disposing an uncommitted SqlTransaction rolls back its work, so callers must commit
        /// first. The connection is not closed here.
        /// </summary>
        public void Dispose()
        {
            this.Adapter_Timezones?.Dispose();
            this.Adapter_AppointmentDefinitions.Dispose();
            this.Adapter_AppointmentExceptions.Dispose();
            this.Adapter_MemberLists.Dispose();
            this.Adapter_MemberListEntries.Dispose();
            this.m_Transaction.Dispose();
            if (this.m_HashAlg.IsValueCreated)
            {
                this.m_HashAlg.Value.Dispose();
            }
        }

        /// <summary>
        /// Static so the Lazy field can use it as its factory.
        /// </summary>
        public static HashAlgorithm CreateHashAlg()
        {
            return SHA512.Create();
        }
    }
}
