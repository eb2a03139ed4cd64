// Stand-in for PolarDB's .NET driver (POLARDB.POLARDBClient), which no registry serves.
// A parameter is Npgsql's, so NpgsqlCommand takes it as it is.
using Npgsql;

namespace POLARDB.POLARDBClient
{
    public class POLARDBParameter : NpgsqlParameter
    {
        public POLARDBParameter()
        {
        }

        public POLARDBParameter(string parameterName, object value) : base(parameterName, value)
        {
        }
    }
}
