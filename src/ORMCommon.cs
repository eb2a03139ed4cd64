/*
 * Builds SQL text with positional ? placeholders and matching parameter lists for model objects,
 * and runs filtered, sorted, paged queries into a MemoryResult. Writes start at
 * OperationSQLParams. It puts the input into a typed list, reads the primary-key columns of the
 * table named after T, and hands off to the update, insert or delete builder. Each builder walks
 * T's public properties through IsAllowColumn. Reads go from query to querySQL, which turns a
 * MemoryCondition tree into a where clause through getwhere and getwhereitem. Because the
 * placeholders are unnamed, each parameter list must follow the order of the ? marks in its SQL
 * text.
 */
using GARLAZA;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Xml.Xsl.Runtime;

/// <summary>
/// 存取数据库 通用方法
/// </summary>
public static partial class ORMCommon
{
    /// <summary>
    /// 包括表名和主键
    /// </summary>
    static Dictionary<string, string[]> _TableNameAndPK;

    /// <summary>
    /// 取得所有表 表名跟主键对应 list
    /// </summary>
    public static Dictionary<string, string[]> TableNameAndPK
    {
        get
        {
            // Built only once: even an empty result is cached, and no later read rescans the
            // assemblies.
            if (_TableNameAndPK == null)
            {
                Dictionary<string, string[]> tableNameAndPK = new Dictionary<string, string[]>();
                // Only loaded assemblies whose name contains "Model" are searched, in the order
                // the AppDomain returns them.
                foreach (Assembly mod in from s in AppDomain.CurrentDomain.GetAssemblies() where s.GetName().Name.IndexOf("Model") >= 0 select s)
                {
                    try
                    {
                        // If no resource name contains "TableCfg.xml", FirstOrDefault yields null,
                        // the stream cannot be opened, and the catch moves on to the next
                        // assembly.
                        using (StreamReader reader = new StreamReader(mod.GetManifestResourceStream(mod.GetManifestResourceNames().Where(s => s.IndexOf("TableCfg.xml") >= 0).FirstOrDefault())))
                        {
                            XElement x = XElement.Load(reader);
                            // Grouping by the name attribute lets a table that appears under
                            // several Model elements be added only once. A Model without a Table
                            // child fails here and abandons that assembly.
                            foreach (var v in from s in x.Elements("Model").Select(s => s.Element("Table")) group s by (string)s.Attribute("name") into s select s)
                            {
                                // The first non-empty pk attribute in the group wins. A composite
                                // key such as "A,B" becomes { "A", "B" }, and a table with no pk
                                // gets an empty array.
                                var pk = (from s in v select (string)s.Attribute("pk")).Where(s => !string.IsNullOrEmpty(s)).FirstOrDefault();
                                tableNameAndPK.Add(v.Key, pk == null ? new string[0] : pk.Split(','));
                            }
                        }
                        // The search stops at the first assembly whose resource loads without an
                        // exception.
                        break;
                    }
                    catch
                    {
                    }
                }
                _TableNameAndPK = tableNameAndPK;
            }
            return _TableNameAndPK;
        }
    }

