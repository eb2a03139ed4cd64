/*
 * Pairs a key-selector expression with a sort direction; when no direction is given it defaults to
 * ASC.
 */
using System;
using System.Linq.Expressions;

namespace GARLAZA
{
    public class QueryableOrderEntry<TSource, TKey>
    {
        public QueryableOrderEntry(Expression<Func<TSource, TKey>> expression)
        {
            this.Expression = expression;
            this.OrderDirection = Direction.ASC;
        }

        public QueryableOrderEntry(Expression<Func<TSource, TKey>> expression, Direction orderDirection)
        {
            this.Expression = expression;
            this.OrderDirection = orderDirection;
        }

        public Expression<Func<TSource, TKey>> Expression { get; set; }
        public Direction OrderDirection { get; set; }
    }
}
