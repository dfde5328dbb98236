// Part of the System.Data.SqlClient stand-in (SQL Server cannot run here): turns the T-SQL that the module and its
// scripts send into SQLite's dialect, and converts values between SQL Server's types and the form they are kept in
// the SQLite file. Only the constructs that are actually sent are translated.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        /// <summary>Table of the database file that keeps the text of each stored procedure, as SQL Server's catalog does.</summary>
        internal const string ProcedureTable = "__sql_modules";

        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private const string TimeFormat = @"hh\:mm\:ss\.fffffff";

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline;
        private static readonly Regex s_schemaPrefix = new Regex(@"(\[XPDATA\]\.)?\[dbo\]\.|\bdbo\.", Options);
        private static readonly Regex s_alterColumn = new Regex(@"^\s*ALTER\s+TABLE\s+\S+\s+ALTER\s+COLUMN\b", Options);
        private static readonly Regex s_spTables = new Regex(@"^\s*(EXEC(UTE)?\s+)?sp_tables\b", Options);
        private static readonly Regex s_columnDefinitions = new Regex(@"^\s*(CREATE\s+TABLE|ALTER\s+TABLE\s+\S+\s+ADD)\b", Options);
        private static readonly Regex s_identity = new Regex(@"\b(BIG)?INT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+NOT\s+NULL\s+PRIMARY\s+KEY\b", Options);
        private static readonly Regex s_max = new Regex(@"\(\s*MAX\s*\)", Options);
        private static readonly Regex s_textType = new Regex(@"\b(N?(VAR)?CHAR\s*\(\s*-?\d+\s*\)|UNIQUEIDENTIFIER)", Options);
        private static readonly Regex s_informationSchemaColumns = new Regex(@"\bINFORMATION_SCHEMA\.COLUMNS\b", Options);
        private static readonly Regex s_beginEnd = new Regex(@"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", Options);
        private static readonly Regex s_setNoCount = new Regex(@"\bSET\s+NOCOUNT\s+(ON|OFF)\s*;?", Options);
        internal static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(EDURE)?\s+(?<name>\S+)\s+AS\s+(?<body>.*)$", Options);

        private const string SpTablesQuery =
            "SELECT NULL AS TABLE_QUALIFIER, 'dbo' AS TABLE_OWNER, name AS TABLE_NAME, 'TABLE' AS TABLE_TYPE, NULL AS REMARKS " +
            "FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!'";

        private const string InformationSchemaColumnsQuery =
            "(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, " +
            "CASE WHEN p.type LIKE '%CHAR(%)' THEN CAST(substr(p.type, instr(p.type, '(') + 1, instr(p.type, ')') - instr(p.type, '(') - 1) AS INT) END AS CHARACTER_MAXIMUM_LENGTH " +
            "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";

        private static readonly ConcurrentDictionary<string, string> s_translated = new ConcurrentDictionary<string, string>();

        /// <summary>SQLite's text for one T-SQL batch.</summary>
        internal static string Translate(string a_tsql) => s_translated.GetOrAdd(a_tsql, TranslateUncached);

        private static string TranslateUncached(string a_tsql)
        {
            // SQLite keeps no declared lengths, so widening a text column has nothing to change.
            if (s_alterColumn.IsMatch(a_tsql))
                return "SELECT 1 WHERE 0";
            if (s_spTables.IsMatch(a_tsql))
                return SpTablesQuery;

            string sql = s_schemaPrefix.Replace(a_tsql, "");
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Options);
            sql = Regex.Replace(sql, "@@ROWCOUNT", "changes()", Options);
            sql = s_informationSchemaColumns.Replace(sql, InformationSchemaColumnsQuery);
            if (s_columnDefinitions.IsMatch(sql))
            {
                sql = s_identity.Replace(sql, "INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL");
                sql = s_max.Replace(sql, "(-1)");
                // SQL Server compares text case-insensitively by default.
                sql = s_textType.Replace(sql, "$0 COLLATE NOCASE");
            }
            return sql;
        }

        /// <summary>SQLite's text for the body that a CREATE PROCEDURE batch gave.</summary>
        internal static string TranslateProcedureBody(string a_body)
        {
            Match block = s_beginEnd.Match(a_body);
            string body = block.Success ? block.Groups[1].Value : a_body;
            return Translate(s_setNoCount.Replace(body, ""));
        }

        /// <summary>The name under which a procedure is kept: the last part of the name, without brackets.</summary>
        internal static string ProcedureName(string a_name)
        {
            string[] parts = a_name.Split('.');
            return parts[parts.Length - 1].Trim().TrimStart('[').TrimEnd(']');
        }

        private static readonly Dictionary<string, (Type ClrType, SqlDbType SqlType)> s_types =
            new Dictionary<string, (Type, SqlDbType)>(StringComparer.OrdinalIgnoreCase)
            {
                ["NCHAR"] = (typeof(string), SqlDbType.NChar),
                ["NVARCHAR"] = (typeof(string), SqlDbType.NVarChar),
                ["CHAR"] = (typeof(string), SqlDbType.Char),
                ["VARCHAR"] = (typeof(string), SqlDbType.VarChar),
                ["TEXT"] = (typeof(string), SqlDbType.NText),
                ["UNIQUEIDENTIFIER"] = (typeof(Guid), SqlDbType.UniqueIdentifier),
                ["INT"] = (typeof(int), SqlDbType.Int),
                ["TINYINT"] = (typeof(byte), SqlDbType.TinyInt),
                ["SMALLINT"] = (typeof(short), SqlDbType.SmallInt),
                ["BIGINT"] = (typeof(long), SqlDbType.BigInt),
                ["INTEGER"] = (typeof(long), SqlDbType.BigInt),
                ["BIT"] = (typeof(bool), SqlDbType.Bit),
                ["DATETIME"] = (typeof(DateTime), SqlDbType.DateTime),
                ["DATE"] = (typeof(DateTime), SqlDbType.Date),
                ["TIME"] = (typeof(TimeSpan), SqlDbType.Time),
                ["VARBINARY"] = (typeof(byte[]), SqlDbType.VarBinary),
            };

        /// <summary>The .NET type and SQL Server type of a column declared with the given type name.</summary>
        internal static (Type ClrType, SqlDbType SqlType) ColumnType(string a_declaredType)
        {
            return s_types.TryGetValue(a_declaredType ?? "", out var type) ? type : (typeof(object), SqlDbType.Variant);
        }

        /// <summary>
        /// The .NET type of a computed column. SQL Server gives integer expressions (counts, @@ROWCOUNT, literals)
        /// the type int.
        /// </summary>
        internal static Type ExpressionType(Type a_sqliteType) => a_sqliteType == typeof(long) ? typeof(int) : a_sqliteType;

        /// <summary>The value of a parameter in the form the database file keeps it.</summary>
        internal static object ToStorage(SqlParameter a_parameter)
        {
            switch (a_parameter.Value)
            {
                case null:
                case DBNull:
                    return DBNull.Value;
                case string text:
                    // SqlClient cuts a string to the parameter's explicit size.
                    return a_parameter.Size > 0 && text.Length > a_parameter.Size ? text.Substring(0, a_parameter.Size) : text;
                case Guid guid:
                    return guid.ToString("D");
                case DateTime dateTime:
                    switch (a_parameter.SqlDbType)
                    {
                        case SqlDbType.DateTime:
                            // rounds to 1/300 s and refuses dates before 1753, as SQL Server's datetime does
                            dateTime = new SqlDateTime(dateTime).Value;
                            break;
                        case SqlDbType.Date:
                            dateTime = dateTime.Date;
                            break;
                    }
                    return dateTime.ToString(DateTimeFormat, CultureInfo.InvariantCulture);
                case TimeSpan time:
                    return time.ToString(TimeFormat, CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? 1 : 0;
                case Enum value:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                default:
                    return a_parameter.Value;
            }
        }

        /// <summary>A value read from the database file, as the .NET type of its column.</summary>
        internal static object FromStorage(object a_value, Type a_type)
        {
            if (a_value is DBNull || a_type == typeof(object) || a_type == typeof(byte[]))
                return a_value;
            if (a_type == typeof(string))
                return Convert.ToString(a_value, CultureInfo.InvariantCulture);
            if (a_type == typeof(Guid))
                return a_value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)a_value);
            if (a_type == typeof(DateTime))
                return DateTime.Parse((string)a_value, CultureInfo.InvariantCulture);
            if (a_type == typeof(TimeSpan))
                return TimeSpan.Parse((string)a_value, CultureInfo.InvariantCulture);
            return Convert.ChangeType(a_value, a_type, CultureInfo.InvariantCulture);
        }
    }
}