    /// <summary>
    /// 写操作常用的sql和参数
    /// curInstance：Model实体对象
    /// OperationType：操作类型
    /// updatefields：要更新的列，如果值为空，则全部更新，否则更新指定的列
    /// </summary>
    public static List<TransParams> OperationSQLParams<T>(this object obj, OperationEnum OperationType, params string[] updatefields)
        where T : IORMModel
    {
        // 把IEnum单独处理
        List<T> list = new List<T>();
        try
        {
            // Any IEnumerable has each element cast to T; any other object is treated as a single
            // item. A failed cast surfaces as a plain Exception that carries only the original
            // message.
            if ((obj as IEnumerable) != null)
            {
                foreach (var o in (obj as IEnumerable))
                    list.Add((T)o);
            }
            else
                list.Add((T)obj);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }

        return list.OperationSQLParams(OperationType, updatefields);
    }
    /// <summary>
    /// 写操作常用的sql和参数
    /// list：Model实体集合对象
    /// OperationType：操作类型
    /// updatefields：要更新的列，如果值为空，则全部更新，否则更新指定的列
    /// </summary>
    public static List<TransParams> OperationSQLParams<T>(this IList<T> list, OperationEnum OperationType, params string[] updatefields)
        where T : IORMModel
    {
        string TableName = typeof(T).Name;
        // Reads the primary-key column names from the Oracle dictionary views user_cons_columns
        // and user_constraints (constraint_type 'P') for the table whose name equals T's class
        // name exactly.
        List<string> pkNames = DBHelper.GetOneDimArray("select COLUMN_NAME from user_cons_columns cu, user_constraints au " +
                                                                                       "where cu.constraint_name = au.constraint_name and au.constraint_type = 'P' and au.table_name =?", NH.getParam(TableName));
        switch (OperationType)
        {
            // UPDATE adds the last-modify column to the where clause as an optimistic check;
            // UPDATEDIRECT passes isCheck false and skips that check.
            case OperationEnum.UPDATE:
                return UpdateSQLParams(list, TableName, pkNames, updatefields);
            case OperationEnum.INSERT:
                return InsertSQLParams(list, TableName);
            case OperationEnum.DELETE:
                return DeleteSQLParams(list, TableName, pkNames);
            case OperationEnum.UPDATEDIRECT:
                return UpdateSQLParams(list, TableName, pkNames, false, updatefields);
            // Any other operation value returns null, not an empty list.
            default:
                return null;
        }
    }

    /// <summary>
    /// 操作是更新的sql和参数,如果值为空，则全部更新，否则更新指定的列
    /// TableName：Model名称
    /// PkNAMES：
    /// </summary>
    private static List<TransParams> UpdateSQLParams<T>(IList<T> list, string TableName, IList<string> pkNames, params string[] updatefields) where T : IORMModel
    {
        // Defaults isCheck to true, so plain updates match on the stored last-modify value.
        return UpdateSQLParams(list, TableName, pkNames, true, updatefields);
    }

    /// <summary>
    /// 操作是更新的sql和参数
    /// isCheck：是否以最后修改时间作为条件
    /// </summary>
    private static List<TransParams> UpdateSQLParams<T>(IList<T> list, string TableName, IList<string> pkNames, bool isCheck, params string[] updatefields) where T : IORMModel
    {
        // Passes no ConvertValue, so property values are read straight from each list item.
        return UpdateSQLParams(list, TableName, pkNames, isCheck, (Func<T, T>)null, updatefields);
    }

    /// <summary>
    /// Decides from attributes whether a property maps to a column. A type without TableAttribute
    /// allows every property. In Designated mode only properties marked DesignatedColumn pass; in
    /// Exclude mode every property except those marked ExcludeColumn passes.
    /// </summary>
    public static bool IsAllowColumn(Type t, PropertyInfo cinfo)
    {
        TableAttribute ta = t.GetCustomAttributes(typeof(TableAttribute), false).OfType<TableAttribute>().SingleOrDefault();
        if (ta == null)
        {
            return true;
        }

        if (ta.SearchWays == SearchColumnWays.Designated)
        {
            return cinfo.GetCustomAttributes(typeof(DesignatedColumnAttribute), false).OfType<DesignatedColumnAttribute>().SingleOrDefault() != null;
        }
        else if (ta.SearchWays == SearchColumnWays.Exclude)
        {
            return cinfo.GetCustomAttributes(typeof(ExcludeColumnAttribute), false).OfType<ExcludeColumnAttribute>().SingleOrDefault() == null;
        }

        return true;
    }

