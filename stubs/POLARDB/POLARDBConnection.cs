// Stand-in for PolarDB's .NET driver (POLARDB.POLARDBClient), which no registry serves.
// PolarDB is built on PostgreSQL, so the connection hands its work to Npgsql's NpgsqlConnection.
using System.Data;
using Npgsql;

namespace POLARDB.POLARDBClient
{
    public sealed class POLARDBConnection : IDbConnection
    {
        internal readonly NpgsqlConnection Inner;

        public POLARDBConnection(string connectionString)
        {
            Inner = new NpgsqlConnection(connectionString);
        }

        public string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public int ConnectionTimeout { get { return Inner.ConnectionTimeout; } }
        public string Database { get { return Inner.Database; } }
        public ConnectionState State { get { return Inner.State; } }

        public IDbTransaction BeginTransaction() { return Inner.BeginTransaction(); }
        public IDbTransaction BeginTransaction(IsolationLevel il) { return Inner.BeginTransaction(il); }
        public void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public void Close() { Inner.Close(); }
        public IDbCommand CreateCommand() { return new POLARDBCommand { Connection = this }; }
        public void Open() { Inner.Open(); }
        public void Dispose() { Inner.Dispose(); }
    }
}
