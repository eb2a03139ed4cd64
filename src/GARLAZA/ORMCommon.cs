/*
 * Builds predicate expressions over dictionary rows from MemoryCondition values; a single
 * condition goes through the list overload, which hands the rules to the global ORMCommon.makeexp.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web;

namespace GARLAZA
{
    public static partial class ORMCommon
    {
        public static Expression<Func<Dictionary<string, object>, bool>> DynamicExp(this MemoryCondition l_mc)
        {
            // Wrapping the one condition in a list reuses the list overload.
            if(l_mc != null)
                return DynamicExp(new List<MemoryCondition>() { l_mc });
            // A null condition never reaches makeexp and gets PredicateExtensions.True instead.
            return PredicateExtensions.True<Dictionary<string, object>>();
        }

        /// <summary>
        /// makeexp<T>'s rules over a dictionary's keys; a missing key reads as null.
        /// </summary>
        public static Expression<Func<Dictionary<string, object>, bool>> DynamicExp(this IList<MemoryCondition> l_mc)
        {
            // The ContainsKey check keeps the dictionary indexer from throwing
            // KeyNotFoundException.
            return global::ORMCommon.makeexp<Dictionary<string, object>>(l_mc, (row, field) => row.ContainsKey(field) ? row[field] : null);
        }
    }
}
