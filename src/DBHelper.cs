/*
 * Routes all SQL work through one DataAccess chosen by a pluggable factory, and builds
 * parameterized insert, update and delete statements from a DBRow's column map.
 * BindGlobalDataAccess installs the factory in DBFunc. On the web it caches one DataAccess per
 * HTTP request in HttpContext.Items, or one per managed thread when there is no HttpContext;
 * otherwise it keeps a single static instance. Each public helper reads the dataaccess property on
 * every call and forwards to it, so the binding decides which connection a call uses. Until
 * BindGlobalDataAccess runs or DBFunc is set, each access creates a new DataAccess, and cached
 * instances are replaced once their dbcon reports Closed.
 */
using GARLAZA;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


using System.Text;
using System.Data;
using System.Web;
public static class DBHelper
{
    /// <summary>
    /// The one instance the WinForm factory hands out; it is replaced when missing or when its
    /// connection is Closed.
    /// </summary>
    private static DataAccess WinFormDataAccess = null;

    //表示是否开户ADO.Net的链接池
    public static bool EnableConnectionPool = NH.GetAppSetting("EnableConnectionPool") == "1";
    /// <summary>
    /// Per-thread cache used by the web factory when HttpContext.Current is null, keyed by the
    /// managed thread id as a string and created on first use inside the lock.
    /// </summary>
    private static Dictionary<string, DataAccess> ThreadDataAccess = null;
    /// <summary>
    /// Guards creation of ThreadDataAccess and every lookup and replacement in it.
    /// </summary>
    private static readonly object ThreadLock = new object();

    
    /// <summary>
    /// Signature of the factory stored in DBFunc.
    /// </summary>
    public delegate DataAccess GetDB();

    /// <summary>
    /// Factory behind dataaccess; null means a fresh DataAccess on every access.
    /// BindGlobalDataAccess sets it, and because it is public a caller can also assign its own.
    /// </summary>
    public static GetDB DBFunc;


