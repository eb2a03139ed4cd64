/*
 * Hands out database access objects from a process-wide pool guarded by the obj lock, plus a
 * separate capped path that creates unpooled ones. GetDataAccess grows DsPool up to DAPoolQty
 * entries and then reuses one whose LogicOpen is false. QueueDataAccess limits unpooled objects
 * through the DsQueue counter, which only DeQueue lowers. Both paths use the same DAPoolQty limit.
 * dsParams, TransParams and DatetimeObj are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using GARLAZA;

public class DataAccessPool
{
    /// <summary>
    /// Pool size and queue limit. It defaults to 100 when the key is absent, and a non-numeric
    /// value makes Convert.ToInt32 throw inside the static initializer.
    /// </summary>
    private static int DAPoolQty = ConfigurationManager.AppSettings["DAPoolQty"] == null ? 100 : Convert.ToInt32(ConfigurationManager.AppSettings["DAPoolQty"]);

    private static object obj = new object();
    private static List<DataAccess> DsPool = new List<DataAccess>();
    public static int DsQueue = 0;

    public static DataAccess GetDataAccess()
    {
        DataAccess da = null;
        lock (obj)
        {
            da = null;
            // While below the limit, every call creates and adds a fresh entry rather than looking
            // for an idle one, so the pool fills before any reuse happens.
            if (DsPool.Count < DAPoolQty)
            {
                bool groupable = true;
                da = new DataAccess(null, null, null, groupable);
                DsPool.Add(da);
            }
            // Once the pool is full, rescans it until some entry reports LogicOpen false.
            while (da == null)
            {
                da = DsPool.Where(o => o.LogicOpen == false).FirstOrDefault();
            }
            //测试数据库连接
            if (da.DBType == "MYSQL")
            {
                // For MySQL, a trivial query probes the connection. On any failure the connection
                // is closed if it is not already closed, and then reopened.
                try
                {
                    da.GetStringValue("select 0");
                }
                catch
                {
                    if (da.dbcon.State != ConnectionState.Closed)
                    {
                        da.dbcon.Close();
                    }
                    da.dbcon.Open();
                }
            }
            da.SetOpen("tt87651988");
        }
        return da;
    }

    public static DataAccess QueueDataAccess()
    {
        lock (obj)
        {
            DataAccess da = null;
            while (DsQueue >= DAPoolQty)
            {
                // Monitor.Wait releases obj during each 100 ms wait, which lets DeQueue run.
                // DeQueue does not pulse, so a waiter sees the freed slot on its next timeout.
                System.Threading.Monitor.Wait(obj, 100);
            }
            DsQueue += 1;
            // This object is not added to DsPool. Each call needs a matching DeQueue call to
            // release its slot in DsQueue.
            da = new DataAccess(null, null, null, false);
            return da;
        }
    }
    public static void DeQueue()
    {
        lock (obj)
        {
            if (DsQueue > 0)
            {
                DsQueue -= 1;
            }
        }
    }
}
namespace GARLAZA
{
public class dsParams
{
    public string paramsname = string.Empty;
    public object paramsvalue = null;
    public dsParams(string _paramsname, object _paramsvalue)
    {
        paramsname = _paramsname;
        paramsvalue = _paramsvalue;
    }
}
}

public class TransParams
{
    public string sql = string.Empty;
    public List<dsParams> l_dp = new List<dsParams>();

    public bool CheckEffectRow = false;
    public string Errmsg;

    public CommandType cmdtype = CommandType.Text;

    public Action AC = null;
    /// <summary>
    /// 是否位于执行用一个事务中
    /// </summary>
    public bool IsUnderTrans = false;
    public TransParams(string _sql, List<dsParams> _l_dp = null, bool _CheckEffectRow = false, string errmsg = "", CommandType _cmdtype = CommandType.Text)
    {
        sql = _sql;
        // Passing null here replaces the default empty list, leaving l_dp null.
        l_dp = _l_dp;
        CheckEffectRow = _CheckEffectRow;
        Errmsg = errmsg;
        cmdtype = _cmdtype;
    }
}
public class DatetimeObj
{
    public bool ispass;
    public DateTime timeout;
    public int lastday;
    public int malls;
    public DatetimeObj()
    {
        ispass = false;
        timeout = DateTime.MinValue;
        lastday = 0;
        malls = 0;
    }
}
