using System.Collections.Generic;
using System.Linq.Expressions;
using System.Data;
using System;
using GARLAZA;

public static partial class ORMCommon
{
    /// <summary>
    /// Extension wrapper: a single condition is routed through the list overload.
    /// </summary>
    public static Expression<Func<DataRow, bool>> makeexp(this MemoryCondition l_mc)
    {
        // A null condition yields an always-true predicate, so every row matches.
        if(l_mc != null) return makeexp(new List<MemoryCondition>() { l_mc });
        else return PredicateExtensions.True<DataRow>();
    }

    /// <summary>
    /// makeexp<T>'s rules over a DataRow's columns; DBNull and a missing column read as null.
    /// </summary>
    public static Expression<Func<DataRow, bool>> makeexp(this IList<MemoryCondition> l_mc)
    {
        return makeexp<DataRow>(l_mc, (row, field) => row.Table.Columns.Contains(field) ? row[field] : null);
    }
}
