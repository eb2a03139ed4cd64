/*
 * Builds predicate expression trees. True and False give constant lambdas to start from, and And
 * and Or combine two predicates into one lambda.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace GARLAZA
{
    public static class PredicateExtensions
    {
        /// <summary>
        /// 返回一个永真的条件
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns></returns>
        public static Expression<Func<T, bool>> True<T>()
        {
            ParameterExpression param = Expression.Parameter(typeof(T), "f");
            return Expression.Lambda<Func<T, bool>>(Expression.Constant(true, typeof(bool)), param);
        }

        /// <summary>
        /// 返回一个永假的条件
        /// </summary>
        /// <typeparam name="T">实体类型</typeparam>
        /// <returns></returns>
        public static Expression<Func<T, bool>> False<T>()
        {
            ParameterExpression param = Expression.Parameter(typeof(T), "f");
            return Expression.Lambda<Func<T, bool>>(Expression.Constant(false, typeof(bool)), param);
        }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expression1, Expression<Func<T, bool>> expression2)
        {
            // The second predicate is invoked with the first one's parameter, so the result keeps
            // a single parameter. Expression.Or on bools evaluates both sides without
            // short-circuiting.
            InvocationExpression itenERight = Expression.Invoke(expression2, expression1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>(Expression.Or(expression1.Body, itenERight), expression1.Parameters);
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expression1, Expression<Func<T, bool>> expression2)
        {
            InvocationExpression itenERight = Expression.Invoke(expression2, expression1.Parameters.Cast<Expression>());
            // Expression.And likewise evaluates both operands even when the first one is false.
            return Expression.Lambda<Func<T, bool>>(Expression.And(expression1.Body, itenERight), expression1.Parameters);
        }
    }
}
