// Stand-in for System.Data.SqlClient.SqlDataReader (SQL Server cannot run here): reads SQLite's rows and gives each
// value the .NET type of the column's declared SQL Server type, as SqlClient does (see TSql.ColumnType).
using System.Collections;
using System.Data.Common;
using System.Data.SqlTypes;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly SqliteCommand m_command;
        private readonly SqliteDataReader m_inner;
        private (Type ClrType, SqlDbType SqlType)[] m_columns;

        internal SqlDataReader(SqliteCommand a_command, SqliteDataReader a_inner)
        {
            m_command = a_command;
            m_inner = a_inner;
        }

        private (Type ClrType, SqlDbType SqlType)[] Columns => m_columns ??= ReadColumns();

        private (Type ClrType, SqlDbType SqlType)[] ReadColumns()
        {
            var columns = new (Type, SqlDbType)[m_inner.FieldCount];
            if (columns.Length == 0)
                return columns;
            DataTable schema = m_inner.GetSchemaTable();
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = schema.Rows[i][SchemaTableColumn.IsExpression] is true
                    ? (TSql.ExpressionType(m_inner.GetFieldType(i)), SqlDbType.Variant)
                    : TSql.ColumnType(m_inner.GetDataTypeName(i));
                if (columns[i].Item1 == typeof(object))
                    columns[i].Item1 = m_inner.GetFieldType(i);
            }
            return columns;
        }

        public override object GetValue(int a_ordinal) => TSql.FromStorage(m_inner.GetValue(a_ordinal), Columns[a_ordinal].ClrType);

        private T Get<T>(int a_ordinal)
        {
            object value = GetValue(a_ordinal);
            if (value is DBNull)
                throw new SqlNullValueException();
            return (T)value;
        }

        public override object this[int a_ordinal] => GetValue(a_ordinal);
        public override object this[string a_name] => GetValue(GetOrdinal(a_name));
        public override int Depth => 0;
        public override int FieldCount => m_inner.FieldCount;
        public override bool HasRows => m_inner.HasRows;
        public override bool IsClosed => m_inner.IsClosed;
        public override int RecordsAffected => m_inner.RecordsAffected;
        public override bool GetBoolean(int a_ordinal) => Get<bool>(a_ordinal);
        public override byte GetByte(int a_ordinal) => Get<byte>(a_ordinal);
        public override long GetBytes(int a_ordinal, long a_dataOffset, byte[] a_buffer, int a_bufferOffset, int a_length) => m_inner.GetBytes(a_ordinal, a_dataOffset, a_buffer, a_bufferOffset, a_length);
        /// <summary>
        /// GetChar gives the first character of the string value here, unlike SqlClient, which
        /// throws NotSupportedException.
        /// </summary>
        public override char GetChar(int a_ordinal) => Get<string>(a_ordinal)[0];
        public override long GetChars(int a_ordinal, long a_dataOffset, char[] a_buffer, int a_bufferOffset, int a_length) => m_inner.GetChars(a_ordinal, a_dataOffset, a_buffer, a_bufferOffset, a_length);
        /// <summary>
        /// A computed column reports "variant" here, unlike SqlClient, which names the actual SQL
        /// Server type of the expression.
        /// </summary>
        public override string GetDataTypeName(int a_ordinal) => Columns[a_ordinal].SqlType.ToString().ToLowerInvariant();
        public override DateTime GetDateTime(int a_ordinal) => Get<DateTime>(a_ordinal);
        /// <summary>
        /// GetDecimal, GetDouble and GetFloat convert any numeric value, so an integer column can
        /// be read as decimal or double. SqlClient instead throws InvalidCastException when the
        /// column's type does not match.
        /// </summary>
        public override decimal GetDecimal(int a_ordinal) => Convert.ToDecimal(Get<object>(a_ordinal));
        public override double GetDouble(int a_ordinal) => Convert.ToDouble(Get<object>(a_ordinal));
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override Type GetFieldType(int a_ordinal) => Columns[a_ordinal].ClrType;
        public override float GetFloat(int a_ordinal) => Convert.ToSingle(Get<object>(a_ordinal));
        public override Guid GetGuid(int a_ordinal) => Get<Guid>(a_ordinal);
        public override short GetInt16(int a_ordinal) => Get<short>(a_ordinal);
        public override int GetInt32(int a_ordinal) => Get<int>(a_ordinal);
        public override long GetInt64(int a_ordinal) => Get<long>(a_ordinal);
        public override string GetName(int a_ordinal) => m_inner.GetName(a_ordinal);
        public override int GetOrdinal(string a_name) => m_inner.GetOrdinal(a_name);
        public override string GetString(int a_ordinal) => Get<string>(a_ordinal);
        public override bool IsDBNull(int a_ordinal) => m_inner.IsDBNull(a_ordinal);
        public override bool Read() => m_inner.Read();

        public override int GetValues(object[] a_values)
        {
            int count = Math.Min(a_values.Length, FieldCount);
            for (int i = 0; i < count; i++)
                a_values[i] = GetValue(i);
            return count;
        }

        public override bool NextResult()
        {
            m_columns = null;
            return m_inner.NextResult();
        }

        /// <summary>SQLite's schema table, with the .NET and SQL Server type of each column's declared type.</summary>
        public override DataTable GetSchemaTable()
        {
            DataTable schema = m_inner.GetSchemaTable();
            schema.Columns[SchemaTableColumn.DataType].ReadOnly = false;
            schema.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
            for (int i = 0; i < schema.Rows.Count; i++)
            {
                schema.Rows[i][SchemaTableColumn.DataType] = Columns[i].ClrType;
                schema.Rows[i][SchemaTableColumn.ProviderType] = (int)Columns[i].SqlType;
            }
            return schema;
        }

        public override void Close() => m_inner.Close();

        protected override void Dispose(bool a_disposing)
        {
            if (a_disposing)
            {
                m_inner.Dispose();
                m_command.Dispose();
            }
            base.Dispose(a_disposing);
        }
    }
}
