// Stand-in for PolarDB's .NET driver (POLARDB.POLARDBClient), which no registry serves.
// The command hands its work to Npgsql's NpgsqlCommand.
using System.Data;
using Npgsql;

namespace POLARDB.POLARDBClient
{
    public sealed class POLARDBCommand : IDbCommand
    {
        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private POLARDBConnection connection;

        public string CommandText { get { return inner.CommandText; } set { inner.CommandText = value; } }
        public int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        public IDataParameterCollection Parameters { get { return inner.Parameters; } }

        public IDbConnection Connection
        {
            get { return connection; }
            set
            {
                connection = (POLARDBConnection)value;
                inner.Connection = connection == null ? null : connection.Inner;
            }
        }

        public IDbTransaction Transaction
        {
            get { return inner.Transaction; }
            set { inner.Transaction = (NpgsqlTransaction)value; }
        }

        public void Cancel() { inner.Cancel(); }
        public IDbDataParameter CreateParameter() { return new POLARDBParameter(); }
        public int ExecuteNonQuery() { return inner.ExecuteNonQuery(); }
        public IDataReader ExecuteReader() { return inner.ExecuteReader(); }
        public IDataReader ExecuteReader(CommandBehavior behavior) { return inner.ExecuteReader(behavior); }
        public object ExecuteScalar() { return inner.ExecuteScalar(); }
        public void Prepare() { inner.Prepare(); }
        public void Dispose() { inner.Dispose(); }
    }
}
