// Stand-in for System.Data.SqlClient.SqlConnection: SQL Server cannot run here, so the connection hands its
// work to Microsoft.Data.Sqlite on one database file (the connection string is SQLite's, e.g. "Data Source=file").
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : DbConnection
    {
        internal readonly SqliteConnection Inner;
        internal SqlTransaction PendingTransaction;

        public SqlConnection() : this("") { }

        public SqlConnection(string a_connectionString)
        {
            Inner = new SqliteConnection(a_connectionString);
        }

        public override string ConnectionString { get => Inner.ConnectionString; set => Inner.ConnectionString = value; }
        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        /// <summary>
        /// ServerVersion gives the SQLite library's version here, unlike SqlClient, which gives the
        /// version of the SQL Server it is connected to.
        /// </summary>
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;

        public override void ChangeDatabase(string a_databaseName) => Inner.ChangeDatabase(a_databaseName);

        public override void Open()
        {
            Inner.Open();
            using (SqliteCommand cmd = Inner.CreateCommand())
            {
                // Readers do not block the writer, and the keys of the calendar tables are enforced.
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
                cmd.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            PendingTransaction = null;
            Inner.Close();
        }

        public new SqlCommand CreateCommand() => new SqlCommand(null, this);

        protected override DbCommand CreateDbCommand() => CreateCommand();

        public new SqlTransaction BeginTransaction(IsolationLevel a_isolationLevel) => (SqlTransaction)BeginDbTransaction(a_isolationLevel);

        protected override DbTransaction BeginDbTransaction(IsolationLevel a_isolationLevel)
        {
            if (PendingTransaction != null)
                throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            PendingTransaction = new SqlTransaction(this, Inner.BeginTransaction(a_isolationLevel));
            return PendingTransaction;
        }

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing)
            {
                PendingTransaction = null;
                Inner.Dispose();
            }
            base.Dispose(a_disposing);
        }
    }

    public sealed class SqlTransaction : DbTransaction
    {
        private readonly SqlConnection m_connection;
        internal readonly SqliteTransaction Inner;

        internal SqlTransaction(SqlConnection a_connection, SqliteTransaction a_inner)
        {
            m_connection = a_connection;
            Inner = a_inner;
        }

        public new SqlConnection Connection => m_connection;
        protected override DbConnection DbConnection => m_connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit()
        {
            Inner.Commit();
            Release();
        }

        public override void Rollback()
        {
            Inner.Rollback();
            Release();
        }

        private void Release()
        {
            if (m_connection.PendingTransaction == this)
                m_connection.PendingTransaction = null;
        }

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing)
            {
                Inner.Dispose();
                Release();
            }
            base.Dispose(a_disposing);
        }
    }
}
