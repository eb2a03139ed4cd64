/*
 * Wraps one ADO.NET connection whose database type and driver type come from constructor arguments
 * or app settings, and offers query, execute and transaction helpers plus builders for
 * dialect-specific SQL fragments. The constructor resolves the connection string, decrypting it
 * when DbEncrypt is 1, opens the connection through DbFactory and runs the license check, whose
 * result sits in the static lcobj shared by all instances and is cached for twelve hours.
 * Statements with parameters pass through AddDbParams, which names them p0, p1, … in list order
 * and, for ORACLE and POLAR, rewrites '?' placeholders to match. The reader-based helpers all go
 * through FillReader, which keeps the latest reader in a field so Dispose can close it, and
 * several methods add their elapsed time to a per-request CostTime item. Dispose or
 * DataAccessClose releases the connection, except in pool mode, where closing only clears
 * LogicOpen and leaves the connection open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Web;
using System.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel;
using Newtonsoft.Json.Linq;
using System.Web.Security;
using Runtime_Library;
using GARLAZA;
using MySql.Data.MySqlClient;
using POLARDB.POLARDBClient;

/// <summary>
/// Holds one open connection per instance; Dbtype, Contype and the last reader belong to the
/// instance, while the license cache lcobj and the Oracle parallel flag IsParalleAble are static
/// and shared by every instance in the process.
/// </summary>
public sealed class DataAccess : IDisposable
{
    /// <summary>
    /// 向客户端返回处理进度
    /// </summary>
    /// <param name="current">当前值</param>
    /// <param name="max"></param>
    public delegate void TransProgress(int current, int max);
    /// <summary>
    /// Raised by TransRunQuery after every 5000th executed statement and once more after the last;
    /// with 12000 statements, handlers see 5000, 10000 and then 12000, each time with 12000 as max.
    /// </summary>
    public event TransProgress ProgressEvent;
    /// <summary>
    /// 商场数量
    /// </summary>
    public static int MallNum
    {
        get
        {
            // Reads the static license cache, so the value is 0 until some instance's constructor
            // has stored a passing license entry.
            return lcobj == null ? 0 : lcobj.malls;
        }
    }

    /// <summary>
    /// 提供数据访问的数据库连接对象
    /// </summary>
    public IDbConnection dbcon;
    /// <summary>
    /// Last reader handed out by FillReader; each call overwrites it, and Dispose closes only the
    /// one stored here.
    /// </summary>
    IDataReader reader;
    /// <summary>
    /// Upper-cased only when it is read from app settings; a value passed to the constructor is
    /// kept as given, and ParseContype and getParameter compare it case-sensitively.
    /// </summary>
    string Contype;//连接驱动类型
    /// <summary>
    /// Compared case-sensitively by every dialect helper against values such as ORACLE, POLAR, SQL
    /// and MYSQL; unknown values make most helpers return an empty string, null or their input
    /// unchanged.
    /// </summary>
    string Dbtype;//数据库类型
    /// <summary>
    /// Provider factory built from Contype; it supplies the connection, the commands and the
    /// adapters, so the rest of the class works only through the IDb interfaces.
    /// </summary>
    DbFactory fc;

    /// <summary>
    /// Logical open flag: it starts true, DataAccessClose sets it false in pool mode, and only
    /// SetOpen with the matching key turns it back on; nothing in this class reads it before
    /// running commands, so callers decide what it means.
    /// </summary>
    public bool LogicOpen
    {
        get { return _LogicOpen; }
    }

    private bool _LogicOpen = true;
    /// <summary>
    /// Resolved once in the constructor from the argument, the plain setting or the decrypted
    /// setting, and used only to create dbcon.
    /// </summary>
    private string ConnectString = "";
    /// <summary>
    /// Set only for MYSQL or MARIADB, to the value of the Database= segment of the connection
    /// string; it stays empty for other types.
    /// </summary>
    private string Uid = "";

    /// <summary>
    /// 创建一个数据访问实例
    /// </summary>
    /// <param name="_Dbtype">数据库类型，使用此参数的值将覆盖config文件中的值</param>
    /// <param name="_Contype">连接驱动类型，使用此参数的值将覆盖config文件中的值</param>
    /// <param name="_ConnectString">数据库连接字符串，使用此参数的值将覆盖config文件中的值</param>
    public DataAccess(
        string _Dbtype = null,
        string _Contype = null,
        string _ConnectString = null,
        bool _IsConnectionPool = false
        )
    {
        try
        {
            // In pool mode DataAccessClose becomes a logical close that leaves dbcon open.
            IsConnectionPool = _IsConnectionPool;

            // A null argument falls back to the DbType app setting; if that setting is missing,
            // ToUpper throws NullReferenceException, which the outer catch wraps as an
            // initialization error.
            Dbtype = _Dbtype ?? ConfigurationManager.AppSettings["DbType"].ToUpper();
            Contype = _Contype ?? ConfigurationManager.AppSettings["DbConnectionType"].ToUpper();

            // Encrypted settings are used only when no explicit connection string is passed; an
            // explicit string is always taken as plain text.
            if (_ConnectString == null && NH.GetAppSetting("DbEncrypt") == "1")
            {
                String str = NH.GetAppSetting("DbConnectionString");
                EX.Error(str.IsEmpty(), "连接字符串为空", "1");
                try
                {
                    DecryptAndEncryptionHelper d = new DecryptAndEncryptionHelper();
                    // Any decryption failure is replaced by an error saying the string must be in
                    // encrypted form, with the original message appended.
                    ConnectString = d.Decrypto(str);
                }
                catch (Exception ex)
                {
                    throw EX.Error("当前连接字符串要求为加密格式,当前加密格式错误:" + ex.Message);
                }
            }
            else
            {
                // Plain path: the explicit argument first, otherwise the DbConnectionString
                // setting exactly as stored.
                ConnectString = _ConnectString ?? ConfigurationManager.AppSettings["DbConnectionString"];
            }

            if (Dbtype == "MYSQL" || Dbtype == "MARIADB")
            {
                // Finds the first ';'-separated segment that starts with database=, ignoring case
                // and surrounding spaces; for Server=h;Database=shop;Uid=u it yields
                // Database=shop, so Uid becomes shop.
                String DatabaseSet = ConnectString.Split(';').FirstOrDefault(p => p.ToLower().Trim().StartsWith("database="));
                EX.Error(string.IsNullOrEmpty(DatabaseSet), "MYSQL连接中没有Database属性！请检查数据库连接");
                Uid = DatabaseSet.Split('=')[1].Trim();
                EX.Error(string.IsNullOrEmpty(Uid), "MYSQL连接中Database属性值不能为空！请检查数据库连接");
            }

            // ParseContype throws for an unknown driver type, so a bad setting fails here before
            // any connection is created; the connection opened just below stays open for the life
            // of the instance.
            fc = new DbFactory(ParseContype(Contype));
            dbcon = fc.GetConnection(ConnectString);
            dbcon.Open();
            // Refreshes the shared static license cache when it is empty or past its twelve-hour
            // timeout; passFlag, days, malls and MallNum all read that cache.
            DsLicense();
        }
        catch (EX se)
        {
            // EX errors are rethrown as they are; every other exception is wrapped with an
            // initialization prefix and keeps only the inner message.
            throw se;
        }
        catch (Exception ex)
        {
            throw new Exception("初始化异常：" + ex.Message);
        }
    }
    public void SetOpen(string key)
    {
        // The logical flag is turned back on only when the key equals the fixed string compared
        // here; any other key leaves it unchanged.
        if (key == "tt87651988")
        {
            _LogicOpen = true;
        }
    }
    /// <summary>
    /// 析构
    /// </summary>
    public void Dispose()
    {
        // Closes the last reader handed out by FillReader before the connection is closed.
        if (reader != null)
        {
            if (reader.IsClosed == false)
            {
                reader.Close();
            }
        }
        DataAccessClose();
        // Dispose is also called from the finalizer; suppressing finalization here stops a second
        // run once disposal has been done explicitly.
        GC.SuppressFinalize(this);
    }

    public string DBType
    {
        get { return Dbtype; }
    }
    public string CONType
    {
        get { return Contype; }
    }
    public string UID
    {
        get { return Uid; }
    }

    /// <summary>
    /// 关闭数据库连接，使用连接池时只做逻辑关闭
    /// </summary>
    public void DataAccessClose()
    {
        // In pool mode the physical connection stays open and only LogicOpen becomes false, so the
        // same instance can be reused after SetOpen.
        if (IsConnectionPool)
        {
            _LogicOpen = false;
        }
        else
        {
            if (dbcon != null)
            {
                if (dbcon.State != ConnectionState.Closed)
                {
                    // A failing Close is swallowed and the connection is disposed instead; dbcon
                    // is disposed on both paths.
                    try
                    {
                        dbcon.Close();
                    }
                    catch
                    {
                        dbcon.Dispose();
                    }
                }
                dbcon.Dispose();
            }
        }
    }

    ~DataAccess()
    {
        // Finalizer falls back to Dispose, which closes the reader and the connection when the
        // object was never disposed explicitly.
        Dispose();
    }
    public DataTable GetTable(string sqlstring, List<dsParams> l_dp = null, DataTable dt = null, CommandType cmdtype = CommandType.Text)
    {
        // Non-parallel overload: it forwards with IsParallel false, so no Oracle hint is ever
        // added.
        return GetTable(sqlstring, false, l_dp, dt, cmdtype);
    }
    /// <summary>
    /// 查询返回一个DataTable
    /// </summary>
    /// <param name="sqlstring">查询语句或存储过程名</param>
    /// <param name="l_dp">用于传递语句参数的参数列表</param>
    /// <returns></returns>
    /// 
    public DataTable GetTable(string sqlstring, bool IsParallel, List<dsParams> l_dp = null, DataTable dt = null, CommandType cmdtype = CommandType.Text)
    {
        // Only for ORACLE, with IsParallel true and an Enterprise server, does CheckParallel wrap
        // the statement in a PARALLEL hint; in every other case the text is left unchanged.
        try
        {
            sqlstring = CheckParallel(sqlstring, IsParallel);

            DataSet dset = GetDataset(sqlstring, l_dp, cmdtype, IsParallel);
            // Without a target table, the first result table is returned, or a new empty table
            // when the statement produced no result set.
            if (dt == null)
            {
                if (dset.Tables.Count > 0)
                {
                    return dset.Tables[0];
                }
                else
                {
                    return new DataTable();
                }
            }
            else
            {
                if (dset.Tables.Count > 0)
                {
                    // With a target table, the first result is merged into it (matching rows by
                    // primary key when dt has one), and dt itself is returned even when nothing
                    // came back.
                    dt.Merge(dset.Tables[0]);
                }
                return dt;
            }
        }
        catch (Exception ex)
        {
            // The message carries the SQL text after CheckParallel, so a hinted query shows its
            // wrapper; because GetDataset's own error already begins with the SQL text, that text
            // appears twice.
            throw new Exception("SQL : " + sqlstring + " | " + ExPrompt(ex, sqlstring));
        }
    }

    /// <summary>
    /// 查询返回一个DataSet
    /// </summary>
    /// <param name="sqlstring">查询语句或存储过程名</param>
    /// <param name="l_dp">用于传递语句参数的参数列表</param>
    /// <param name="cmdtype">标识SQL语句类型</param>
    /// <returns></returns>
    public DataSet GetDataset(string sqlstring, List<dsParams> l_dp = null, CommandType cmdtype = CommandType.Text, bool IsParallel = false)
    {
        // Start time for the CalCostTime call in finally, so failed calls are timed as well.
        DateTime inHereAt = DateTime.Now;
        try
        {
            DataSet dset = new DataSet();
            using (IDbCommand cmd = fc.GetCommand())
            {
                // Every GetDataset call gets a 1000-second timeout, and callers cannot change it.
                cmd.CommandTimeout = 1000;
                cmd.CommandText = sqlstring;
                cmd.Connection = dbcon;
                cmd.CommandType = cmdtype;
                if (l_dp != null)
                {
                    // AddDbParams runs after CommandText is set, so it can rewrite '?'
                    // placeholders for Oracle and Polar.
                    AddDbParams(l_dp, cmd);
                }

                IDbDataAdapter adapter = fc.GetAdapter();
                adapter.SelectCommand = cmd;
                // Fill uses the already open dbcon, and each result set of the command becomes one
                // table in dset.
                adapter.Fill(dset);

                // Column names in every table are upper-cased, so callers must read columns in
                // upper case however the query spells them; for example, select id as Code gives a
                // column named CODE.
                if (dset != null && dset.Tables.Count > 0)
                {
                    for (int i = 0; i < dset.Tables.Count; i++)
                        for (int j = 0; j < dset.Tables[i].Columns.Count; j++)
                            dset.Tables[i].Columns[j].ColumnName = dset.Tables[i].Columns[j].ColumnName.ToUpper();
                }
            }
            return dset;
        }
        catch (Exception ex)
        {
            throw new Exception("SQL : " + sqlstring + " | " + ExPrompt(ex, sqlstring));
        }
        finally
        {
            CalCostTime(inHereAt, DateTime.Now);
        }
    }

    /// <summary>
    /// 在一个事务中执行SQL语句列表
    /// 若执行失败，则抛出System.Exception异常
    /// </summary>
    /// <param name="l_sql">包含SQL语句的列表</param>
    /// <param name="cmdtype">标识SQL类型</param>
    /// <returns></returns>
    public bool TransRunQuery(List<String> l_sql, CommandType cmdtype = CommandType.Text)
    {
        try
        {
            // Builds one TransParams per statement, with the given command type and otherwise
            // fixed arguments, and runs them through the overload below.
            List<TransParams> l_tp = new List<TransParams>();
            foreach (var s in l_sql)
            {
                l_tp.Add(new TransParams(s, null, false, "", cmdtype));
            }
            return TransRunQuery(l_tp, cmdtype);
        }
        catch (Exception ex)
        {
            // Any failure, including the user-facing exception built by the inner overload, is
            // rewrapped as a plain Exception that carries only ExPrompt's text, which is the
            // message.
            throw new Exception(ExPrompt(ex));
        }
    }

    /// <summary>
    /// Runs every statement on one reused IDbCommand inside one transaction, then the pre-commit
    /// callbacks, then Commit, then the post-commit callbacks; each TransParams supplies its own
    /// command type.
    /// </summary>
    public bool TransRunQuery(List<TransParams> l_tp, CommandType cmdtype = CommandType.Text)
    {
        // BeginTransaction needs dbcon to be open; the using block disposes the transaction even
        // when it was neither committed nor rolled back.
        using (IDbTransaction trans = dbcon.BeginTransaction())
        {
            // errorMsg holds the current statement's text and errorMsg_Show its user message, so
            // the catch block can report which statement failed.
            String errorMsg = "", errorMsg_Show = "";
            DateTime inHereAt = DateTime.Now;
            try
            {
                //创建IDbCommand对象，使用Create方法时，若没有与dbcon相关联，则需要关联连个对象
                using (IDbCommand cmd = fc.GetCommand())
                {
                    cmd.Connection = dbcon;
                    //把事务与command相关联
                    cmd.Transaction = trans;
                    int countSucc = 0;
                    foreach (TransParams tps in l_tp)
                    {
                        cmd.CommandType = tps.cmdtype;
                        // Parameters are cleared for each statement because the command object is
                        // reused; without this, the previous statement's values would be bound
                        // again.
                        cmd.Parameters.Clear();
                        cmd.CommandText = tps.sql;
                        if (tps.l_dp != null)
                        {
                            this.AddDbParams(tps.l_dp, cmd);
                        }
                        // Recorded before execution, so a failing ExecuteNonQuery is reported with
                        // this statement's text and message.
                        errorMsg_Show = tps.Errmsg;
                        errorMsg = cmd.CommandText;
                        int effectRow = cmd.ExecuteNonQuery();
                        // With CheckEffectRow set, a statement that changes no rows aborts the
                        // whole transaction; this catches updates whose WHERE no longer matches,
                        // using the item's Errmsg or a default refresh prompt.
                        if (tps.CheckEffectRow)
                        {
                            if (effectRow == 0)
                                throw StaticClass.DsFriendlyMsg(
                                    new Exception("没有影响任何行 SQL:" + errorMsg),
                                    String.IsNullOrEmpty(errorMsg_Show) ? "数据更新未生效,请刷新数据后重试" : errorMsg_Show);
                        }

                        countSucc++;
                        // Progress is reported only at multiples of 5000, so lists shorter than
                        // that raise the event only once, after the loop.
                        if (countSucc % 5000 == 0)
                            if (ProgressEvent != null)
                                ProgressEvent(countSucc, l_tp.Count);
                    }
                    // Cleared after the loop so that errors from callbacks or Commit are not
                    // labelled with the last statement's SQL.
                    errorMsg = "";
                    if (ProgressEvent != null)
                        ProgressEvent(countSucc, l_tp.Count);
//保存之前先执行事务内部的回调方法。失败则直接抛出异常。
l_tp.Where(o => o.IsUnderTrans && o.AC != null).ToList().ForEach(o => { 
    try { o.AC();}
    catch (Exception es) { throw new Exception("运行外部事务逻辑时异常，对应方法：" + o.AC.Method.Name + ",具体原因：" + es.Message); }
});
                    trans.Commit();
//保存之后再执行保存之后的回调方法，执行异常则直接抛出异常
l_tp.Where(o => !o.IsUnderTrans && o.AC != null).ToList().ForEach(o => {
    try{o.AC();}
    catch (Exception es) { throw new Exception("运行外部附加逻辑时异常，对应方法：" + o.AC.Method.Name + ",具体原因：" + es.Message); }                
});
                    return true;
                }
            }
            catch (Exception ex)
            {
                //回滚事务
                if (trans.Connection != null)
                {
                    // Rollback is attempted only while the transaction still reports a connection
                    // that is open.
                    if (trans.Connection.State == ConnectionState.Open)
                        trans.Rollback();
                }

                // The technical message gets the failing SQL appended while errorMsg is still set;
                // the user message falls back to a concurrent-edit prompt when the item had none
                // of its own.
                throw StaticClass.DsFriendlyMsg(new Exception(ex.Message + errorMsg.IfNotEmpty(" SQL:" + errorMsg)),
                    String.IsNullOrEmpty(errorMsg_Show) ? "数据已在其它操作员处编辑，请刷新数据后重试" : errorMsg_Show);
            }
            finally
            {
                CalCostTime(inHereAt, DateTime.Now);
            }
        }
    }

    /// <summary>
    /// 根据sql语句，返回一个数据集
    /// 如果sqlstring是一个返回结果集的复合sql，若无特殊需要，请直接参见格式，使select出来的列名与数据库中的列名相同。
    /// </summary>
    /// <param name="sqlstring">查询语句</param>
    /// <returns></returns>
    public IDataReader FillReader(string sqlstring, List<dsParams> l_dp = null)
    {
        // Passes timeout 0, which FillReader treats as "keep the provider default".
        return FillReader(sqlstring, l_dp, 0);
    }

    /// <summary>
    /// 根据sql语句，返回一个数据集
    /// 如果sqlstring是一个返回结果集的复合sql，若无特殊需要，请直接参见格式，使select出来的列名与数据库中的列名相同。
    /// </summary>
    /// <param name="sqlstring">查询语句</param>
    /// <returns></returns>
    public IDataReader FillReader(string sqlstring, List<dsParams> l_dp, int TimeOut)
    {
        try
        {
            // The command is disposed when the using block ends, but the reader it produced stays
            // open; the caller owns the reader and must dispose it, which every helper in this
            // class does with using.
            using (System.Data.IDbCommand cmd = fc.GetCommand())
            {
                // CommandType is never set here, so the provider default applies (Text for the
                // standard ADO.NET providers).
                cmd.CommandText = sqlstring;
                cmd.Connection = dbcon;
                if (TimeOut > 0)
                {
                    cmd.CommandTimeout = TimeOut;
                }

                if (l_dp != null)
                {
                    AddDbParams(l_dp, cmd);
                }
                // Stored in the field as well as returned, so Dispose can close it if the caller
                // does not.
                reader = cmd.ExecuteReader();
            }
            return reader;
        }
        catch (Exception ex)
        {
            throw new Exception("SQL : " + sqlstring + " | " + ExPrompt(ex, sqlstring));
        }
    }

    /// <summary>
    /// get a list(row is a dict)
    /// </summary>
    /// <param name="sqlstring"></param>
    /// <param name="l_dp"></param>
    /// <param name="FillerNull"></param>
    /// <param name="Process"></param>
    /// <returns></returns>
    public List<Dictionary<string, object>> GetDynamicList(string sqlstring, List<dsParams> l_dp = null, bool FillerNull = false,
        Func<Dictionary<string, object>, Dictionary<string, object>> Process = null)
    {
        // Reads every row into a dictionary keyed by GetUpName, and Process may replace each row's
        // dictionary before it is added; timing is recorded only on success, since there is no
        // finally.
        DateTime inHereAt = DateTime.Now;
        using (IDataReader dr = FillReader(sqlstring, l_dp))
        {
            List<Dictionary<string, object>> response = new List<Dictionary<string, object>>();
            Dictionary<string, object> dr_obj;
            // FillerNull true leaves DBNull columns out of the row dictionary, so a missing key
            // means NULL; false keeps them with DBNull.Value as the value.
            if (FillerNull)
            {
                while (dr.Read())
                {
                    dr_obj = new Dictionary<string, object>();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        if (dr[i] is DBNull) continue;
                        // Dictionary.Add throws if two columns give the same name, such as a join
                        // that selects ID from two tables.
                        dr_obj.Add(dr.GetUpName(i), dr[i]);
                    }
                    // Process receives the filled row, and its return value is what gets stored,
                    // so returning null adds a null entry.
                    if (Process != null) dr_obj = Process(dr_obj);
                    response.Add(dr_obj);
                }
            }
            else
            {
                while (dr.Read())
                {
                    dr_obj = new Dictionary<string, object>();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        dr_obj.Add(dr.GetUpName(i), dr[i]);
                    }
                    if (Process != null) dr_obj = Process(dr_obj);
                    response.Add(dr_obj);
                }
            }
            CalCostTime(inHereAt, DateTime.Now);
            return response;
        }
    }

    /// <summary>
    /// 执行无返回的存储过程
    /// </summary>
    /// <param name="sqlstring"></param>
    /// <param name="l_dp"></param>
    /// <param name="cmdtype"></param>
    /// <returns></returns>
    public bool RunQuery(string sqlstring, List<dsParams> l_dp = null, CommandType cmdtype = CommandType.Text)
    {
        // Start time for CalCostTime in finally; both the split-batch path and the single-command
        // path are timed.
        DateTime inHereAt = DateTime.Now;
        try
        {
            using (IDbCommand cmd = fc.GetCommand())
            {
                cmd.Connection = dbcon;
                cmd.CommandType = cmdtype;
                string curDbType = Dbtype;
                // For SQL Server, batches separated by a line break followed by GO run one at a
                // time, because GO is not a T-SQL statement; all batches share one parameter
                // collection.
                if (curDbType == "SQL")//去掉带go的执行
                {
                    if (l_dp != null)
                    {
                        // Parameters are added before any CommandText is assigned, so getSqlStr
                        // sees empty text; for SQL this changes nothing, because that dialect is
                        // never rewritten.
                        AddDbParams(l_dp, cmd);
                    }
                    // Splits on CRLF, optional whitespace and "go", ignoring case; for example, a
                    // create statement, CRLF, GO, CRLF, an insert statement becomes two batches.
                    string[] results = Regex.Split(sqlstring.Trim(), "\r\n\\s*go", RegexOptions.IgnoreCase);
                    foreach (string result in results)
                    {
                        // Skips fragments that are empty or a single character after trimming,
                        // such as the piece left after a trailing GO.
                        if (result.Trim().Length > 1 && result.Trim() != "\r\n")
                        {
                            cmd.CommandText = result;
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    // Other databases run the whole text as one command, with AddDbParams called
                    // after the text is set so Oracle and Polar placeholders get rewritten.
                    cmd.CommandText = sqlstring;
                    if (l_dp != null)
                    {
                        AddDbParams(l_dp, cmd);
                    }
                    cmd.ExecuteNonQuery();
                }
                // Returns true on success; every failure throws, so the result is never false.
                return true;
            }
        }
        catch (Exception ex)
        {
            throw new Exception("SQL : " + sqlstring + " | " + ExPrompt(ex, sqlstring));
        }
        finally
        {
            CalCostTime(inHereAt, DateTime.Now);
        }
    }

    /// <summary>
    /// 在一个事务中执行带go分隔的SQL脚本
    /// </summary>
    /// <param name="sql"></param>
    public static void ExecuteSqlWithGoUseTran(string sql)
    {
        // Opens its own SqlConnection from the DbConnectionString setting, independent of any
        // instance and of DbEncrypt or DbType, and runs all GO-separated batches in one
        // transaction.
        using (SqlConnection conn = new SqlConnection(ConfigurationManager.AppSettings["DbConnectionString"]))
        {
            conn.Open();
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = conn;
            SqlTransaction trans = conn.BeginTransaction();
            cmd.Transaction = trans;
            try
            {
                // Uses the same GO split and the same fragment filter as RunQuery's SQL path.
                string[] results = Regex.Split(sql.Trim(), "\r\n\\s*go", RegexOptions.IgnoreCase);
                foreach (string result in results)
                {
                    if (result.Trim().Length > 1 && result.Trim() != "\r\n")
                    {
                        cmd.CommandText = result;
                        cmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
            catch (SqlException ex)
            {
                // Only a SqlException triggers Rollback and is rewrapped with its message alone;
                // other exceptions propagate, and the uncommitted transaction ends when the
                // connection is closed.
                trans.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                conn.Close();
            }
        }
    }

    /// <summary>
    /// 查询返回一个 “string” 类型的结果
    /// </summary>
    /// <param name="sqlstring"></param>
    /// <param name="l_dp"></param>
    /// <param name="cmdtype"></param>
    /// <returns></returns>
    public string GetStringValue(string sqlstring, List<dsParams> l_dp = null, CommandType cmdtype = CommandType.Text)
    {
        // Start time for CalCostTime in finally.
        DateTime inHereAt = DateTime.Now;
        try
        {
            using (IDbCommand cmd = fc.GetCommand())
            {
                cmd.CommandText = sqlstring;
                cmd.Connection = dbcon;
                cmd.CommandType = cmdtype;
                if (l_dp != null)
                    AddDbParams(l_dp, cmd);

                // ExecuteScalar returns the first column of the first row; no row gives null,
                // which comes back as an empty string, while a NULL column gives DBNull, whose
                // ToString is also empty.
                object result = cmd.ExecuteScalar();
                if (Object.Equals(result, null))
                {
                    return "";
                }
                return result.ToString();
            }
        }
        catch (Exception ex)
        {
            throw new Exception("SQL : " + sqlstring + " | " + ExPrompt(ex, sqlstring));
        }
        finally
        {
            CalCostTime(inHereAt, DateTime.Now);
        }
    }

    /// <summary>
    /// 将参数数组添加到数据库命令对象中
    /// </summary>
    /// <param name="l_dp"></param>
    /// <param name="cmd"></param>
    private void AddDbParams(List<dsParams> l_dp, IDbCommand cmd)
    {
        // Does nothing for a null or empty list, leaving CommandText untouched.
        if (l_dp != null && l_dp.Count > 0)
        {
            // Placeholders are rewritten once, before the parameters are added, so the i-th '?'
            // pairs with the i-th list entry.
            cmd.CommandText = getSqlStr(cmd.CommandText);
            for (int i = 0; i < l_dp.Count; i++)
            {
                IDataParameter param = getParameter(l_dp[i]);
                // The supplied paramsname is overwritten with p0, p1, … in list order; for Oracle
                // and Polar this matches the :pN names getSqlStr writes, and OleDb and Odbc bind
                // '?' by position, so order is what counts.
                param.ParameterName = "p" + i;
                cmd.Parameters.Add(param);
            }
        }
    }

    /// <summary>
    /// 根据参数类型返回一个可用的参数对象
    /// </summary>
    /// <param name="param"></param>
    /// <returns></returns>
    private IDbDataParameter getParameter(dsParams param)
    {
        // Picks the provider-specific parameter class from DBType, then from Contype; database
        // types without their own case get Odbc, MySql or OleDb parameters according to the driver
        // type.
        IDbDataParameter response = null;
        switch (DBType)
        {
            case "ORACLE": if (Contype == "ODBC") response = new OdbcParameter(param.paramsname, param.paramsvalue); else response = new OleDbParameter(param.paramsname, param.paramsvalue); break;
            case "MYSQL": response = new MySqlParameter(param.paramsname, param.paramsvalue); break;
            case "POLAR": response = new POLARDBParameter(param.paramsname, param.paramsvalue); break;
            default: if (Contype == "ODBC") response = new OdbcParameter(param.paramsname, param.paramsvalue); else if (Contype == "MYSQL") response = new MySqlParameter(param.paramsname, param.paramsvalue); else response = new OleDbParameter(param.paramsname, param.paramsvalue); break;
        }

        // A value set by the constructor is applied again as it is, except that DateTime.MinValue
        // for SQL is raised to the lowest value SQL Server's datetime accepts; null becomes
        // DBNull.Value, so the provider sends SQL NULL.
        if (response.Value != null)
        {
            if (response.DbType == DbType.DateTime && DBType == "SQL" && (DateTime)response.Value == DateTime.MinValue) response.Value = new DateTime(1753, 1, 1);
            else response.Value = param.paramsvalue;
        }
        else response.Value = DBNull.Value;
        return response;
    }

    /// <summary>
    /// 对SQL查询语句进行处理，替换参数占位符?
    /// </summary>
    /// <param name="sqlStr"></param>
    /// <returns></returns>
    private string getSqlStr(string sqlStr)
    {
        // For ORACLE and POLAR, replaces each '?' with :p0, :p1, …; every pass searches again from
        // the start, which works because the '?' just replaced is gone. For example, a=? and b=?
        // becomes a=:p0 and b=:p1. Other types return the text unchanged.
        int n = 0;
        for (int i = sqlStr.IndexOf('?'); i >= 0; i = sqlStr.IndexOf('?'))
        {
            switch (DBType)
            {
                case "ORACLE":
                case "POLAR":
                    // The third part is null when '?' is the last character, so Format writes
                    // nothing after the placeholder.
                    sqlStr = String.Format("{0}:p{1}{2}", sqlStr.Substring(0, i), n, i >= sqlStr.Length - 1 ? null : sqlStr.Substring(i + 1));
                    break;
                case "MYSQL":
                case "SQL":
                    return sqlStr;
                default:
                    return sqlStr;
            }
            n++;
        }
        return sqlStr;
    }

    private String CheckParallel(String sql, Boolean IsParallel)
    {
        // Only the GetTable overload with IsParallel true reaches this path, and it applies only
        // to ORACLE, not to POLAR.
        if (IsParallel)
        {
            if (Dbtype.ToUpper() == "ORACLE")
            {
                // The Enterprise check runs once per process: the static field caches 'true', or
                // the empty string GetStringValue returns when no row matches, and only null
                // triggers a new query.
                if (IsParalleAble == null)
                {
                    IsParalleAble = GetStringValue("select 'true' from v$version where banner like '%Enterprise%'");
                }

                if (IsParalleAble == "true")
                {
                    // The derived table is aliased PARALLEL__RESULT so that the hint can name it.
                    sql = "select /*+ PARALLEL(PARALLEL__RESULT) */ * from (" + sql + ") PARALLEL__RESULT";
                }
            }
        }

        return sql;
    }

    /// <summary>
    /// 计算耗时
    /// </summary>
    /// <param name="start"></param>
    /// <param name="end"></param>
    public static void CalCostTime(DateTime start, DateTime end)
    {
        // Adds the elapsed time to HttpContext.Items["CostTime"], which lives for one request, so
        // all timed calls in that request add up; outside a web request nothing is recorded.
        if (NH.IsWeb && HttpContext.Current != null)
        {
            TimeSpan time;
            if (HttpContext.Current.Items.Contains("CostTime"))
            {
                time = (TimeSpan)HttpContext.Current.Items["CostTime"] + (end - start);
            }
            else
            {
                time = end - start;
            }
            HttpContext.Current.Items["CostTime"] = time;
        }
    }

    /// <summary>
    /// 解析参数类型
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    private DbType GetDbType(object obj)
    {
        // Maps by the runtime type name; any type not listed, such as Boolean or Guid, maps to
        // String.
        string type = obj.GetType().Name;
        if (type == "DateTime")
        {
            return DbType.DateTime;
        }
        else if (type == "Int32")
        {
            return DbType.Int32;
        }
        else if (type == "Int64")
        {
            return DbType.Int64;
        }
        else if (type == "Double")
        {
            return DbType.Double;
        }
        else if (type == "Decimal")
        {
            return DbType.Decimal;
        }
        else if (type == "String")
        {
            return DbType.String;
        }
        else
        {
            return DbType.String;
        }
    }

    /// <summary>
    /// Exact, case-sensitive match; a lower-case driver type passed to the constructor (which is
    /// not upper-cased there) ends in the error branch.
    /// </summary>
    public eDbtype ParseContype(string type)
    {
        if (type == "SQL")
        {
            return eDbtype.SQL;
        }
        else if (type == "OLEDB")
        {
            return eDbtype.OLEDB;
        }
        else if (type == "ODBC")
        {
            return eDbtype.ODBC;
        }
        else if (type == "MYSQL")
        {
            return eDbtype.MYSQL;
        }
        else if (type == "POLAR")
        {
            return eDbtype.POLAR;
        }
        else
        {
            throw new Exception("数据连接驱动类型不正确：" + type);
        }
    }

    /// <summary>
    /// 查询返回一个数据集的结构(该方法的返回值一定与原问查询语句返回的结构一致)
    /// </summary>
    /// <param name="sqlstring"></param>
    /// <returns></returns>
    public DataTable GetTableClone(string sqlstring)
    {
        // Wraps the query so that at most one row is fetched for ORACLE, POLAR and SQL; for other
        // types the query runs unchanged, and all rows are read before being cleared.
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            sqlstring = "select * from (" + sqlstring + ") where rownum = 1";
        else if (Dbtype == "SQL")
            sqlstring = "select top 1 * from (" + sqlstring + ") TMPTABLE_T";
        // GetTable upper-cases the column names, so the clone carries upper-case names.
        DataTable dt = GetTable(sqlstring);
        // Clear removes the rows but keeps the columns and their types, leaving an empty table
        // with the query's schema.
        dt.Clear();
        return dt;
    }
	/// <summary>
	/// Turns a text value into a SQL literal: null or empty gives null, a value without '.' or ','
	/// that DateTime.TryParse accepts becomes a dialect date expression, and anything else becomes
	/// a quoted string.
	/// </summary>
	public string parse(string data)
    {
        if (!string.IsNullOrEmpty(data))
        {
            data = data.Trim();
            // Text containing '.' or ',' skips date detection, so a decimal such as 3.5 stays a
            // quoted string instead of being tried as a date.
            if ((data.IndexOf(".") < 0) && (data.IndexOf(",") < 0))
            {
                DateTime dt = DateTime.MinValue;
                if (DateTime.TryParse(data, out dt))
                {
                    if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
                    {
                        return "to_date('" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "','yyyy-MM-dd hh24:mi:ss')";
                    }
                    else if (Dbtype == "SQL")
                    {
                        return "CONVERT(varchar(20),'" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "',20)";
                    }
                    else if (Dbtype == "H2")
                    {
                        return "PARSEDATETIME('" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "','yyyy-MM-dd HH:mm:ss')";
                    }
                    else if (Dbtype == "MYSQL")
                    {
                        return "date_format('" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "', '%Y-%m-%d %T')";
                    }
                }

            }
            // Single quotes are replaced by the typographic ’ instead of being doubled, so stored
            // text differs from the input wherever it had an apostrophe; this is also the fallback
            // for dates when Dbtype has no date branch here, as with MARIADB.
            return "'" + data.Replace("'", "’") + "'";
        }
        else
        {
            return "null";
        }
    }
    public string parsetext(string data)
    {
        // Always quotes, with no date detection and no null handling; a null argument makes
        // Replace throw NullReferenceException.
        return "'" + data.Replace("'", "’") + "'";
    }
    public bool CheckDateString(string as_date)
    {
        // Accepts only yyyy-MM-dd: ten characters, dashes at positions 4 and 7, and a round trip
        // through Convert.ToDateTime that gives back the same text, so an impossible day or a
        // single-digit month fails.
        as_date = as_date.Trim();
        if (as_date.Length != 10) return false;
        if (as_date.Substring(4, 1) != "-" || as_date.Substring(7, 1) != "-") return false;

        try
        {
            // Parsing uses the current culture, and a conversion error counts as invalid instead
            // of being thrown.
            if (Convert.ToDateTime(as_date).ToString("yyyy-MM-dd") != as_date) return false;
        }
        catch (Exception ex)
        {
            return false;
        }
        return true;
    }
    public bool IsNum(string str)
    {
        // Allows one leading minus, at most one '.', and otherwise only characters that
        // char.IsNumber accepts; empty text and a lone '-' pass because nothing rejects them,
        // while 1.2.3 fails at the second dot.
        str = str.Trim();
        int n_num = 0;
        for (int i = 0; i < str.Length; i++)
        {
            if (i == 0 && str.Substring(i, 1) == "-")
            {
                //如果第一位为负，则检查通过
            }
            else if (str.Substring(i, 1) == "." && n_num == 0)
            {
                //如果有小数点存在，再保证只有一个小数点
                n_num = n_num + 1;
            }
            else if (!char.IsNumber(str, i))
                return false;
        }
        return true;
    }
    public string parseNumber(string data)
    {
        // Validated text is embedded directly into a dialect cast; for MYSQL it is quoted and
        // converted, for unknown types it is returned as is, and invalid text throws.
        bool b = IsNum(data);
        if (b)
        {
            if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
            {
                return "to_number(" + data + ")";
            }
            else if (Dbtype == "SQL")
            {
                return "cast(" + data + " as decimal(19,6))";
            }
            else if (Dbtype == "MYSQL")
            {
                return "convert('" + data + "',decimal(19,6))";
            }
            else return data;
        }
        else
        {
            throw new Exception("输入有误，无法转化为一个有效的数值类型值");
        }
    }
    public string toChar(string filed)
    {
        // Only ORACLE and POLAR get to_char; other types return the expression unchanged.
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            return "to_char(" + filed + ")";
        }
        else return filed;
    }
    public string parseDate(string filed)
    {
        // Quotes inside the expression become ’ before it is wrapped; the result truncates to the
        // date part, and for SQL style 23 yields yyyy-mm-dd text.
        if (!string.IsNullOrEmpty(filed)) filed = filed.Replace("'", "’");

        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            return "trunc(" + filed + ")";
        }
        else if (Dbtype == "SQL")
        {
            return "CONVERT(varchar(20),CONVERT(varchar(100), " + filed + ", 23), 20)";
        }
        else if (Dbtype == "MYSQL")
        {
            return "DATE_FORMAT(" + filed + ",'%Y-%m-%d')";
        }
        else return filed;
    }
    public string parseTime(string data)
    {
        // Trim runs before the emptiness check, so the argument must not be null; the result
        // formats the expression as hh:mm:ss text in each dialect.
        data = data.Trim();
        if (!string.IsNullOrEmpty(data)) data = data.Replace("'", "’");

        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            return "to_char(" + data + ",'hh24:mi:ss')";
        }
        else if (Dbtype == "SQL")
        {
            return "convert(varchar(8)," + data + ",24)";
        }
        else if (Dbtype == "H2")
        {
            return "FORMATDATETIME(" + data + ",'HH:mm:ss')";
        }
        else if (Dbtype == "MYSQL")
        {
            return "DATE_FORMAT(" + data + ",'%T')";
        }

        else return data;
    }

    /// <summary>
    /// DataGrid控件分页的SQL字符串处理
    /// </summary>
    /// <param name="pageindex">当前页索引</param>
    /// <param name="pagesize">每页显示记录数</param>
    /// <param name="sqlstr">SQL语句</param>
    /// <param name="idname">SQL语句中行索引的列名，对带orber by的SQL语句进行处理时传入该参数</param>
    /// <returns></returns>
    public string datapagerSql(int pageindex, int pagesize, string sqlstr, string idname = null)
    {
        // The input is returned unchanged when it is empty, when pageindex or pagesize is not
        // positive, or when Dbtype has no paging branch.
        string sql = "";
        if (!string.IsNullOrEmpty(sqlstr))
        {
            //ORACLE
            if (NH.IsIn(Dbtype, "ORACLE", "POLAR") && pageindex > 0 && pagesize > 0)
            {
                // Page numbers start at 1: page 3 with size 20 keeps rownum r from 41 to 60 (r <=
                // 60 and r > 40), and the extra column R appears in the result.
                sql = @"select * from (select rownum r, ZZZZ.* from (" + sqlstr + ") ZZZZ) where r <= " +
                  (pageindex * pagesize).ToString() + " and r > " + ((pageindex - 1) * pagesize).ToString();
            }
            //SQL2000
            else if (Dbtype == "SQL" && pageindex > 0 && pagesize > 0)
            {
                // SQL Server refuses ORDER BY in a derived table without TOP, so TOP 100 PERCENT
                // is inserted after the first "select" found in the first 20 characters; the test
                // for " order by " is case-sensitive.
                if (sqlstr.Contains(" order by ") && !sqlstr.Contains("TOP 100 PERCENT"))
                {
                    sqlstr = sqlstr.Insert(sqlstr.IndexOf("select", 0, 20, StringComparison.OrdinalIgnoreCase) + 6, " TOP 100 PERCENT ");
                }
                if (!string.IsNullOrEmpty(idname))
                {
                    // With idname, rows are numbered by that column; page 3 with size 20 keeps
                    // ROWNUM_tmp from 41 to 60.
                    sql = @"select TMPTABLE2.* from (select TMPTABLE1.*,ROW_NUMBER() OVER(ORDER BY TMPTABLE1." + idname + ") ROWNUM_tmp from (" + sqlstr + " ) TMPTABLE1) TMPTABLE2 " +
                        "where TMPTABLE2.ROWNUM_tmp between " + ((pageindex - 1) * pagesize + 1).ToString() + " and " + (pageindex * pagesize).ToString();
                }
                else
                {
                    // Without idname, a constant column tmpt gives ROW_NUMBER something to order
                    // by; both tmpt and ROWNUM_tmp appear among the page's columns.
                    sql = @"select TMPTABLE2.* from (select TMPTABLE1.*,ROW_NUMBER() OVER(ORDER BY TMPTABLE1.tmpt) ROWNUM_tmp from ( select TMPTABLE_T.*,'1' tmpt from (" + sqlstr + ")TMPTABLE_T ) TMPTABLE1) TMPTABLE2 " +
                        "where TMPTABLE2.ROWNUM_tmp between " + ((pageindex - 1) * pagesize + 1).ToString() + " and " + (pageindex * pagesize).ToString();
                }
            }
            //MYSQL
            else if (Dbtype == "MYSQL" && pageindex > 0 && pagesize > 0)
            {
                // LIMIT takes an offset and a count: page 3 with size 20 gives LIMIT 40,20.
                sql = @"select * from (" + sqlstr + ") _tmysqltemp_tb LIMIT " + ((pageindex - 1) * pagesize).ToString() + "," + pagesize.ToString();
            }
        }
        return sql == "" ? sqlstr : sql;
    }
    public string AppendStringInSql()
    {
        // Returns the string concatenation operator with surrounding spaces, or an empty string
        // for MYSQL and other types, which have no such operator here.
        StringBuilder sb = new StringBuilder();
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            sb.Append(" || ");
        }
        else if (Dbtype == "SQL")
        {
            sb.Append(" + ");
        }
        return sb.ToString();
    }

    public DateTime IsDateless1753(DateTime value)
    {
        // Raises any date before year 1753 to the floor SQL Server datetime accepts, for SQL and
        // MYSQL only; other types pass through unchanged.
        if (Dbtype == "SQL" || Dbtype == "MYSQL")
        {
            if (value.Year < 1753)
            {
                value = Convert.ToDateTime("1753-01-01");
            }
        }
        return value;
    }
    public string IsDate(string value, string format)
    {
        // Builds a dialect date-conversion expression around value; ORACLE and POLAR use format,
        // SQL and MYSQL ignore it, and any other type gives an empty string.
        StringBuilder sb = new StringBuilder();
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            sb.Append(" to_date('" + EscapeLiteral(value) + "','" + EscapeLiteral(format) + "') ");
        }
        else if (Dbtype == "SQL")
        {
            // Convert.ToDateTime throws on text it cannot parse, and dates before year 1753 are
            // replaced by the floor literal.
            if (Convert.ToDateTime(value).Year < 1753)
            {
                sb.Append(" CONVERT(datetime,'1753-01-01',20) ");
            }
            else
            {
                sb.Append(" CONVERT(datetime,'" + EscapeLiteral(value) + "',20) ");
            }
        }
        else if (Dbtype == "MYSQL")
        {
            if (Convert.ToDateTime(value).Year < 1753)
            {
                sb.Append(" CONVERT('1753-01-01', datetime) ");
            }
            else
            {
                sb.Append(" CONVERT('" + EscapeLiteral(value) + "', datetime) ");
            }
        }
        return sb.ToString();
    }

    private static string EscapeLiteral(string text)
    {
        // Doubles single quotes so the text stays one SQL string literal; null passes through as
        // null.
        return text == null ? null : text.Replace("'", "''");
    }
    /// <summary>
    /// 获取转换字典的键值
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="keyname"></param>
    /// <param name="valuename"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public Dictionary<string, string> GetKeyValue(string sql, string keyname, string valuename, List<dsParams> list = null)
    {
        // Maps the keyname column to the valuename column as strings; rows with a NULL key are
        // skipped, a repeated key keeps the last row's value, and a NULL value becomes an empty
        // string.
        using (IDataReader dr = FillReader(sql, list))
        {
            Dictionary<string, string> resultDict = new Dictionary<string, string>();
            while (dr.Read())
            {
                if (!(dr[keyname] is DBNull))
                    resultDict[dr[keyname].ToString()] = Convert.ToString(dr[valuename]);
            }
            return resultDict;
        }
    }
    /// <summary>
    /// 要求key值为单值。返回一个字典，键值为表头，值为json对象，
    /// 该方法进行了字符串大小写兼容，改为小写来操作。
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="keyname"></param>
    /// <returns></returns>
    public Dictionary<string, JObject> GetKeyRow(string sql, string keyname, List<dsParams> list = null, bool checkSigle = true)
    {
        // Builds a dictionary from the key column's text to a JObject of the whole row; rows with
        // a NULL key are skipped.
        using (IDataReader dr = FillReader(sql, list))
        {
            Dictionary<string, JObject> resultTableKeyDict = new Dictionary<string, JObject>();

            while (dr.Read())
            {
                if (!(dr[keyname] is DBNull))
                {
                    JObject eachRowObj = new JObject();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // Each row becomes a JObject keyed by GetUpName and holding every column,
                        // including the key column itself.
                        eachRowObj[dr.GetUpName(i)] = new JValue(dr[i]);
                    }

                    // On a repeated key, EX.Error receives checkSigle as its condition; either way
                    // the later row is not added, so the first row for a key is the one kept.
                    if (resultTableKeyDict.ContainsKey(dr[keyname].ToString()))
                    {
                        EX.Error(checkSigle, "键[" + dr[keyname] + "]已存在！");
                    }
                    else
                    {
                        resultTableKeyDict.Add(dr[keyname].ToString(), eachRowObj);
                    }
                }
            }

            return resultTableKeyDict;
        }
    }

    /// <summary>
    /// Groups rows into JArrays by the key column's text, keeping reader order within each group;
    /// rows with a NULL key are skipped, and keyname comes first here, unlike in GetKeyRow.
    /// </summary>
    public Dictionary<string, JArray> GetKeyGroup(string keyname, string sql, List<dsParams> list = null)
    {
        Dictionary<string, JArray> GroupDict = new Dictionary<string, JArray>();
        using (IDataReader dr = FillReader(sql, list))
        {
            List<string> drColumnNameLower = new List<string>();
            for (int i = 0; i < dr.FieldCount; i++)
            {
                drColumnNameLower.Add(dr.GetUpName(i));
            }

            // keyname is checked against the GetUpName form of the column names before any row is
            // read, so it must be given in that form.
            EX.Error(!drColumnNameLower.Contains(keyname), "当前分组查询的键字段不存在");

            while (dr.Read())
            {
                if (!(dr[keyname] is DBNull))
                {
                    string jkey = dr[keyname].ToString();
                    if (!GroupDict.ContainsKey(jkey))
                    {
                        GroupDict[jkey] = new JArray();
                    }
                    JObject eachRowObj = new JObject();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        eachRowObj[dr.GetUpName(i)] = new JValue(dr[i]);
                    }

                    GroupDict[jkey].Add(eachRowObj);
                }
            }
        }

        return GroupDict;
    }

    /// <summary>
    /// 向前端返回json对象，例如代替以下方法：
    /// NH.getPARMS_INFO
    /// DataAccess.getDBSum
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="list"></param>
    /// <returns></returns>
    public JObject GetJObject(string sql, List<dsParams> list = null)
    {
        // Returns the first row as a JObject, or null when the query returns no rows; later rows
        // are ignored.
        using (IDataReader dr = FillReader(sql, list))
        {
            JObject dsObj = null;
            if (dr.Read())
            {
                dsObj = new JObject();
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    dsObj[dr.GetUpName(j)] = new JValue(dr[j]);
                }
            }

            return dsObj;
        }
    }

    /// <summary>
    /// 适用于实体类型的对象，该对象类型只包含简单属性，不包含复杂属性和集合属性。
    /// 注意，如果数据库存储字段为日期型，那么实体类中实体字段类型一定要能接受日期
    /// 否则潜在转换为类型错误。
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public T GetObj<T>(string sql, List<dsParams> list = null)
    {
        // The instance is created before the query runs, but when no row comes back default(T) is
        // returned instead, which is null for classes.
        T tObj = System.Activator.CreateInstance<T>();

        using (IDataReader dr = FillReader(sql, list))
        {
            Type objTp = typeof(T);
            if (dr.Read())
            {
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    // The property lookup uses the GetUpName text exactly, and Type.GetProperty is
                    // case-sensitive, so a property is filled only when its name matches that
                    // form; columns without a match are ignored.
                    PropertyInfo p = objTp.GetProperty(dr.GetUpName(j));
                    if (p != null)
                    {
                        // NULL columns leave the property at its initial value; other values go
                        // through Convert.ChangeType to the property's type, unwrapping
                        // Nullable<T>, so a decimal column can fill an int? property, but an
                        // incompatible value throws.
                        if (!(dr[j] is DBNull)) p.SetValue(tObj, Convert.ChangeType(dr[j], Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType), null);
                    }
                }

                return tObj;
            }
            return default(T);
        }
    }

    public JArray GetJArray(string sql, List<dsParams> list = null)
    {
        // Every row becomes a JObject in the array; an empty result gives an empty array, not
        // null.
        using (IDataReader dr = FillReader(sql, list))
        {
            JArray dsList = new JArray();
            while (dr.Read())
            {
                JObject keyword = new JObject();
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    keyword[dr.GetUpName(j)] = new JValue(dr.GetValue(j));
                }
                dsList.Add(keyword);
            }

            return dsList;
        }
    }

    public List<T> GetList<T>(string sql, List<dsParams> list = null)
    {
        // Same mapping as GetObj applied to every row, each on a new instance; an empty result
        // gives an empty list.
        Type objTp = typeof(T);
        using (IDataReader dr = FillReader(sql, list))
        {
            List<T> reslist = new List<T>();
            while (dr.Read())
            {
                T tObj = System.Activator.CreateInstance<T>();
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    PropertyInfo p = objTp.GetProperty(dr.GetUpName(j));
                    if (p != null)
                    {
                        if (!(dr[j] is DBNull)) p.SetValue(tObj, Convert.ChangeType(dr[j], Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType), null);
                    }
                }
                reslist.Add(tObj);
            }

            return reslist;
        }
    }

    public List<JObject> GetList(string sql, List<dsParams> list = null)
    {
        // Same row-to-JObject mapping as GetJArray, returned as a List; an empty result gives an
        // empty list.
        using (IDataReader dr = FillReader(sql, list))
        {
            List<JObject> jList = new List<JObject>();
            while (dr.Read())
            {
                JObject keyword = new JObject();
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    keyword[dr.GetUpName(j)] = new JValue(dr.GetValue(j));
                }
                jList.Add(keyword);
            }

            return jList;
        }
    }

    /// <summary>
    /// 只返回前端的一个单列一维数组
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="listParam"></param>
    /// <returns></returns>
    public List<string> GetOneDimArray(string sql, List<dsParams> listParam = null)
    {
        // Takes the first column of every row, converted with str(); further columns are ignored.
        using (IDataReader dr = FillReader(sql, listParam))
        {
            List<string> retArr = new List<string>();
            while (dr.Read())
            {
                retArr.Add(dr[0].str());
            }
            return retArr;
        }
    }

    /// <summary>
    /// 将前端返回二维数组
    /// </summary>
    /// <param name="sql"></param>
    /// <param name="listParam"></param>
    /// <returns></returns>
    public List<string[]> GetTwoDimArray(string sql, List<dsParams> listParam = null)
    {
        // Each row becomes a string array sized to the column count, with every value converted
        // through str().
        using (IDataReader dr = FillReader(sql, listParam))
        {
            List<string[]> retArr = new List<string[]>();
            while (dr.Read())
            {
                string[] retInfo = new string[dr.FieldCount];
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    retInfo[i] = dr[i].str();
                }
                retArr.Add(retInfo);
            }
            return retArr;
        }
    }

    /// <summary>
    /// 是否存在记录
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public bool HasRecord(string sql, List<dsParams> listParam = null)
    {
        // True when at least one row comes back; only the first row is read before the reader is
        // disposed.
        using (IDataReader dr = FillReader(sql, listParam))
        {
            return dr.Read();
        }
    }

    /// <summary>
    /// 前端返回int 的简化方法
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public int GetInt(string sql, List<dsParams> listParam = null, int? defaultValue = null)
    {
        // With defaultValue set, an empty result or a non-numeric first column returns it; without
        // it, each of these cases throws its own message.
        using (IDataReader dr = FillReader(sql, listParam))
        {
            if (dr.Read())
            {
                // A SQL NULL arrives as DBNull rather than null, so a NULL column goes through the
                // TryParse branch, where DBNull's empty text fails and the default or the
                // non-numeric error applies.
                if (dr[0] == null)
                {
                    if (defaultValue.HasValue) return defaultValue.Value;
                    else throw new Exception("返回结果为空！");
                }
                else
                {
                    int rt = 0;
                    // int.TryParse works on the text form: a decimal column that renders as 3.00
                    // fails, as does any value outside the Int32 range.
                    if (!int.TryParse(dr[0].ToString(), out rt))
                    {
                        if (defaultValue.HasValue) return defaultValue.Value;
                        else throw new Exception("转换数字失败,返回结果为非数字！");
                    }
                    return rt;
                }
            }
            else
            {
                if (defaultValue.HasValue) return defaultValue.Value;
                else throw new Exception("无返回结果,无法转换为数字！");
            }
        }
    }

    /// <summary>
    /// 转换null值的通用方法（Oracle为nvl，SqlServer为isnull，MySql为ifnull）
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public string IsNull(string text)
    {
        // Wraps text in the dialect's null-replacement function with 0 as the fallback; other
        // types give an empty string, not the text.
        StringBuilder sb = new StringBuilder();
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            sb.Append("nvl(" + text + ",0)");
        }
        else if (Dbtype == "SQL")
        {
            sb.Append("isnull(" + text + ",0)");
        }
        else if (Dbtype == "MYSQL")
        {
            sb.Append("ifnull(" + text + ",0)");
        }
        return sb.ToString();
    }

    public string IsNull()
    {
        // Returns only the function name, so callers supply their own arguments and fallback;
        // other types give an empty string.
        StringBuilder sb = new StringBuilder();
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            sb.Append("nvl");
        }
        else if (Dbtype == "SQL")
        {
            sb.Append("isnull");
        }
        else if (Dbtype == "MYSQL")
        {
            sb.Append("ifnull");
        }
        return sb.ToString();
    }
    public string AppendStringInSql(string[] data)
    {
        // Joins expressions with || for ORACLE and POLAR or with + for SQL, and as CONCAT(a,b,…)
        // for MYSQL; other types give an empty string.
        StringBuilder sb = new StringBuilder();
        if (Dbtype != "MYSQL")
        {
            foreach (string strData in data)
            {
                if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
                {
                    sb.Append((sb.Length == 0 ? "" : " || ") + strData);
                }
                else if (Dbtype == "SQL")
                {
                    sb.Append((sb.Length == 0 ? "" : " + ") + strData);
                }
            }
        }
        else
        {
            sb.Append("CONCAT(");
            foreach (string strData in data)
            {
                sb.Append((strData) + ",");
            }
            // Removes the trailing comma after the last element: ['a','b'] builds CONCAT(a,b, and
            // ends as CONCAT(a,b).
            if (sb.Length > 6) sb.Length = sb.Length - 1;
            sb.Append(")");
        }
        return sb.ToString();
    }

    public string ParseGetdate()
    {
        // Current-time expression of each dialect; other types give null.
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            return "sysdate";
        }
        else if (Dbtype == "SQL")
        {
            return "getdate()";
        }
        else if (Dbtype == "MYSQL")
        {
            return "now()";
        }
        else return null;
    }


    /// <summary>
    /// 根据月获取当月最后一天的时间
    /// </summary>
    /// <param name="month"></param>
    /// <returns></returns>
    public string MonthLastDay(DateTime month)
    {
        // Returns a scalar subquery yielding the month's last day as text; only ORACLE, POLAR and
        // SQL are covered, and other types give null.
        if (NH.IsIn(Dbtype, "ORACLE", "POLAR"))
        {
            // parse turns the DateTime's text into a to_date expression, and last_day moves it to
            // the end of the month.
            return "(select to_char(last_day(" + parse(month.ToString()) + "), 'yyyy-mm-dd') from dual)";
        }
        else if (Dbtype == "SQL")
        {
            // DATEDIFF from day 0 counts whole months; adding one and DATEADD give the first day
            // of the next month, and subtracting 3 ms lands on the previous month's last instant
            // before conversion to a date; the DateTime is embedded through its current-culture
            // text.
            return "(select CONVERT(date,(Select dateadd(ms,-3,DATEADD(mm, DATEDIFF(m,0,'" + month + "')+1, 0))),111))";
        }
        else
            return null;

    }

    public string ExPrompt(Exception ex, string sql = null)
    {
        // Returns only the exception's message, so error texts built with it contain the provider
        // message without stack trace or inner exceptions.
        return ex.Message;
    }
    /// <summary>
    /// Static license cache shared by every instance: set by DsLicense with ispass and a
    /// twelve-hour timeout, and also written by checklicense while a key is being checked.
    /// </summary>
    static DatetimeObj lcobj = null;

    String GetHeaderValue(string name, string ns = "http://tempuri.org")
    {
        // Reads a string SOAP header from the current WCF incoming message; it returns null when
        // the header is absent or when any exception is thrown, including when there is no
        // OperationContext.
        try
        {
            MessageHeaders messageHeaders = OperationContext.Current.IncomingMessageHeaders;
            int index = messageHeaders.FindHeader(name, ns);
            if (index > -1)
                return messageHeaders.GetHeader<String>(index);
            else return null;
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// 校验许可，校验结果在内存中缓存12小时
    /// </summary>
    /// <returns></returns>
    bool DsLicense()
    {
        // Three states: no cache runs the check, a cache whose timeout is still ahead returns true
        // at once, and an expired cache runs the check again; on success a fresh entry is stored,
        // on failure any old entry is left in place and false is returned.
        if (lcobj == null)
        {
            bool succ = false;
            int res_days = 0;
            string res_msg = string.Empty;
            int res_mall = 0;
            // succ decides License_Key's result only when the LicenseKey setting is empty, and in
            // that case the result is false.
            if (License_Key(succ, ref res_days, ref res_msg, ref res_mall))
            {
                lcobj = new DatetimeObj();
                lcobj.ispass = true;
                // Expires twelve hours after this check; until then, no instance repeats it.
                lcobj.timeout = DateTime.Now.AddHours(12);
                // res_days and res_mall come from the entry that checklicense stored for the
                // passing key.
                lcobj.lastday = res_days;
                lcobj.malls = res_mall;
                return true;
            }
            else
            {
                return false;
            }
        }
        else if (lcobj.timeout > DateTime.Now)
        {
            return true;
        }
        else
        {
            bool succ = false;
            int res_days = 0;
            string res_msg = string.Empty;
            int res_mall = 0;
            if (License_Key(succ, ref res_days, ref res_msg, ref res_mall))
            {
                lcobj = new DatetimeObj();
                lcobj.ispass = true;
                lcobj.timeout = DateTime.Now.AddHours(12);
                lcobj.lastday = res_days;
                lcobj.malls = res_mall;
                return true;
            }
            else
            {
                return false;
            }
        }
    }
    /// <summary>
    /// Tries each comma-separated key from the LicenseKey setting until one passes; day, msg and
    /// mall end up from the last key tried, and the result is that key's flag, or the incoming
    /// value when the setting is empty.
    /// </summary>
    bool License_Key(bool trueOrFalse, ref int day, ref string msg, ref int mall)
    {
        try
        {
            string license = ConfigurationManager.AppSettings["LicenseKey"];
            if (!string.IsNullOrEmpty(license))
            {
                string[] a = license.Split(',');
                foreach (var ss in a)
                {
                    LicenseResult lr = checklicense(ss);
                    trueOrFalse = lr.flag;
                    // days and malls read the static cache, which checklicense has just replaced
                    // if this key passed; after a failed key they show whatever entry was there
                    // before.
                    day = days;
                    msg = lr.msg;
                    mall = malls;
                    if (lr.flag)
                    {
                        break;
                    }
                }
            }
            return trueOrFalse;
        }
        catch (Exception es)
        {
            throw new Exception(es.Message);
        }
    }

    /// <summary>
    /// A key is 32 hex characters followed by encrypted text; the prefix must equal the lower-case
    /// MD5 of the CPU ID and the network card MAC joined by '|', and the rest decrypts with
    /// LicenseBase.getkey() to an expiry date and a mall count separated by '|'.
    /// </summary>
    private static LicenseResult checklicense(string licensestr)
    {
        LicenseResult rs = new LicenseResult()
        {
            flag = true,
            msg = ""
        };
        try
        {
            string key1 = licensestr.Substring(0, 32);
            HardInfoClass mg2 = new HardInfoClass();
            string HardCode = mg2.GetCpuID();           //获取CPU序列号
            string NetCode = mg2.GetNetCardMAC();       //获取网卡MAC地址

            // HashPasswordForStoringInConfigFile returns upper-case hex, hence ToLower before the
            // comparison with the key's prefix.
            string key2 = FormsAuthentication.HashPasswordForStoringInConfigFile(HardCode + "|" + NetCode, "MD5").ToLower();
            if (key1 != key2)//防止恶意修改机器码
            {
                rs.flag = false;
                rs.msg = "服务器注册信息不匹配";
                return rs;
            }
            LicenseBase licencebase = new LicenseBase();
            string[] unkey = AESEncryption.AESDecrypt(licensestr.Substring(32), licencebase.getkey()).Split('|');//解密数据
            // Counts whole days left: an expiry 10 days and 5 hours ahead gives 10 and passes,
            // while one 20 hours ahead gives 0 and counts as expired.
            TimeSpan s = Convert.ToDateTime(unkey[0]) - DateTime.Now;
            int day = s.Days;
            if (day > 0)
            {
                // On success the static cache is replaced by an entry holding only the days left
                // and the mall count; DsLicense then replaces it again with ispass and the timeout
                // set.
                lcobj = new DatetimeObj();
                lcobj.lastday = day;
                lcobj.malls = Convert.ToInt32(unkey[1]);
                return rs;
            }
            else
            {

                rs.flag = false;
                rs.msg = "注册信息已过期，请联系供应商";

            }
        }
        catch (Exception es)
        {
            // Any exception, such as a key shorter than 32 characters, a decryption error or an
            // unparseable date, becomes a failed result carrying the exception message.
            rs.flag = false;
            rs.msg = es.Message;
        }
        return rs;
    }
    /// <summary>
    /// Static cache of the Oracle Enterprise check made by CheckParallel; null means "not yet
    /// queried".
    /// </summary>
    static string IsParalleAble = null;

    /// <summary>
    /// Set once by the constructor; it decides whether DataAccessClose closes the connection or
    /// only clears LogicOpen.
    /// </summary>
    Boolean IsConnectionPool = false;
    
    public bool passFlag
    {//是否通过
        get
        {
            // True only when a cache entry exists with ispass set; the timeout is not consulted,
            // so an expired entry still reads as passed until a constructor refreshes it.
            if (lcobj == null || lcobj.ispass == false)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
    public int days
    {
        get
        {
            // Days left from the cached license entry, or 0 when there is none.
            return lcobj == null ? 0 : lcobj.lastday;
        }
    }
    public int malls
    {
        get
        {
            // Mall count from the cached license entry, or 0 when there is none; it returns the
            // same value as the static MallNum.
            return lcobj == null ? 0 : lcobj.malls;
        }
    }

}
