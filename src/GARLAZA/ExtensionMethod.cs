/*
 * Adds extension helpers for strings, enums, booleans, JSON tokens, sequences and data readers.
 * Blank-string handling is built on IsEmpty (null, empty or whitespace), which IfEmpty, IfNotEmpty
 * and SubstringEx all rely on. The two Error extensions forward to EX.Error, so "msg".Error()
 * throws an EX.
 */
namespace GARLAZA
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;

    public static class ExtensionMethod
    {
        /// <summary>
        /// Read once when the class is first used; a later change to the DbType setting has no
        /// effect until the process restarts.
        /// </summary>
        private static readonly bool isPoar = NH.GetAppSetting("DbType") == "POLAR";

        /// <summary>
        /// Column names are uppercased only when DbType is "POLAR"; otherwise the reader's name is
        /// returned unchanged.
        /// </summary>
        public static string GetUpName(this IDataReader read, int i)
        {
            string name = read.GetName(i);
            if (isPoar && name != null)
            {
                name = name.ToUpper();
            }
            return name;
        }

        public static string SubstringEx(this string str, int startIndex, int length)
        {
            string text = str.IfEmpty("");
            int num = text.Length - startIndex;
            // Returns at most length characters from startIndex: "abcdef" with (2, 3) gives "cde",
            // and with (2, 10) gives "cdef". Null or whitespace-only input counts as "".
            return (num > length) ? text.Substring(startIndex, length) : text.Substring(startIndex, num);
        }

        public static string GetStr(this Enum t)
        {
            // Defined values use their member name. Combined flags fall back to the "F" format,
            // "A, B", with spaces removed to give "A,B". An unnamed zero, which formats as "0",
            // returns "".
            string text = Enum.GetName(t.GetType(), t) ?? Enum.Format(t.GetType(), t, "F").Replace(" ", "");
            if (text.Equals("0"))
            {
                return "";
            }
            return text;
        }

        public static bool IsEmpty(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        public static string IfEmpty(this string str, string defaultString)
        {
            if (str.IsEmpty())
            {
                return defaultString;
            }
            return str;
        }

        public static void IfEmpty(this string str, Action func)
        {
            if (str.IsEmpty())
            {
                func();
            }
        }

        /// <summary>
        /// Returns defaultString when str is not blank and returns str itself when it is blank.
        /// </summary>
        public static string IfNotEmpty(this string str, string defaultString)
        {
            if (!str.IsEmpty())
            {
                return defaultString;
            }
            return str;
        }

        public static string IfNotEmpty(this string str, Action<string> func)
        {
            if (!str.IsEmpty())
            {
                func(str);
            }
            return str;
        }

        public static string IfNotEmpty(this string str, Func<string, string> func)
        {
            if (!str.IsEmpty())
            {
                return func(str);
            }
            return str;
        }

        /// <summary>
        /// With un set, value is inverted and falseString is replaced by "": (false, "x", "y",
        /// true) gives "x", and (true, "x", "y", true) gives "".
        /// </summary>
        public static string TrueString(this bool value, string str, string falseString = "", bool un = false)
        {
            if (un)
                return TrueString(!value, str, "", false);
            else if (value)
                return str;
            else
                return falseString;
        }

        public static string GetString(this JToken obj)
        {
            if (obj == null)
                return "";
            else if (obj.Type == JTokenType.Object || obj.Type == JTokenType.Array)
            {
                // Only "\r\n" pairs are removed from the indented JSON text; indentation spaces
                // remain.
                return obj.ToString().Replace("\r\n", "");
            }
            else
            {
                return obj.ToString();
            }
        }

        public static string ContactStr<T>(this IEnumerable<T> list, Func<T, string> func, string contactStr)
        {
            if (list == null) return "";
            string[] array = list.Select(func).ToArray();
            // A null sequence yields "" and a null separator joins with no separator.
            return string.Join(contactStr ?? "", array);
        }

        public static string ContactStr(this IEnumerable<string> list, string contactStr)
        {
            if (list == null) return "";
            return string.Join(contactStr ?? "", list.ToArray());
        }

        /// <summary>
        /// Throws an EX only when value is true; false returns null.
        /// </summary>
        public static EX Error(this bool value, string msg, string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            return EX.Error(value, msg, errcode, exStr, nickname, group, showErrorInfo);
        }

        public static EX Error(this string msg, string errcode = "1", string exStr = null, string nickname = null, string group = null, bool showErrorInfo = true)
        {
            return EX.Error(msg, errcode, exStr, nickname, group, showErrorInfo);
        }
    }
}
