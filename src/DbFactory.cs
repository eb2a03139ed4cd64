/*
 * Creates provider-specific ADO.NET objects behind the System.Data interfaces for one chosen
 * database type: SQL Server, OLE DB, ODBC, MySQL or POLARDB. The type is fixed at construction.
 * Every factory method branches on it with the same if-chain, so connection, command, adapter and
 * parameter come from the same provider. Any other eDbtype value makes each method throw a plain
 * Exception whose message includes the type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Security.Cryptography;
using System.Management;
using MySql.Data;
using MySql.Data.MySqlClient;
using POLARDB;
using POLARDB.POLARDBClient;

/// <summary>
/// 数据适配器或工厂
/// </summary>
public class DbFactory
{
    /// <summary>
    /// Selected provider. The constructor sets it once and every factory method reads it.
    /// </summary>
    private eDbtype e_Dbtype;

    /// <summary>
    /// 构造函数，主需实例化某一种类型的DbFactory实例、然后调用对应的实例方法来获取对象即可
    /// </summary>
    /// <param name="_Dbtype">数据适配器类型</param>
    public DbFactory(eDbtype _Dbtype)
    {
        e_Dbtype = _Dbtype;
    }

    /// <summary>
    /// 获取连接对象
    /// </summary>
    /// <param name="ConnectString"></param>
    /// <returns></returns>
    public IDbConnection GetConnection(string ConnectString)
    {
        // Returns a connection built from ConnectString that has not been opened; the caller opens
        // and disposes it.
        if (e_Dbtype == eDbtype.SQL)
        {
            return new SqlConnection(ConnectString);
        }
        else if (e_Dbtype == eDbtype.OLEDB)
        {
            return new OleDbConnection(ConnectString);
        }
        else if (e_Dbtype == eDbtype.ODBC)
        {
            return new OdbcConnection(ConnectString);
        }
        else if (e_Dbtype == eDbtype.MYSQL)
        {
            return new MySqlConnection(ConnectString);
        }
        else if (e_Dbtype == eDbtype.POLAR)
        {
            return new POLARDBConnection(ConnectString);
        }
        else
        {
            // Reached only for an eDbtype value outside the five handled above. The other three
            // methods throw the same way.
            throw new Exception("创建数据库连接失败，类型：" + e_Dbtype);
        }
    }

    /// <summary>
    /// 获取命令对象
    /// </summary>
    /// <returns></returns>
    public IDbCommand GetCommand()
    {
        // Returns an empty command with no connection or text. The caller sets Connection,
        // CommandText and CommandType before executing.
        if (e_Dbtype == eDbtype.SQL)
        {
            return new SqlCommand();
        }
        else if (e_Dbtype == eDbtype.OLEDB)
        {
            return new OleDbCommand();
        }
        else if (e_Dbtype == eDbtype.ODBC)
        {
            return new OdbcCommand();
        }
        else if (e_Dbtype == eDbtype.MYSQL)
        {
            return new MySqlCommand();
        }
        else if (e_Dbtype == eDbtype.POLAR)
        {
            return new POLARDBCommand();
        }
        else
        {
            throw new Exception("创建命令对象失败，类型：" + e_Dbtype);
        }
    }

    /// <summary>
    /// 获取数据查询集
    /// </summary>
    /// <returns></returns>
    public IDbDataAdapter GetAdapter()
    {
        // The adapter has no commands yet, so SelectCommand must be assigned before Fill can run.
        if (e_Dbtype == eDbtype.SQL)
        {
            return new SqlDataAdapter();
        }
        else if (e_Dbtype == eDbtype.OLEDB)
        {
            return new OleDbDataAdapter();
        }
        else if (e_Dbtype == eDbtype.ODBC)
        {
            return new OdbcDataAdapter();
        }
        else if (e_Dbtype == eDbtype.MYSQL)
        {
            return new MySqlDataAdapter();
        }
        else if (e_Dbtype == eDbtype.POLAR)
        {
            return new POLARDBDataAdapter();
        }
        else
        {
            throw new Exception("创建查询缓冲器，类型：" + e_Dbtype);
        }
    }

    /// <summary>
    /// 获取数据参数
    /// </summary>
    /// <returns></returns>
    public IDbDataParameter GetParameter()
    {
        // Returns a parameter with no name and no value. OLE DB and ODBC bind ? placeholders by
        // position, so for those providers the order in which parameters are added is what
        // matters.
        if (e_Dbtype == eDbtype.SQL)
        {
            return new SqlParameter();
        }
        else if (e_Dbtype == eDbtype.OLEDB)
        {
            return new OleDbParameter();
        }
        else if (e_Dbtype == eDbtype.ODBC)
        {
            return new OdbcParameter();
        }
        else if (e_Dbtype == eDbtype.MYSQL)
        {
            return new MySqlParameter();
        }
        else if (e_Dbtype == eDbtype.POLAR)
        {
            return new POLARDBParameter();
        }
        else
        {
            throw new Exception("创建数据参数对象，类型：" + e_Dbtype);
        }
    }
}
