/*
 * Builds a predicate expression over T from a single condition by reusing the list-based makeexp
 * overload, falling back to PredicateExtensions.True<T>() when null.
 */
using GARLAZA;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Web;

public static partial class ORMCommon
{
    public static Expression<Func<T, bool>> makeexp<T>(this GARLAZA.MemoryCondition l_mc)
    {
        // The one-element list cast to IList picks the list overload of makeexp.
        if (l_mc != null) return makeexp<T>((IList<GARLAZA.MemoryCondition>)new List<GARLAZA.MemoryCondition>() { l_mc });
        else return PredicateExtensions.True<T>();
    }
}