    /// <summary>
    /// 操作是更新的sql和参数
    /// TableName：Model名称
    /// PkNAMES：
    /// </summary>
    private static List<TransParams> UpdateSQLParams<T>(IList<T> list, string TableName, IList<string> pkNames, bool isCheck, Func<T, T> ConvertValue, params string[] updatefields)
        where T : IORMModel
    {
        // Produces one update statement per list item; an empty table name or an empty list gives
        // an empty list.
        List<TransParams> lstSqlAndParams = new List<TransParams>();
        if (!string.IsNullOrEmpty(TableName) && list != null && list.Count > 0)
        {
            PropertyInfo[] PropertyInfos = typeof(T).GetProperties();
            // 找属于写入字段列表中的列
            if (updatefields != null && updatefields.Length > 0)
            {
                // When specific fields are named, key columns and the EB_Guid, EB_MainGuid and
                // EB_IsDelete properties are kept as well. A last-modify column takes part only if
                // it is listed, so otherwise no check clause is built.
                PropertyInfos = PropertyInfos.Where(s => updatefields.Contains(s.Name) || pkNames.Contains(s.Name) || s.Name == "EB_Guid" || s.Name == "EB_MainGuid" || s.Name == "EB_IsDelete").ToArray();
            }
            for (int i = 0; i < list.Count; i++)
            {
                List<dsParams> param = new List<dsParams>();
                List<dsParams> WhereParam = new List<dsParams>();

                StringBuilder sbSetValue = new StringBuilder();
                string Where = "";

                T curInstance = list[i];
                // ConvertValue may return a different object, and every value below is read from
                // that returned object.
                if (ConvertValue != null)
                {
                    // 调用驼峰转换指定值
                    curInstance = ConvertValue(curInstance);
                }
                foreach (var PropertyInfo in PropertyInfos)
                {
                    if (!IsAllowColumn(typeof(T), PropertyInfo))
                    {
                        continue;
                    }
                    // Trace for properties Id (key), Name, LastModifyTime with isCheck true: the
                    // SET text becomes "Name = ?,LastModifyTime = ?", the where becomes " where Id
                    // = ? and LastModifyTime = ?", and the parameters are Name, now, _Id, the old
                    // LastModifyTime.
                    if (pkNames.Contains(PropertyInfo.Name) || ((PropertyInfo.Name.ToUpper() == "LASTMODIFYTIME" || PropertyInfo.Name.ToUpper() == "EB_LASTMODIFY_DATETIME") && isCheck))
                    {
                        if (Where.Length == 0)
                            Where = " where " + PropertyInfo.Name + " = ?";
                        else
                            Where = Where + " and " + PropertyInfo.Name + " = ?";
                        // Where parameters get a "_" prefix so they differ from the SET parameter
                        // for the same column. They are kept apart and appended after all SET
                        // parameters, matching the ? order.
                        WhereParam.Add(new dsParams("_" + PropertyInfo.Name, PropertyInfo.GetValue(curInstance, null)));

                        // 单元测试
                        if (HttpContext.Current == null || HttpContext.Current.Session == null || HttpContext.Current.Session["UnitTestMode"] == null)
                        {
                            // LastModifyTime 需要特殊处理
                            if (PropertyInfo.Name.ToUpper() == "LASTMODIFYTIME" || PropertyInfo.Name.ToUpper() == "EB_LASTMODIFY_DATETIME")
                            {
                                sbSetValue.Append(PropertyInfo.Name + " = ?,");
                                // The new timestamp comes from the web server clock, not from the
                                // model object.
                                param.Add(new dsParams(PropertyInfo.Name, DateTime.Now));
                            }
                        }
                    }
                    else if (PropertyInfo.Name.ToUpper() != "CREATETIME" && PropertyInfo.Name.ToUpper() != "CREATEBY"
                        && PropertyInfo.Name.ToUpper() != "EB_CREATE_DATETIME" && PropertyInfo.Name.ToUpper() != "EB_CREATEBY")
                    {
                        sbSetValue.Append(PropertyInfo.Name + " = ?,");
                        param.Add(new dsParams(PropertyInfo.Name, PropertyInfo.GetValue(curInstance, null)));
                    }
                }
                // An item that contributes no SET column produces no statement at all.
                if (sbSetValue.Length > 0)
                {
                    // Removes the trailing comma left by the last "col = ?," entry.
                    sbSetValue.Length -= 1;
                    sbSetValue.Append(Where);
                    if (WhereParam.Count > 0) param.AddRange(WhereParam);
                    // 添加数据
                    lstSqlAndParams.Add(new TransParams("update " + TableName + " set " + sbSetValue, param, isCheck));
                }
            }
        }
        return lstSqlAndParams;
    }


    /// <summary>
    /// 操作是新增的sql和参数
    /// </summary>
    private static List<TransParams> InsertSQLParams<T>(IList<T> list, string TableName) where T : IORMModel
    {
        return InsertSQLParams(list, TableName, null);
    }