    /// <summary>
    /// 获得默认的DataAccess对象，如果在Winform中使用，始终返回同一个DataAccess的实例。一定要在线程访问DataBase前调用 BindGlobalDataAccess
    /// </summary>
    public static DataAccess dataaccess { 
        get {         
            // Unbound, this returns a new DataAccess on every read and passes EnableConnectionPool
            // as the last argument, whereas both bound factories pass false; bound, it returns
            // whatever DBFunc returns.
            return (DBFunc == null)? new DataAccess(null,null,null,EnableConnectionPool): DBFunc();
        }
    }





    
    /// <summary>
    /// 绑定DataAccess（），之后直接使用DBHelper.dataaccess 来访问数据库。在没有设置DataAccess的情况下，相当于默认为调用 new DataAccess() 
    /// </summary>
    public static void BindGlobalDataAccess()
    {


        // The web branch always replaces DBFunc, while the WinForm branch below sets it only when
        // it is still null.
        if (NH.IsWeb)//for Web
        {
            #region DBFuncInWebForm

            /*
             1.如果设置了数据库连接池，则不用考虑链接的释放，因为链接池会保证链接的可重复利用。
             否则（手工管理链接的生命周期），没有设置数据连接池的情况时，----->如果在aspx中访问数据库，则在页面生命周期结束时会调用HttpApplication的EndRequest事件，然后 关闭并释放当前的数据库链接，即可保证数据库连接池中没有释放的连接（很可能随着页面的生命周期一直存在）。
             * 
             ----->如果在非aspx页面中使用DataBase，则可能无法自动关闭和释放当前链接，所以需要绑定一个临时的dataaccess,链接加入到httpapplicatin的items中，以便访问EndRequest时，一并关闭并释放资源。
             [已经验证：如果重新开启新链接时，老链接还存在silent，则会出现数据库连接超过限制的错误]
            
              2 Webservice 中使用HttpContext.Curent需要在 配置文件 中配置asp.net 的兼容模式，详情查看：https://msdn.microsoft.com/en-us/library/ms233768.aspx?f=255&MSPPError=-2147217396 
            */
            DBFunc = () =>
            {
                DataAccess da = null;
                // Without an HttpContext, one DataAccess is kept per managed thread instead of per
                // request.
                if (HttpContext.Current == null)
                {
                    var fakeSession = (System.Threading.Thread.CurrentThread.ManagedThreadId + "");
                    if (!fakeSession.IsEmpty())
                    {
                        // The shared dictionary is created lazily under a lock, so concurrent first
                        // calls from different threads keep each other's entries.
                        lock (ThreadLock)
                        {
                            if (ThreadDataAccess == null)
                            {
                                ThreadDataAccess = new Dictionary<string, DataAccess>();
                            }
                            // Reuses the thread's instance until its connection reports Closed,
                            // then swaps in a new one; for example, two calls on thread 7 get the
                            // same object unless the connection was closed between them.
                            if (!ThreadDataAccess.ContainsKey(fakeSession)||ThreadDataAccess[fakeSession].dbcon.State== ConnectionState.Closed)
                            {
                                ThreadDataAccess[fakeSession] = new DataAccess(null,null,null, false);
                            }
                            // Returned while still holding the lock, so the entry cannot be
                            // swapped between the check and the read.
                            return ThreadDataAccess[fakeSession];
                        }
                    }
                    
                    "当前WebService服务中无法使用上下文对象(HttpContext),请修改配置或使用其他方式访问数据层!".Error();
                }

                // Within one request every call shares the DataAccess stored under the "DS" item
                // key; the first call creates and stores it.
                if (!HttpContext.Current.Items.Contains("DS"))
                {
                    //第一次访问dataaccess，所以创建
                    da = new DataAccess(null,null,null, false);
                    HttpContext.Current.Items.Add("DS", da);
                }
                else
                {
                    da = HttpContext.Current.Items["DS"] as DataAccess;

                    // The replacement is written back to "DS" so later calls in the same request
                    // get the new instance too.
                    if (da.dbcon.State == ConnectionState.Closed) //曾手工关闭过连接。
                    {
                        da = new DataAccess(null, null, null, false);
                        HttpContext.Current.Items["DS"] = da;


                    }

                }
                return da;

            };
            #endregion

        }
        else //for Winform
        {
            #region DBFuncInWinform
            // Keeps any factory already assigned to DBFunc, so calling this again, or after a
            // custom assignment, does not override it.
            if (DBFunc == null)
            {

                DBFunc = () =>
                {
                    // One instance serves every caller in the process and is rebuilt only when
                    // absent or when its connection is Closed.
                    if (WinFormDataAccess == null ||
                    WinFormDataAccess.dbcon.State == ConnectionState.Closed  //用户在之前手工关闭过，则重新清空DataAccess
                    )
                    {
                        WinFormDataAccess = new DataAccess( null,null,null, false);
                    }
                    return WinFormDataAccess;
                };
            }
            #endregion
        }
    }
    /// <summary>
    /// Like each wrapper below, this resolves dataaccess at call time, so which DataAccess runs the
    /// query follows the current binding.
    /// </summary>
    public static string GetStr(string sql, List<dsParams> param = null) { return dataaccess.GetStringValue(sql, param); }
    /// <summary>
    /// 根据传入行数据保存到DB中（使用 Insert into 语句来实现）
    /// </summary>
    /// <param name="row"></param>
    /// <returns></returns>
    public static bool InsertRow(DBRow row)
    {
        // With no table name or no columns this returns false without touching the database.
        if (string.IsNullOrWhiteSpace(row.tableName) || row.Cols.Count == 0) { return false; }

        StringBuilder sb = new StringBuilder("insert into ").Append(row.tableName).Append("(");
        List<dsParams> pars = new List<dsParams>();
        StringBuilder sb_params = new StringBuilder(") values (");
        // Column names and placeholders come from the same key enumeration, so the nth ? binds the
        // nth value in pars.
        foreach (var i in row.Cols.Keys)
        {
            sb.Append(i).Append(",");
            sb_params.Append("?,");
            pars.Add(new dsParams("", row.Cols[i]));
        }
        // Drops the trailing comma of the column list, appends the values part, then drops its
        // trailing comma; each sb.Length is read after the preceding call in the chain. Cols
        // {name:"a", age:3} on table T gives insert into T(name,age) values (?,?).
        sb
            .Remove(sb.Length - 1, 1)
            .Append(sb_params)
            .Remove(sb.Length - 1, 1)
            .Append(")");
        return dataaccess.RunQuery(sb.ToString(), pars);
    }
    /// <summary>
    /// 根据传入行数据更新DB中数据（使用主键来作为条件）
    /// 使用@@前缀作为键，例如 @@id 作为key，则代表用id来做条件更新。
    /// </summary>
    /// <param name="row"></param>
    /// <returns></returns>
    public static bool UpdateRowByID(DBRow row)
    {
        // Same guard as InsertRow: returns false without a query.
        if (string.IsNullOrWhiteSpace(row.tableName) || row.Cols.Count == 0) { return false; }

        StringBuilder sb = new StringBuilder("update ").Append(row.tableName).Append(" set ");
        List<dsParams> pars = new List<dsParams>();
        List<string> pks = new List<string>();
        List<dsParams> pksPars = new List<dsParams>();
        // 参数里面 都是加了@@的
        int i = 0;
        foreach (var c in row.Cols.Keys)
        {
            // A key such as "@@id" becomes the condition id=?, while the bare key "@@" fails the
            // length test and is treated as an ordinary set column.
            if (c.StartsWith("@@") && c.Length > 2)
            {
                pks.Add(c.Substring(2));
                pksPars.Add(new dsParams("", row.Cols[c]));
            }
            else
            {
                pars.Add(new dsParams("", row.Cols[c]));
                sb.Append(c).Append("=?,");
                i++;
            }
        }
        // Needs at least one set column and one key column, otherwise returns false without a
        // query.
        if (i == 0 || pks.Count == 0) { return false; }
        sb.Remove(sb.Length - 1, 1).Append(" where ");
        sb.Append(string.Join(" and ", pks.Select(p => p + "=?").ToArray()));
        // Key values go after the set values to match placeholder order: {name:"a", "@@id":5} on T
        // gives update T set name=? where id=? with parameters "a", 5.
        pars.AddRange(pksPars);
        return dataaccess.RunQuery(sb.ToString(), pars);
    }
    /// <summary>
    /// 根据tableName中的数据，以fieldName字段为条件，将fielvValue为值的那一行全部删除。（只能删除一行，如果不是操作一行，则返回false）
    /// </summary>
    /// <param name="tabName"></param>
    /// <param name="fieldName"></param>
    /// <param name="fieldValue"></param>
    /// <returns></returns>
    public static bool DeleteRowByID(string tabName, string fieldName, object fieldValue)
    {
        // Same guard as GetRowByID, so the GetRowByID call below never returns null here.
        if (string.IsNullOrWhiteSpace(tabName) || string.IsNullOrWhiteSpace(fieldName)) { return false; }
        // Deletes only when exactly one row matches.
        if (GetRowByID(tabName, fieldName, fieldValue).Rows.Count != 1) { return false; }
        StringBuilder sb = new StringBuilder("delete from ").Append(tabName).Append(" where ").Append(fieldName).Append("=?");
        List<dsParams> pars = new List<dsParams>();
        pars.Add(new dsParams("", fieldValue));
        // With DBFunc unset, this delete and the GetRowByID check each get their own new
        // DataAccess.
        return dataaccess.RunQuery(sb.ToString(), pars);
    }

