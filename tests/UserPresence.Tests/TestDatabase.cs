using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using CALBEREL.Atlas.Data;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserPresence.Tests
{
    /// <summary>A fresh database file in a temp folder, set up as the host's database while the test runs.</summary>
    public sealed class TestDatabase : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "UserPresence.Tests." + Guid.NewGuid().ToString("N"));

        public TestDatabase()
        {
            Directory.CreateDirectory(m_folder);
            ATDataServices.DatabaseFile = Path.Combine(m_folder, "Main.db");
        }

        /// <summary>Runs a query on the database and returns the first value.</summary>
        public static object Scalar(string a_sql, CommandType a_type = CommandType.Text)
        {
            ATDataConnection db = ATDataServices.GetDBConnection("Main");
            using (db.StartDataAccess(true))
            using (SqlCommand command = new SqlCommand(a_sql, db.SqlConnection) { CommandType = a_type })
            {
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(m_folder, true);
        }
    }
}