    /// <summary>
    /// 操作是新增的sql和参数
    /// </summary>
    private static List<TransParams> InsertSQLParams<T>(IList<T> list, string TableName, Func<T, T> ConvertValue)
        where T : IORMModel
    {
        // One insert statement is built per item; an empty table name, a null list or an empty
        // list returns an empty list.
        List<TransParams> lstSqlAndParams = new List<TransParams>();
        // 如果实体类或者表名 包括集合为空
        if (string.IsNullOrEmpty(TableName) || list == null || list.Count == 0)
        {
            return lstSqlAndParams;
        }

        // 如果属性值为null
        PropertyInfo[] PropertyInfos = typeof(T).GetProperties();
        // A type with no public properties yields no statements.
        if (PropertyInfos.Length <= 0)
        {
            return lstSqlAndParams;
        }

        for (int i = 0; i < list.Count; i++)
        {
            List<dsParams> param = new List<dsParams>();

            // 声明sql语句
            StringBuilder strSqlColumn = new StringBuilder();
            StringBuilder strSqlValue = new StringBuilder();

            T curInstance = list[i];
            if (ConvertValue != null)
            {
                // 调用驼峰转换指定值
                curInstance = ConvertValue(curInstance);
            }
            // Column names and ? marks are collected side by side, so the n-th column always pairs
            // with the n-th parameter.
            strSqlColumn.Append("insert into " + TableName + " (");

            // 组装sql
            foreach (var PropertyInfo in PropertyInfos)
            {
                if (!IsAllowColumn(typeof(T), PropertyInfo))
                {
                    continue;
                }
                // 属性名
                strSqlColumn.Append(PropertyInfo.Name + ",");
                strSqlValue.Append("?,");
                // 属性值 createtime需要特此特殊处理
                if (PropertyInfo.Name.ToUpper() == "CREATETIME" || PropertyInfo.Name.ToUpper() == "LASTMODIFYTIME"
                  || PropertyInfo.Name.ToUpper() == "EB_LASTMODIFY_DATETIME" || PropertyInfo.Name.ToUpper() == "EB_CREATE_DATETIME")
                    param.Add(new dsParams(PropertyInfo.Name, DateTime.Now));
                else
                    param.Add(new dsParams(PropertyInfo.Name, PropertyInfo.GetValue(curInstance, null)));
            }

            // 删除多余的 , 添加结束括号
            strSqlValue.Length -= 1;
            strSqlColumn.Length -= 1;
            strSqlColumn.Append(") values(" + strSqlValue + ")");
            // 添加数据
            lstSqlAndParams.Add(new TransParams(strSqlColumn.ToString(), param));
        }
        return lstSqlAndParams;
    }