    /// <summary>
    /// 根据tableName中的数据，以fieldName字段为条件，将所有fielvValue为值的那些行读出来（通常只有一行，当然也可能获得多行）
    /// </summary>
    /// <param name="tabName"></param>
    /// <param name="fieldName"></param>
    /// <param name="fieldValue"></param>
    /// <returns></returns>
    public static DataTable GetRowByID(string tabName, string fieldName, object fieldValue)
    {
        // Blank names yield null rather than an empty table.
        if (string.IsNullOrWhiteSpace(tabName) || string.IsNullOrWhiteSpace(fieldName)) { return null; }
        StringBuilder sb = new StringBuilder("select * from ").Append(tabName).Append(" where ").Append(fieldName).Append("=?");
        // The where value is bound to the single ? placeholder instead of being written into the
        // SQL text.
        return dataaccess.GetTable(sb.ToString(), NH.getParam(fieldValue));
    }

    /// <summary>
    /// 根据传入的sql和两个字段名称，获得数据表中的这两个数据列构成的键值对
    /// 若指定的字段名称不存在，将会引发异常
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="keyname"></param>
    /// <param name="valuename"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static Dictionary<string, string> GetKeyValue(string sql, string keyname, string valuename, List<dsParams> list = null)
    {
        return dataaccess.GetKeyValue(sql, keyname, valuename, list);
    }

