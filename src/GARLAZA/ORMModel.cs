/*
 * Types for writing entity data to tables. They are a marker interface for entity classes and the
 * kinds of write operation. A class attribute holds a SearchColumnWays choice, and two property
 * attributes are named for the Designated and Exclude choices. DBRow carries a table name and
 * column values, which DBHelper's insert and update methods take.
 */
namespace GARLAZA
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// 实体类标记接口，类名即表名
    /// </summary>
    public interface IORMModel
    {
    }

    /// <summary>
    /// ORM写操作类型
    /// </summary>
    public enum OperationEnum
    {
        UPDATE,
        INSERT,
        DELETE,
        UPDATEDIRECT
    }

    /// <summary>
    /// 实体类的列选取方式
    /// </summary>
    public enum SearchColumnWays
    {
        All,
        Designated,
        Exclude
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        public SearchColumnWays SearchWays { get; set; }
    }

    /// <summary>
    /// SearchWays = Designated 时，只写入带此标记的属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DesignatedColumnAttribute : Attribute
    {
    }

    /// <summary>
    /// SearchWays = Exclude 时，不写入带此标记的属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ExcludeColumnAttribute : Attribute
    {
    }

    /// <summary>
    /// 一行数据：表名与列值
    /// </summary>
    public class DBRow
    {
        public string tableName;
        /// <summary>
        /// Starts empty. InsertRow returns false for a row with no columns. UpdateRowByID reads
        /// "@@"-prefixed keys as the columns to match.
        /// </summary>
        public Dictionary<string, object> Cols = new Dictionary<string, object>();
    }
}
