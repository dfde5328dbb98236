// Stand-in for the host platform's data services (CALBEREL.Atlas.Data): SQL Server cannot run here, so every
// named database is the one SQLite file that the host is set up with (DatabaseFile), reached through the
// System.Data.SqlClient stand-in. Version numbers are kept in a table of the same file. The server's language is a
// host setting.
using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace CALBEREL.Atlas.Data
{
    public static class ATDataServices
    {
        /// <summary>Host setting: path of the database file.</summary>
        public static string DatabaseFile { get; set; }

        /// <summary>The server's internal language (a culture name).</summary>
        public static string ServerLanguage { get; } = "en";

        public static ATServerInfo GetServerInfo() => new ATServerInfo(ServerLanguage);

        /// <summary>A new connection to the database on each call.</summary>
        public static ATDataConnection GetDBConnection(string a_name)
        {
            string connectionString = new SqliteConnectionStringBuilder { DataSource = DatabaseFile }.ToString();
            return new ATDataConnection(new SqlConnection(connectionString));
        }

        /// <summary>The version stored under a key, 0 where none is.</summary>
        public static int GetVersion(string a_key)
        {
            object version = RunVersionCommand("SELECT Version FROM ATVersion WHERE Name = @name", a_key, 0, c => c.ExecuteScalar());
            return version == null ? 0 : (int)version;
        }

        public static void SetVersion(string a_key, int a_version)
        {
            RunVersionCommand("INSERT OR REPLACE INTO ATVersion (Name, Version) VALUES (@name, @version)", a_key, a_version, c => c.ExecuteNonQuery());
        }

        private static object RunVersionCommand(string a_sql, string a_key, int a_version, Func<SqlCommand, object> a_execute)
        {
            using (SqlConnection connection = GetDBConnection("Main").SqlConnection)
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand("CREATE TABLE IF NOT EXISTS ATVersion (Name NVARCHAR(255) NOT NULL PRIMARY KEY, Version INT NOT NULL)", connection))
                {
                    command.ExecuteNonQuery();
                    command.CommandText = a_sql;
                    command.Parameters.AddWithValue("@name", a_key);
                    command.Parameters.AddWithValue("@version", a_version);
                    return a_execute(command);
                }
            }
        }
    }

    public class ATDataConnection
    {
        private readonly SqlConnection m_connection;

        public ATDataConnection(SqlConnection a_connection)
        {
            m_connection = a_connection;
        }

        public bool IsSqlConnection => true;
        public SqlConnection SqlConnection => m_connection;

        /// <summary>Opens the connection (without a transaction) until the returned access is disposed.</summary>
        public ATDataRunningAccess StartDataAccess(bool enableTransactions = false, bool a_bAllowDirtyReads = false, bool openRWTransaction = false)
        {
            if (m_connection.State != ConnectionState.Open)
                m_connection.Open();
            return new ATDataRunningAccess(m_connection);
        }

        public sealed class ATDataRunningAccess : IDisposable
        {
            private readonly SqlConnection m_connection;

            internal ATDataRunningAccess(SqlConnection a_connection)
            {
                m_connection = a_connection;
            }

            /// <summary>Closes the connection; it may be opened again.</summary>
            public void Dispose() => m_connection.Close();
        }
    }

    /// <summary>What the host knows of its database server.</summary>
    public class ATServerInfo
    {
        public ATServerInfo(string a_serverInternalLanguage)
        {
            ServerInternalLanguage = a_serverInternalLanguage;
        }

        public string ServerInternalLanguage { get; }
    }

    public class ATDataTableCreationException : Exception
    {
        public ATDataTableCreationException(string a_tableName, Exception a_inner)
            : base($"The database table '{a_tableName}' could not be created.", a_inner) { }
    }
}
