/*
 * Part of the static partial class ORMCommon, this code builds a reflection-based sort-key
 * selector, splits comma-separated strings into typed arrays through a caller-given converter, and
 * supplies small string-to-int, DateTime, decimal and double converters that fit that converter's
 * Func<string, T> shape. Two PropertyInfo predicates decide whether a property is a key and
 * whether it takes part in an update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using GARLAZA;

/// <summary>
/// Mysql公共环境累
/// </summary>
public static partial class ORMCommon
{
    /// <summary>
    /// 排序函数
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sp"></param>
    /// <returns></returns>
    public static Func<T, object> sorting<T>(SortParam sp) {
        // GetProperty with only a name matches the public property exactly, case included.
        PropertyInfo pinfo = typeof(T).GetProperty(sp.Field);

        // A field name that T lacks gives null rather than a selector, so callers must check
        // before sorting.
        if (pinfo == null) { return null; }
        // The PropertyInfo is looked up once and captured, so each call only reads and boxes the
        // value.
        return s => { return pinfo.GetValue(s,null);};
    }
    /// <summary>
    /// 字符串IN
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="value"></param>
    /// <param name="DoConvert"></param>
    /// <returns></returns>
    private static T[] InArray<T>(string value, Func<string, T> DoConvert) {
        // The split does no trimming, so an empty string yields one empty item for the converter.
        // For example, "3,5,8" with an int converter gives {3,5,8}.
        string[] values = value.Split(',');
        T[] retVal = new T[values.Length];

        for (int i = 0; i < values.Length; i++){
            // A converter exception stops the loop and no partial array is returned.
            retVal[i] = DoConvert(values[i]);
        }
        return retVal;
    }

    #region int 
    /// <summary>
    /// Convert.ToInt32 maps a null string to 0, so these nullable forms never return null.
    /// </summary>
    private static int? Fint_null(string o) => Convert.ToInt32(o);

    private static int? Fint_null2(string o) => Convert.ToInt32(o);

    private static int? Fint_null3(string o) => Convert.ToInt32(o);

    private static int? Fint_null4(string o) => Convert.ToInt32(o);

    private static int? Fint_null5(string o) => Convert.ToInt32(o);

    private static int? Fint_null6(string o) => Convert.ToInt32(o);
    #endregion

    #region datetime
    /// <summary>
    /// Parsing follows the current culture, and a null string gives DateTime.MinValue.
    /// </summary>
    private static DateTime Fdatetime(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime2(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime3(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime4(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime5(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime6(string o) => Convert.ToDateTime(o);
    #endregion

    #region decimal
    /// <summary>
    /// A null string becomes 0 rather than null.
    /// </summary>
    private static decimal? Fdecimal_null(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null2(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null3(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null4(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null5(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null6(string o) => Convert.ToDecimal(o);

    #endregion

    #region T

    /// <summary>
    /// T takes no part in the body; each generic form parses exactly like its non-generic namesake.
    /// </summary>
    private static int? Fint_null<T>(string o) => Convert.ToInt32(o);

    private static int? Fint_null2<T>(string o) => Convert.ToInt32(o);

    private static int? Fint_null3<T>(string o) => Convert.ToInt32(o);

    private static DateTime Fdatetime4<T>(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime5<T>(string o) => Convert.ToDateTime(o);

    private static DateTime Fdatetime6<T>(string o) => Convert.ToDateTime(o);

    /// <summary>
    /// The decimal separator is taken from the current culture.
    /// </summary>
    private static double? Fdouble_null<T>(string o) => Convert.ToDouble(o);

    private static double? Fdouble_null2<T>(string o) => Convert.ToDouble(o);

    private static double? Fdouble_null3<T>(string o) => Convert.ToDouble(o);

    private static decimal? Fdecimal_null4<T>(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null5<T>(string o) => Convert.ToDecimal(o);

    private static decimal? Fdecimal_null6<T>(string o) => Convert.ToDecimal(o);
    #endregion
    /// <summary>
    /// 排除主键信息
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="pkNames"></param>
    /// <returns></returns>
    private  static bool Fupdatepk<T>(IList<string> pkNames, PropertyInfo s) where T : IORMModel
    {
        // The match is case-sensitive against the property name.
        return pkNames.Contains(s.Name);
    }

    /// <summary>
    /// 排除主键信息
    /// </summary>
    /// <param name="pkNames"></param>
    /// <param name="updatefields"></param>
    /// <param name="s"></param>
    /// <returns></returns>
    private static bool Fupdate<T>(IList<string> pkNames, String[] updatefields, PropertyInfo s) where T : IORMModel
    {
        // The property must pass IsAllowColumn and then be a key, one of two timestamp columns, or
        // named in updatefields ignoring case. For example, updatefields {"name"} admits property
        // "Name" even though key names must match exactly.
        return ORMCommon.IsAllowColumn(typeof(T), s)
            && ((pkNames.Contains(s.Name)
                    || s.Name.ToUpper() == "LASTMODIFYTIME"
                    || s.Name.ToUpper() == "EB_LASTMODIFY_DATETIME")
                || updatefields.Where(a => a.Equals(s.Name, StringComparison.CurrentCultureIgnoreCase)).Count() > 0);
    }
}
