// Stand-in for System.Data.SqlClient.SqlCommand (SQL Server cannot run here): runs the command on the SQLite
// connection behind its SqlConnection, after TSql has translated the text and the parameter values. Stored
// procedures are kept and run as SQL Server does: CREATE PROCEDURE stores the body in the database file, and a
// command of type StoredProcedure runs that body.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection m_parameters = new SqlParameterCollection();

        public SqlCommand() { }

        public SqlCommand(string a_commandText, SqlConnection a_connection)
        {
            CommandText = a_commandText;
            Connection = a_connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

        public new SqlConnection Connection { get; set; }
        protected override DbConnection DbConnection { get => Connection; set => Connection = (SqlConnection)value; }

        public new SqlTransaction Transaction { get; set; }
        protected override DbTransaction DbTransaction { get => Transaction; set => Transaction = (SqlTransaction)value; }

        public new SqlParameterCollection Parameters => m_parameters;
        protected override DbParameterCollection DbParameterCollection => m_parameters;

        public new SqlParameter CreateParameter() => new SqlParameter();
        protected override DbParameter CreateDbParameter() => CreateParameter();

        /// <summary>
        /// Cancel does nothing in this stub, unlike SqlClient, which asks the server to stop the
        /// running command.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Prepare does nothing here, unlike SqlClient, which prepares the statement on the server
        /// before it runs.
        /// </summary>
        public override void Prepare() { }

        public override int ExecuteNonQuery()
        {
            using (SqliteCommand command = CreateSqliteCommand())
            {
                return command.ExecuteNonQuery();
            }
        }

        public override object ExecuteScalar()
        {
            using (DbDataReader reader = ExecuteReader())
            {
                return reader.Read() ? reader.GetValue(0) : null;
            }
        }

        public new SqlDataReader ExecuteReader(CommandBehavior a_behavior) => (SqlDataReader)ExecuteDbDataReader(a_behavior);

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior a_behavior)
        {
            SqliteCommand command = CreateSqliteCommand();
            return new SqlDataReader(command, command.ExecuteReader(a_behavior));
        }

        private SqliteCommand CreateSqliteCommand()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("The command requires an open and available Connection.");
            if (Connection.PendingTransaction != Transaction)
                throw new InvalidOperationException(Transaction == null
                    ? "The command requires a transaction when its connection is in a pending local transaction."
                    : "The transaction is either not associated with the current connection or has been completed.");

            SqliteCommand command = Connection.Inner.CreateCommand();
            command.Transaction = Transaction?.Inner;
            command.CommandTimeout = CommandTimeout;

            System.Text.RegularExpressions.Match createProcedure = TSql.CreateProcedure.Match(CommandText);
            if (CommandType == CommandType.StoredProcedure)
            {
                command.CommandText = TSql.TranslateProcedureBody(ProcedureBody(command, TSql.ProcedureName(CommandText)));
            }
            else if (createProcedure.Success)
            {
                command.CommandText =
                    $"CREATE TABLE IF NOT EXISTS {TSql.ProcedureTable} (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, definition TEXT NOT NULL); " +
                    $"INSERT INTO {TSql.ProcedureTable} (name, definition) VALUES (@name, @definition)";
                command.Parameters.AddWithValue("@name", TSql.ProcedureName(createProcedure.Groups["name"].Value));
                command.Parameters.AddWithValue("@definition", createProcedure.Groups["body"].Value);
                return command;
            }
            else
            {
                command.CommandText = TSql.Translate(CommandText);
            }

            foreach (SqlParameter parameter in m_parameters)
                command.Parameters.AddWithValue(parameter.ParameterName, TSql.ToStorage(parameter));
            return command;
        }

        private static string ProcedureBody(SqliteCommand a_command, string a_name)
        {
            a_command.CommandText = $"SELECT definition FROM {TSql.ProcedureTable} WHERE name = @name";
            a_command.Parameters.AddWithValue("@name", a_name);
            object body;
            try
            {
                body = a_command.ExecuteScalar();
            }
            catch (SqliteException)
            {
                body = null; // no procedure was ever created in this file
            }
            a_command.Parameters.Clear();
            return body as string ?? throw new InvalidOperationException($"Could not find stored procedure '{a_name}'.");
        }
    }
}
