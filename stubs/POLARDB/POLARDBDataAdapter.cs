// Stand-in for PolarDB's .NET driver (POLARDB.POLARDBClient), which no registry serves.
// DbDataAdapter fills through the IDbCommand set as its SelectCommand, a POLARDBCommand here.
using System.Data.Common;

namespace POLARDB.POLARDBClient
{
    public sealed class POLARDBDataAdapter : DbDataAdapter
    {
    }
}
