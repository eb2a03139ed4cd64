/// <summary>
/// 数据连接驱动类型
/// </summary>
public enum eDbtype
{
    SQL,
    OLEDB,
    ODBC,
    MYSQL,
    POLAR
}