    /// <summary>
    /// 根据传入的sql和key字段，获得以key列值为JSON键，以JObject为JSON值的 Dictionary<string,JObject> 对象。JObject都包含了表中查询出来的行的所有列的数据值。key列中的值必须都可以相互区分，否则抛出异常。
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="keyname"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static Dictionary<string, JObject> GetKeyRow(string sql, string keyname, List<dsParams> list = null, bool checkSigle = true)
    {
        return dataaccess.GetKeyRow(sql, keyname, list, checkSigle);
    }

    /// <summary>
    /// 使用查询语句的第一行构成的Json对象（如果第一行不存在，则为null）
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static JObject GetJObject(string sql, List<dsParams> list = null)
    {
        return dataaccess.GetJObject(sql, list);
    }



    /// <summary>
    /// 从sql中返回查询结果的第一行，并且转换成实体类T的对象,如果传入的sql返回了多行时异常
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static T GetObj<T>(string sql, List<dsParams> list = null)
    {
        return dataaccess.GetObj<T>(sql, list);
    }

    /// <summary>
    ///  获得Json数组。把查询语句中查询出来的每一行数据构成一个一个的List<JToken>的Json对象
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static JArray GetJArray(string sql, List<dsParams> list = null)
    {
        return dataaccess.GetJArray(sql, list);
    }

    /// <summary>
    /// 把查询语句中查询出来的每一行数据构成一个一个的 T 实体类对象。查询语句必须和实体类对象的每一个字段相互对应，否则会引发异常。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static List<T> GetList<T>(string sql, List<dsParams> list = null)
    {
        return dataaccess.GetList<T>(sql, list);
    }

    /// <summary>
    /// 执行传入的sql，把查询出来的每一行中的内容 组成JOject形式的数据对象，然后体重构成一个List<Jobkect>
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public static List<JObject> GetList(string sql, List<dsParams> list = null)
    {
        return dataaccess.GetList(sql, list);
    }

    /// <summary>
    /// 把查询语句中的第一列数据（忽略之后的所有列）都存入一个字符串类型的List中
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="listParam"></param>
    /// <returns></returns>
    public static List<string> GetOneDimArray(string sql, List<dsParams> listParam = null)
    {
        return dataaccess.GetOneDimArray(sql, listParam);
    }




    /// <summary>
    /// 把查询语句中的每一行都存入一个字符串类型的数组，然后再构成字符串类型的List。
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="listParam"></param>
    /// <returns></returns>
    public static List<string[]> GetTwoDimArray(string sql, List<dsParams> listParam = null)
    {
        return dataaccess.GetTwoDimArray(sql, listParam);
    }


    /// <summary>
    /// 测试查询语句，是否至少返回一行数据
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public static bool HasRecord(string sql, List<dsParams> listParam = null)
    {
        return dataaccess.HasRecord(sql, listParam);
    }
    /// <summary>
    ///  返回第一行第一列的数据的整数值(应用场景：执行结果返回单一不为空的整数（如count,max，min等统计操作），或不要考虑数据库返回为空或只有一行的情况)
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="listParam"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public static int GetInt(string sql, List<dsParams> listParam = null, int? defaultValue = null)
    {
        return dataaccess.GetInt(sql, listParam, defaultValue);

    }
}
