// Stand-in for System.Data.SqlClient.SqlParameter and SqlParameterCollection (SQL Server cannot run here): a
// parameter keeps its SQL Server type, inferred from the value as SqlClient does where none was given, so that
// the command can store the value in the form SQL Server would (see TSql.ToStorage).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter : DbParameter
    {
        private SqlDbType? m_sqlDbType;

        public SqlParameter() { }

        public SqlParameter(string a_name, object a_value)
        {
            ParameterName = a_name;
            Value = a_value;
        }

        public SqlParameter(string a_name, SqlDbType a_type, int a_size, string a_sourceColumn = null)
        {
            ParameterName = a_name;
            SqlDbType = a_type;
            Size = a_size;
            SourceColumn = a_sourceColumn;
        }

        public SqlDbType SqlDbType
        {
            get => m_sqlDbType ?? Infer(Value);
            set => m_sqlDbType = value;
        }

        public override DbType DbType
        {
            // SqlDbType values not listed, such as Decimal or VarChar, read back as DbType.String
            // in this stub, while SqlClient reports their own DbType, such as Decimal or
            // AnsiString.
            get => SqlDbType switch
            {
                SqlDbType.DateTime => DbType.DateTime,
                SqlDbType.Date => DbType.Date,
                SqlDbType.Time => DbType.Time,
                SqlDbType.UniqueIdentifier => DbType.Guid,
                SqlDbType.Int => DbType.Int32,
                SqlDbType.BigInt => DbType.Int64,
                SqlDbType.SmallInt => DbType.Int16,
                SqlDbType.TinyInt => DbType.Byte,
                SqlDbType.Bit => DbType.Boolean,
                SqlDbType.VarBinary => DbType.Binary,
                _ => DbType.String,
            };
            // DbType values not listed, such as Decimal or AnsiString, become NVarChar in this
            // stub, while SqlClient maps them to SqlDbType.Decimal and VarChar.
            set => m_sqlDbType = value switch
            {
                DbType.DateTime => SqlDbType.DateTime,
                DbType.Date => SqlDbType.Date,
                DbType.Time => SqlDbType.Time,
                DbType.Guid => SqlDbType.UniqueIdentifier,
                DbType.Int32 => SqlDbType.Int,
                DbType.Int64 => SqlDbType.BigInt,
                DbType.Int16 => SqlDbType.SmallInt,
                DbType.Byte => SqlDbType.TinyInt,
                DbType.Boolean => SqlDbType.Bit,
                DbType.Binary => SqlDbType.VarBinary,
                _ => SqlDbType.NVarChar,
            };
        }

        public override void ResetDbType() => m_sqlDbType = null;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }

        /// <summary>
        /// decimal, double and float values fall to NVarChar in this stub, while SqlClient infers
        /// Decimal, Float and Real for them.
        /// </summary>
        private static SqlDbType Infer(object a_value) => a_value switch
        {
            Guid => SqlDbType.UniqueIdentifier,
            DateTime => SqlDbType.DateTime,
            TimeSpan => SqlDbType.Time,
            bool => SqlDbType.Bit,
            byte => SqlDbType.TinyInt,
            short => SqlDbType.SmallInt,
            int => SqlDbType.Int,
            long => SqlDbType.BigInt,
            byte[] => SqlDbType.VarBinary,
            _ => SqlDbType.NVarChar,
        };
    }

    public sealed class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> m_items = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter a_parameter)
        {
            m_items.Add(a_parameter);
            return a_parameter;
        }

        public SqlParameter AddWithValue(string a_name, object a_value) => Add(new SqlParameter(a_name, a_value));

        public override int Add(object a_value)
        {
            // A null argument is stored as a null entry in this stub, while SqlClient throws
            // ArgumentNullException.
            Add((SqlParameter)a_value);
            return m_items.Count - 1;
        }

        public override void AddRange(Array a_values)
        {
            foreach (object value in a_values)
                Add(value);
        }

        public override void Clear() => m_items.Clear();
        public override bool Contains(object a_value) => m_items.Contains(a_value as SqlParameter);
        public override bool Contains(string a_name) => IndexOf(a_name) >= 0;
        public override void CopyTo(Array a_array, int a_index) => ((ICollection)m_items).CopyTo(a_array, a_index);
        public override int Count => m_items.Count;
        public override IEnumerator GetEnumerator() => m_items.GetEnumerator();
        protected override DbParameter GetParameter(int a_index) => m_items[a_index];
        protected override DbParameter GetParameter(string a_name) => m_items[IndexOf(a_name)];
        public override int IndexOf(object a_value) => m_items.IndexOf(a_value as SqlParameter);
        public override int IndexOf(string a_name) => m_items.FindIndex(p => string.Equals(p.ParameterName, a_name, StringComparison.OrdinalIgnoreCase));
        public override void Insert(int a_index, object a_value) => m_items.Insert(a_index, (SqlParameter)a_value);
        public override void Remove(object a_value) => m_items.Remove((SqlParameter)a_value);
        public override void RemoveAt(int a_index) => m_items.RemoveAt(a_index);
        public override void RemoveAt(string a_name) => m_items.RemoveAt(IndexOf(a_name));
        protected override void SetParameter(int a_index, DbParameter a_value) => m_items[a_index] = (SqlParameter)a_value;
        protected override void SetParameter(string a_name, DbParameter a_value) => m_items[IndexOf(a_name)] = (SqlParameter)a_value;
        public override object SyncRoot => ((ICollection)m_items).SyncRoot;
    }
}
