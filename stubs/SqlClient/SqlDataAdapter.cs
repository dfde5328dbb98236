// Stand-in for System.Data.SqlClient.SqlDataAdapter and SqlCommandBuilder (SQL Server cannot run here): the
// System.Data.Common base classes do the filling, updating and command building over the SqlCommand stand-in.
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlDataAdapter : DbDataAdapter
    {
        public SqlDataAdapter() { }

        public SqlDataAdapter(SqlCommand a_selectCommand)
        {
            SelectCommand = a_selectCommand;
        }

        public SqlDataAdapter(string a_selectCommandText, SqlConnection a_connection)
            : this(new SqlCommand(a_selectCommandText, a_connection)) { }

        public new SqlCommand SelectCommand { get => (SqlCommand)base.SelectCommand; set => base.SelectCommand = value; }
        public new SqlCommand InsertCommand { get => (SqlCommand)base.InsertCommand; set => base.InsertCommand = value; }
        public new SqlCommand UpdateCommand { get => (SqlCommand)base.UpdateCommand; set => base.UpdateCommand = value; }
        public new SqlCommand DeleteCommand { get => (SqlCommand)base.DeleteCommand; set => base.DeleteCommand = value; }

        /// <summary>
        /// RowUpdating is internal here, so only SqlCommandBuilder can subscribe to it, unlike
        /// SqlClient, whose RowUpdating event is public.
        /// </summary>
        internal event EventHandler<RowUpdatingEventArgs> RowUpdating;

        protected override void OnRowUpdating(RowUpdatingEventArgs a_value) => RowUpdating?.Invoke(this, a_value);
    }

    public sealed class SqlCommandBuilder : DbCommandBuilder
    {
        public SqlCommandBuilder()
        {
            QuotePrefix = "[";
            QuoteSuffix = "]";
        }

        public SqlCommandBuilder(SqlDataAdapter a_adapter) : this()
        {
            DataAdapter = a_adapter;
        }

        public new SqlCommand GetUpdateCommand() => (SqlCommand)base.GetUpdateCommand();

        protected override void ApplyParameterInfo(DbParameter a_parameter, DataRow a_row, StatementType a_statementType, bool a_whereClause)
        {
            ((SqlParameter)a_parameter).SqlDbType = (SqlDbType)(int)a_row[SchemaTableColumn.ProviderType];
        }

        protected override string GetParameterName(int a_parameterOrdinal) => "@p" + a_parameterOrdinal;
        protected override string GetParameterName(string a_parameterName) => "@" + a_parameterName;
        protected override string GetParameterPlaceholder(int a_parameterOrdinal) => "@p" + a_parameterOrdinal;

        protected override void SetRowUpdatingHandler(DbDataAdapter a_adapter)
        {
            // The base class calls this once to attach a new adapter and once to detach the current one.
            if (a_adapter == DataAdapter)
                ((SqlDataAdapter)a_adapter).RowUpdating -= OnRowUpdating;
            else
                ((SqlDataAdapter)a_adapter).RowUpdating += OnRowUpdating;
        }

        private void OnRowUpdating(object a_sender, RowUpdatingEventArgs a_args) => RowUpdatingHandler(a_args);
    }
}