    /// <summary>
    /// 操作是删除的sql和参数
    /// </summary>
    private static List<TransParams> DeleteSQLParams<T>(IList<T> list, string TableName, IList<string> pkNames) where T : IORMModel
    {
        // Deletes match on key columns only; all other properties are ignored.
        List<TransParams> lstSqlAndParams = new List<TransParams>();
        if (!string.IsNullOrEmpty(TableName) && list != null && list.Count > 0)
        {
            // 取主键字段
            PropertyInfo[] PropertyInfos = typeof(T).GetProperties().Where(s => pkNames.Contains(s.Name)).ToArray();
            // A table with no primary-key column found yields no delete statements.
            if (PropertyInfos.Length > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    List<dsParams> param = new List<dsParams>();
                    T curInstance = (T)Activator.CreateInstance(typeof(T));

                    // 声明sql语句
                    StringBuilder strSqlWhere = new StringBuilder();

                    foreach (var PropertyInfo in PropertyInfos)
                    {
                        if (!IsAllowColumn(typeof(T), PropertyInfo))
                        {
                            continue;
                        }
                        if (strSqlWhere.Length == 0)
                            strSqlWhere.Append(" where " + PropertyInfo.Name + " = ?");
                        else
                            strSqlWhere.Append(" and " + PropertyInfo.Name + " = ?");

                        // Parameters here use the plain property name; their order follows the
                        // properties that pass IsAllowColumn.
                        param.Add(new dsParams(PropertyInfo.Name, PropertyInfo.GetValue(list[i], null)));
                    }
                    // 添加数据
                    lstSqlAndParams.Add(new TransParams("delete from " + TableName + strSqlWhere, param));
                }
            }
        }
        return lstSqlAndParams;
    }


    /// <summary>
    /// 用于memory方式返回
    /// </summary>
    /// <param name="tablename"></param>
    /// <param name="Condition"></param>
    /// <param name="pagesize"></param>
    /// <param name="pageno"></param>
    /// <param name="isPager"></param>
    /// <param name="sp"></param>
    /// <param name="flag"></param>
    /// <param name="showtotal"></param>
    /// <returns></returns>
    public static MemoryResult query(string tablename, IList<MemoryCondition> Condition, int? size, int pagesize = 100, int pageno = 0, bool isPager = false,
                                     SortParam sp = null, string flag = null, bool showtotal = true)
    {
        // The table name goes into the SQL text as given; only the conditions are parameterized.
        string sql = "select * from " + tablename;

        // flag is compared as the string "false". It adds the soft-delete filter and also tells
        // getwhere to join its clause with " and ".
        if (flag == "false")
        {
            sql += " where EB_ISDELETE = '0'";
        }

        return querySQL(sql, Condition, size, pagesize, pageno, isPager, sp, flag, showtotal);


    }

    /// <summary>
    /// 用于memory方式返回
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="Condition"></param>
    /// <param name="pagesize"></param>
    /// <param name="pageno"></param>
    /// <param name="isPager"></param>
    /// <param name="sp"></param>
    /// <param name="flag"></param>
    /// <param name="showtotal"></param>
    /// <returns></returns>
    public static MemoryResult querySQL(string sql, IList<MemoryCondition> Condition, int? size, int pagesize = 100, int pageno = 0, bool isPager = false,
                                     SortParam sp = null, string flag = null, bool showtotal = true)
    {
        MemoryResult mr = new MemoryResult();

        using (DataAccess chk = new DataAccess())
        {
            // Builds the where clause once; l_dp is shared by the count query and the data query,
            // since both contain the same ? marks.
            sql += getwhere(Condition, ref flag, out List<dsParams> l_dp);
            try
            {
                if (showtotal && isPager)
                {
                    // Counts rows by wrapping the filtered SQL, which happens before ORDER BY and
                    // paging are added.
                    mr.recordcount = int.Parse(chk.GetStringValue("select count(1) from (" + sql + ")  a", l_dp, CommandType.Text));
                    // The division is an integer division, so 250 rows at 100 per page gives 2
                    // here; the remainder is handled further down.
                    mr.pagecount = (int)Math.Floor((double)(mr.recordcount / pagesize));
                }

                // Only field names made of letters, digits, underscore and dot go into ORDER BY;
                // any other value leaves the result unsorted.
                if (sp != null && Regex.IsMatch(sp.Field ?? "", @"^[A-Za-z0-9_\.]+$"))
                    sql += " order by " + sp.Field + (sp.SortDirection == Direction.ASC ? "" : " desc ");

                if (isPager)
                {
                    // DataAccess rewrites the SQL to fetch only page pageno of size pagesize.
                    sql = chk.datapagerSql(pageno, pagesize, sql);
                }
                mr.result = chk.GetTable(sql, l_dp, null, CommandType.Text);
                mr.result.TableName = "Data";
            }
            catch (Exception e)
            {
                // Any database or parse error ends the call early with the message in ErrorMsg,
                // and size is not applied.
                mr.ErrorMsg = e.Message;
                return mr;
            }

            // size keeps only the first size rows of the fetched table and caps recordcount at
            // size, so 250 rows with size 120 report 120.
            if (size != null)
            {
                mr.result = Helper.DtSelectTop(size.Value, mr.result);
                if (isPager)
                {
                    mr.recordcount = mr.recordcount > (size.Value) ? size.Value : mr.recordcount;
                    mr.pagecount = (int)Math.Floor((double)(mr.recordcount / pagesize));
                }
            }

            // Rounds up when rows remain after the full pages: 250 rows at 100 per page gives 2
            // pages, and since 200 is less than 250 it becomes 3.
            if (isPager && mr.pagecount * pagesize < mr.recordcount) mr.pagecount++;
        }


        return mr;
    }

    /// <summary>
    /// 查询条件转为SQL（与makeexp<T>在内存中的含义相同），条件值作为?参数放入l_dp
    /// flag == "false"：query已写入where EB_ISDELETE = '0'，条件以 and 连接
    /// </summary>
    private static string getwhere(IList<MemoryCondition> Condition, ref string flag, out List<dsParams> l_dp)
    {
        // Fresh parameter list per call; getwhere fills it in the order its ? marks appear.
        l_dp = new List<dsParams>();
        string where = getwhere(Condition, l_dp);
        // No usable condition adds nothing to the SQL.
        if (where == null) return "";
        return (flag == "false" ? " and " : " where ") + where;
    }

    /// <summary>
    /// 按列表顺序折叠条件（第一个条件不论其Logic都作为起点），子条件组以toParentLogic连接；没有任何条件时返回null
    /// </summary>
    private static string getwhere(IList<MemoryCondition> Condition, List<dsParams> l_dp)
    {
        // Left fold: conditions A, B (Or), C (And) give "((a or b) and c)". The same l_dp list is
        // passed into the recursion, so nested ? marks stay in order.
        string predicate = null;
        if (Condition == null) return predicate;
        foreach (var mm in Condition)
        {
            // A field name outside the identifier pattern drops only that condition; its
            // subCondition is still processed below.
            if (Regex.IsMatch(mm.Field ?? "", @"^[A-Za-z0-9_\.]+$"))
            {
                string item = getwhereitem(mm, l_dp);
                // A null item (unsupported operator or type) is skipped, and getwhereitem adds no
                // parameter before returning null.
                if (item != null)
                    predicate = predicate == null ? item : "(" + predicate + (mm.Logic == MLogic.And ? " and " : " or ") + item + ")";
            }
            if (mm.subCondition != null && mm.subCondition.l_Condition.Count > 0)
            {
                string sub = getwhere(mm.subCondition.l_Condition, l_dp);
                if (sub != null)
                    predicate = predicate == null ? sub : "(" + predicate + (mm.subCondition.toParentLogic == MLogic.And ? " and " : " or ") + sub + ")";
            }
        }
        return predicate;
    }

    /// <summary>
    /// 一个条件的SQL；该类型不支持的运算符返回null
    /// </summary>
    private static string getwhereitem(MemoryCondition mm, List<dsParams> l_dp)
    {
        string f = mm.Field;
        // Each call appends an unnamed parameter and returns "?". Operands of + are evaluated left
        // to right, so parameters join l_dp in the same order as their marks in the text.
        Func<object, string> p = v => { l_dp.Add(new dsParams("", v)); return "?"; };
        Func<IEnumerable<object>, string> ps = vs => string.Join(",", vs.Select(p).ToArray());
        // Prefixes !, %, _ and [ with "!" and wraps the value in %…%: "50%" becomes "%50!%%",
        // matched with escape '!'.
        Func<string, string> like = v => p("%" + Regex.Replace(v, @"[!%_\[]", "!$0") + "%");
        if (mm.Type == MType.Mstring)
        {
            string value = mm.value as string;
            // Comma-separated parts are used by In, NotIn, LikeIn, NotLikeIn and Between; the
            // other operators use the whole string.
            string[] strs = value.Split(new char[] { ',' });
            // 非空字符串：null与空串不满足；取反的运算符让null与空串通过
            string full = f + " like '_%' and ", empty = f + " is null or " + f + " not like '_%' or ";
            switch (mm.Operator)
            {
                case MOperator.Like: return "(" + full + f + " like " + like(value) + " escape '!')";
                case MOperator.NotLike: return "(" + empty + f + " not like " + like(value) + " escape '!')";
                case MOperator.Equal: return "(" + full + f + " = " + p(value) + ")";
                case MOperator.NotEqual: return "(" + empty + f + " <> " + p(value) + ")";
                case MOperator.LargeThan: return "(" + full + f + " > " + p(value) + ")";
                case MOperator.LargeEqualThan: return "(" + full + f + " >= " + p(value) + ")";
                case MOperator.LessThan: return "(" + full + f + " < " + p(value) + ")";
                case MOperator.LessEqualThan: return "(" + full + f + " <= " + p(value) + ")";
                case MOperator.In: return "(" + full + f + " in (" + ps(strs) + "))";
                case MOperator.NotIn: return "(" + empty + f + " not in (" + ps(strs) + "))";
                // Each part is wrapped in brackets before escaping, so "a,b" searches for the
                // literal text "[a]" or "[b]" (patterns "%![a]%" and "%![b]%").
                case MOperator.LikeIn: return "(" + full + "(" + string.Join(" or ", strs.Select(s => f + " like " + like("[" + s + "]") + " escape '!'").ToArray()) + "))";
                case MOperator.NotLikeIn: return "(" + empty + "(" + string.Join(" and ", strs.Select(s => f + " not like " + like("[" + s + "]") + " escape '!'").ToArray()) + "))";
                // String Between includes both ends and uses only the first two parts.
                case MOperator.Between: return "(" + full + f + " >= " + p(strs[0]) + " and " + f + " <= " + p(strs[1]) + ")";
                default: return null;
            }
        }
        // one converts a single value for comparison operators; parse converts each list item for
        // In, NotIn and Between.
        Func<object, object> one;
        Func<string, object> parse;
        switch (mm.Type)
        {
            case MType.Mint: one = v => Convert.ToInt32(v); parse = s => Fint_null(s); break;
            case MType.Mdouble: one = v => Convert.ToDouble(v); parse = s => Fdouble_null<object>(s); break;
            case MType.Mdecimal: one = v => Convert.ToDecimal(v); parse = s => Fdecimal_null(s); break;
            case MType.Mdatetime: one = v => Convert.ToDateTime(v); parse = s => Fdatetime(s); break;
            // Types other than these four return null before any parameter is added.
            default: return null;
        }
        if (mm.Type == MType.Mdatetime)
        {
            // 日期的等于、不等于、In、NotIn按日历日比较；带时间的In项不会匹配
            Func<DateTime, string> day = d => "(" + f + " >= " + p(d.Date) + " and " + f + " < " + p(d.Date.AddDays(1)) + ")";
            switch (mm.Operator)
            {
                case MOperator.Equal: return day(Convert.ToDateTime(mm.value));
                case MOperator.NotEqual: return "(" + f + " is null or not " + day(Convert.ToDateTime(mm.value)) + ")";
                case MOperator.In:
                case MOperator.NotIn:
                    // When no item is a whole date, "1=0" makes In match nothing and NotIn match
                    // every row.
                    string[] days = InArray((string)mm.value, Fdatetime).Where(d => d == d.Date).Select(day).ToArray();
                    string any = days.Length == 0 ? "1=0" : "(" + string.Join(" or ", days) + ")";
                    return mm.Operator == MOperator.In ? any : "(" + f + " is null or not " + any + ")";
            }
        }
        // Datetime operators other than Equal, NotEqual, In and NotIn fall through to here and
        // compare exact timestamps.
        switch (mm.Operator)
        {
            case MOperator.Equal: return f + " = " + p(one(mm.value));
            // The negated operators also let NULL columns pass, since SQL comparisons with NULL
            // are never true.
            case MOperator.NotEqual: return "(" + f + " is null or " + f + " <> " + p(one(mm.value)) + ")";
            case MOperator.LargeThan: return f + " > " + p(one(mm.value));
            case MOperator.LargeEqualThan: return f + " >= " + p(one(mm.value));
            case MOperator.LessThan: return f + " < " + p(one(mm.value));
            case MOperator.LessEqualThan: return f + " <= " + p(one(mm.value));
            case MOperator.In: return f + " in (" + ps(InArray((string)mm.value, parse)) + ")";
            case MOperator.NotIn: return "(" + f + " is null or " + f + " not in (" + ps(InArray((string)mm.value, parse)) + "))";
            // Unlike string Between, this range is half-open: "1,10" matches 1 through 9 for
            // integers.
            case MOperator.Between:
                object[] range = InArray((string)mm.value, parse);
                return "(" + f + " >= " + p(range[0]) + " and " + f + " < " + p(range[1]) + ")";
            default: return null;
        }
    }
}
