using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using CALBEREL.Atlas;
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

        /// <summary>Runs a query on the database, with the values as parameters @p0, @p1, ..., and returns the first value.</summary>
        public static object Scalar(string a_sql, params object[] a_values) => Run(a_sql, CommandType.Text, a_values);

        /// <summary>How many appointments of the status the user has in the database.</summary>
        public static int Appointments(ATGuid a_owner, ATGuid a_status) =>
            (int)Scalar("SELECT COUNT(*) FROM Appointments WHERE ownerGuid = @p0 AND statusGuid = @p1", a_owner, a_status);

        /// <summary>Runs a stored procedure of the database and returns the first value.</summary>
        public static object Procedure(string a_name) => Run(a_name, CommandType.StoredProcedure, new object[0]);

        private static object Run(string a_sql, CommandType a_type, object[] a_values)
        {
            ATDataConnection db = ATDataServices.GetDBConnection("Main");
            using (db.StartDataAccess(true))
            using (SqlCommand command = new SqlCommand(a_sql, db.SqlConnection) { CommandType = a_type })
            {
                for (int i = 0; i < a_values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, a_values[i] is ATGuid guid ? guid.ToString() : a_values[i]);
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
