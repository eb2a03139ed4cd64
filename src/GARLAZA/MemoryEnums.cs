/*
 * Enums that describe one filter condition: its value type, its comparison, and how it joins the
 * conditions before it. Direction gives the sort order.
 */
namespace GARLAZA
{
    /// <summary>
    /// 条件值类型
    /// </summary>
    public enum MType
    {
        Mstring,
        Mint,
        Mdatetime,
        Mdouble,
        Mdecimal
    }

    /// <summary>
    /// 条件运算符
    /// </summary>
    public enum MOperator
    {
        /// <summary>
        /// Numeric values follow member order, and JSON conditions use them: Operator 2 is Equal.
        /// </summary>
        Like,
        NotLike,
        Equal,
        NotEqual,
        LargeThan,
        LargeEqualThan,
        LessThan,
        LessEqualThan,
        In,
        NotIn,
        LikeIn,
        NotLikeIn,
        Between
    }

    /// <summary>
    /// 条件之间的逻辑运算
    /// </summary>
    public enum MLogic
    {
        And,
        Or
    }

    /// <summary>
    /// 排序方向
    /// </summary>
    public enum Direction
    {
        ASC,
        DESC
    }
}
