// Stand-in for the host platform's table creation on SQL Server (CALBEREL.Atlas.Data.MSSQL): builds the
// CREATE TABLE statement from column descriptions, runs it on the given connection and logs the new table.
using System.Collections.Generic;
using System.Data.SqlClient;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.Data.MSSQL
{
    public class ATMSSQLColumnInfo
    {
        public string m_name;
        public string m_type;
        public bool m_allowNull;
        public bool m_primaryKey;
        public string m_primaryKeyName;

        /// <param name="a_unused">always false in the module; not needed to create its tables.</param>
        public ATMSSQLColumnInfo(string a_name, string a_type, bool a_allowNull, bool a_unused, bool a_primaryKey, string a_primaryKeyName)
        {
            m_name = a_name;
            m_type = a_type;
            m_allowNull = a_allowNull;
            m_primaryKey = a_primaryKey;
            m_primaryKeyName = a_primaryKeyName;
        }
    }

    public static class ATMSSQLDataServices
    {
        /// <summary>Creates the table; a failure throws.</summary>
        /// <param name="a_unused1">always null in the module.</param>
        /// <param name="a_unused2">always null in the module.</param>
        public static void CreateDatabaseTable(SqlConnection a_connection, string a_tableName, ATMSSQLColumnInfo[] a_columns, object a_unused1, object a_unused2)
        {
            var definitions = new List<string>();
            foreach (ATMSSQLColumnInfo column in a_columns)
                definitions.Add($"[{column.m_name}] {column.m_type} {(column.m_allowNull ? "NULL" : "NOT NULL")}");
            foreach (ATMSSQLColumnInfo column in a_columns)
            {
                if (column.m_primaryKey)
                    definitions.Add($"CONSTRAINT [{column.m_primaryKeyName}] PRIMARY KEY ([{column.m_name}])");
            }

            using (SqlCommand command = new SqlCommand($"CREATE TABLE [{a_tableName}] ({string.Join(", ", definitions)})", a_connection))
            {
                command.ExecuteNonQuery();
            }
            new ATLoggingEx("Atlas", "Atlas.Data").LOG_INFO("ATMSSQLDataServices.CreateDatabaseTable", $"table {a_tableName} created");
        }
    }
}
