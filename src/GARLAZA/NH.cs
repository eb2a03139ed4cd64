/*
 * Static helpers shared by the data layer. They cover blank checks over strings, JSON tokens,
 * objects and DataTables, and positional SQL parameter building. They also build paging SQL for
 * MySQL, Oracle/Polar or a TOP/OFFSET dialect, chosen from the current DataAccess DBType. Further
 * helpers join file paths under the application base directory, download files, read whole files
 * and encode short IDs in base 62. Each isNull overload is the negation of the matching notNull;
 * str builds on notNull and IsIn on NotIn. DecimalTo62 and DecimalFrom62 share the keys alphabet.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// NuHelper 额外NuHelper没涉及的功能，为了表暴露Helper类的实现逻辑
/// </summary>
namespace GARLAZA
{
    public static class NH
    {

        private static bool? isWeb = null;
        public static bool IsWeb
        {
            get
            {
                // Computed once and cached. It is true when the configuration file in use is
                // web.config in the application base directory.
                if (!isWeb.HasValue)
                    isWeb = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile.Equals(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "web.config");
                return isWeb.Value;
            }
        }

        /// <summary>
        /// Builds num comma-separated placeholders; for example, 3 gives "?,?,?". Zero or a
        /// negative num gives an empty string.
        /// </summary>
        public static string _pstr(int num)
        {
            if (num > 0)
            {
                StringBuilder sb = new StringBuilder("?", 1 + (num - 1));
                //直接Append到StringBuilder上，性能最好
                RunMultTimes(num - 1, () => sb.Append(",?"));
                return sb.ToString();
            }
            return "";
        }



        /// <summary>
        /// 指定第二参数，一次性执行func多少次
        /// </summary>
        /// <param name="count"></param>
        /// <param name="func"></param>
        public static void RunMultTimes(int count, Action func)
        {
            // A count of zero or less runs func no times.
            for (var i = 0; i < count; i++)
            {
                func();
            }
        }

        public static string RepeatString(string str, int n, string join = null)
        {
            // Fills a char array with n back-to-back copies of str. BlockCopy counts in bytes,
            // hence the sizeof(char) factors. For example, ("ab", 3) gives "ababab".
            var buffer = str.ToCharArray();
            var output = new char[buffer.Length * n];
            for (int i = 0; i < n; i++)
                Buffer.BlockCopy(buffer, 0, output, i * buffer.Length * sizeof(char), buffer.Length * sizeof(char));
            // When join is given, the result comes from String.Join instead; for example, ("ab",
            // 3, "-") gives "ab-ab-ab".
            if (join != null)
                return String.Join(join, Enumerable.Repeat(str, n));
            else
                return new String(output);
        }


        /// <summary>
        /// 是否仅由数字和字母组成
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Boolean IsSimpleStr(this string str)
        {
            // The + quantifier makes an empty string fail. Only ASCII letters and digits pass, and
            // a null str makes Regex.IsMatch throw.
            return Regex.IsMatch(str, @"^[0-9a-zA-Z]+$");
        }
        /// <summary>
        /// 整理方法的入参，将多种类型的入参类型强制整理为统一的传递参数给方法--命名时，实际上实多个值
        /// </summary>
        /// <param name="value">支持任意个数，任意嵌套数组</param>
        /// <returns></returns>
        public static List<dsParams> getParam(params object[] value)
        {
            // Every entry gets an empty name, so only its position in the list tells entries
            // apart.
            List<dsParams> l_dp = new List<dsParams>();
            for (int i = 0; i < value.Length; i++)
            {
                // A null argument still takes a slot with a null value, which keeps later
                // positions aligned.
                if (value[i] == null)
                {
                    l_dp.Add(new dsParams("", null));
                    continue;
                }
                // Arrays are expanded one level: getParam(1, new[] { 2, 3 }, null) yields four
                // entries: 1, 2, 3 and null. An array nested inside an array is added as a single
                // value, and strings are kept whole.
                if (value[i].GetType().IsArray)
                {
                    var os = (Array)value[i];
                    for (int j = 0; j < os.Length; j++)
                    {
                        l_dp.Add(new dsParams("", os.GetValue(j)));
                    }
                }
                else
                {
                    l_dp.Add(new dsParams("", value[i]));
                }
            }
            return l_dp;
        }

        /// <summary>
        /// 检查传入的参数集合是否全部不为空
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool notNull(params JToken[] token)
        {
            // Passing no tokens counts as not filled, so isNull() with no arguments returns true.
            if (token == null || token.Length == 0) return false;
            for (int i = 0; i < token.Length; i++)
            {
                // Uses the token's string form, so a token whose text is empty or whitespace
                // counts as blank.
                if (token[i] == null || string.IsNullOrWhiteSpace(token[i] + "")) return false;
            }
            return true;
        }


        /// <summary>
        /// 检查传入的参数集合是否全部不为空--功能同notNull，按自己的理解，人类想到的逆反思维
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static bool isNull(params JToken[] token)
        {
            return !notNull(token);
        }

        public static bool notNull(params string[] str)
        {
            // Same rule for strings: false for a null or empty array, or if any element is null,
            // empty or whitespace.
            if (str == null || str.Length == 0) return false;
            for (int i = 0; i < str.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(str[i])) return false;
            }
            return true;
        }

        public static bool isNull(params string[] str)
        {
            return !notNull(str);
        }


        public static bool notNull(System.Data.DataTable dt)
        {
            // A table with columns but no rows counts as empty.
            return dt != null && dt.Rows.Count != 0;
        }

        public static bool isNull(System.Data.DataTable dt)
        {
            return !notNull(dt);
        }

        public static bool notNull(object obj)
        {
            // Blank means null, or a string form that is empty or whitespace, such as "  ".
            return obj != null && !string.IsNullOrWhiteSpace(obj + "");
        }

        public static bool isNull(object obj)
        {
            return !notNull(obj);
        }


        /// <summary>
        /// 判空之后取字符值
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static string str(JToken token, string defaultValue = null)
        {
            // Blank input, including whitespace-only text, yields defaultValue, or "" when that is
            // null. Non-blank text is returned untrimmed.
            return notNull(token) ? token + "" : (defaultValue ?? "");
        }

        /// <summary>
        /// 判空之后取字符值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static string str(this object obj, string defaultValue = null)
        {
            // Extension form usable on any value: str(null, "x") gives "x", and " a " comes back
            // unchanged as " a ".
            return notNull(obj) ? obj + "" : (defaultValue ?? "");
        }
        /// <summary>
        /// 是否在范围内
        /// </summary>
        /// <param name="value"></param>
        /// <param name="ary"></param>
        /// <returns></returns>
        public static bool IsIn(this string value, params string[] ary)
        {
            return !NotIn(value, ary);
        }

        /// <summary>
        /// 不在范围内
        /// </summary>
        /// <param name="value"></param>
        /// <param name="ary"></param>
        /// <returns></returns>
        public static bool NotIn(this string value, params string[] ary)
        {
            // Uses an exact, case-sensitive match via Contains. A null list counts as no match, so
            // NotIn is then true and IsIn false.
            return ary == null ? true : !ary.Contains(value);
        }

        /// <summary>
        /// 兼容多种数据库的分页sql（区分Oracle,Polar与其它数据库）
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fields"></param>
        /// <param name="pageIndex"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public static string getPageSql(string tableName, string fields, int pageIndex, int pageSize, string orderStr, string whereStr = null)
        {
            var da = DBHelper.dataaccess;
            // Prefixes every field with the a alias; for example, "id,name" gives "a.id,a.name". A
            // space after a comma stays after the dot.
            string tmpFields = "a." + string.Join(",a.", fields.Split(','));
            string w = "";
            if (!string.IsNullOrWhiteSpace(whereStr))
            {
                w = "where " + whereStr;
            }
            // Row bounds for the 1-based page pageIndex with pageSize rows: page 3 of size 10
            // keeps row_ 21 through 30.
            if (da.DBType.IsIn("ORACLE", "POLAR"))
            {
                return @"SELECT * FROM (SELECT ROW_NUMBER () OVER (order by " + orderStr + ") row_, "
                                            + tmpFields + @"  FROM " + tableName + @" a "
                                            + w + " ) WHERE row_ > " + (pageIndex - 1) * pageSize
                                            + @" AND row_ <= " + pageIndex * pageSize;
            }
            else
            {
                // Same query, but the derived table gets the name _temptbname1, which SQL Server
                // requires for a subquery in FROM.
                return @"SELECT * FROM (SELECT ROW_NUMBER () OVER (order by " + orderStr + ") row_, "
                                            + tmpFields + @"  FROM " + tableName + @" a "
                                            + w + " ) _temptbname1 WHERE row_ > " + (pageIndex - 1) * pageSize
                                            + @" AND row_ <= " + pageIndex * pageSize;
            }
        }

        public static string getPageSql(string sql, int pageIndex, int pageSize)
        {
            DataAccess da = DBHelper.dataaccess;
            // The dialect comes from the DBType of DBHelper.dataaccess, not from any argument.
            if (da.DBType == "MYSQL")
            {
                // MySQL LIMIT takes the offset and then the count: page 2 of size 20 appends "
                // limit 20,20".
                return sql + " limit " + (pageIndex - 1) * pageSize + "," + pageSize;
            }
            else if (da.DBType.IsIn("ORACLE", "POLAR"))
            {
                // ROWNUM is assigned as rows are produced. The inner query keeps the first
                // pageIndex*pageSize rows and the outer query drops the earlier pages, so page 3
                // of size 10 keeps rows 21 to 30.
                return "SELECT * FROM (SELECT tps.*, ROWNUM row_ from(" + sql + ") tps"
                        + " WHERE ROWNUM <= " + pageIndex * pageSize + ") WHERE row_ > " + (pageIndex - 1) * pageSize;
            }
            else
            {
                string temp_sql = sql.Trim();
                // The condition given to EX.Error is true when the trimmed text is shorter than 7
                // characters or does not start with "SELECT " (including the space).
                EX.Error(temp_sql.Length < 7 || temp_sql.Substring(0, 7).ToUpper() != "SELECT ", "无效的分页sql,必须以SELECT 开始");
                // Adds TOP only when neither "SELECT TOP" nor TOP after extra spaces is already
                // present. Page 3 of size 10 gives SELECT TOP 30.
                if (temp_sql.Substring(0, 11).ToUpper() != "SELECT TOP" && temp_sql.Substring(7).TrimStart().Substring(0, 3).ToUpper() != "TOP")
                {
                    temp_sql = "SELECT TOP " + pageIndex * pageSize + " " + temp_sql.Substring(7);
                }
                // ORDER BY 1 sorts by the first output column, which OFFSET needs. With TOP 30 and
                // offset 20, the result holds at most rows 21 to 30.
                return "select * from (" + temp_sql + ") _temptbname1"
                            + " order by 1 offset " + (pageIndex - 1) * pageSize + " row fetch next " + pageIndex * pageSize + " rows only ";
            }
        }

        /// <summary>
        /// 查询配置
        /// </summary>
        /// <param name="key">键</param>
        /// <returns></returns>
        public static string GetAppSetting(string key)
        {
            // Returns null when the key is absent from appSettings.
            return System.Configuration.ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// 获取路径
        /// </summary>
        /// <param name="path">文件夹</param>
        /// <param name="fileName">文件名</param>
        /// <returns></returns>
        [Obsolete("请使用替代方法GetFilePath")]
        public static string GetPath(string path, string fileName)
        {
            var basedir = AppDomain.CurrentDomain.BaseDirectory;
            // Drops the last character of BaseDirectory, normally its trailing separator, so path
            // is expected to start with a separator.
            basedir = basedir.Substring(0, basedir.Length - 1);
            return basedir + path + fileName;

        }

        /// <summary>
        /// 下载网络文件
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <param name="path">存储路径</param>
        /// <param name="fileName">文件名称</param>
        /// <returns></returns>
        public static bool Download(string url, string path, string fileName)
        {
            bool result = false;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                // Copies the response in 10000-byte chunks until Read returns 0.
                byte[] buffer = new byte[10000];
                var realSize = -1;
                var basedir = AppDomain.CurrentDomain.BaseDirectory;
                basedir = basedir.Substring(0, basedir.Length - 1);
                // Creates any missing folders on the target path first. FileMode.Create then
                // overwrites an existing file.
                Directory.CreateDirectory(Path.GetDirectoryName(basedir + path + fileName));
                using (var sw = new FileStream(basedir + path + fileName, FileMode.Create, FileAccess.Write))
                {
                    while ((realSize = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sw.Write(buffer, 0, realSize);
                    }
                    // True only if at least one byte was written, so an empty response body gives
                    // false. Errors from GetResponse are not caught here.
                    if (sw.Length > 0)
                    {
                        result = true;
                    }
                    sw.Flush();
                    sw.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// 获取路径（要获取完整路径/文件夹,路径中必须包含文件名）
        /// </summary>
        /// <param name="names">文件夹</param>
        /// <returns></returns>
        public static string GetFullPath(params string[] names)
        {
            var basedir = AppDomain.CurrentDomain.BaseDirectory;
            basedir = basedir.Substring(0, basedir.Length - 1);
            EX.Error(names == null || names.Length == 0, "请输入要获取的路径");
            // The condition given to EX.Error checks whether the last segment contains a dot,
            // which marks it as the file name.
            EX.Error(names[names.Length - 1].IndexOf(".") == -1, "完整路径中缺失文件名!");
            // Backslashes become forward slashes in the base and in each segment, giving a
            // /-separated result.
            string tmp = basedir.Replace("\\", "/");
            foreach (var item in names)
            {
                if (item.IsEmpty()) continue;
                EX.Error(item.IsEmpty(), "无效路径目录,空文件夹名称");
                string t = item.Replace("\\", "/");
                while (t.StartsWith("/"))
                {
                    t = t.Substring(1);
                }
                while (t.EndsWith("/"))
                {
                    t = t.Substring(0, t.Length - 1);
                }
                // A segment made only of slashes is skipped after trimming.
                if (t.IsEmpty()) continue;
                tmp = tmp + "/" + t;

            }
            return tmp;
        }
        /// <summary>
        /// 获取动态文件夹安全路径(最后一个文件夹后加/)
        /// </summary>
        /// <param name="names"></param>
        /// <returns></returns>
        public static string GetFilePath(params string[] names)
        {
            var basedir = AppDomain.CurrentDomain.BaseDirectory;
            basedir = basedir.Substring(0, basedir.Length - 1);
            EX.Error(names == null || names.Length == 0, "请输入要获取的路径");
            string tmp = basedir.Replace("\\", "/");
            foreach (var item in names)
            {
                if (item.IsEmpty()) continue;
                EX.Error(item.IsEmpty(), "无效路径目录,空文件夹名称");
                string t = item.Replace("\\", "/");
                while (t.StartsWith("/"))
                {
                    t = t.Substring(1);
                }
                while (t.EndsWith("/"))
                {
                    t = t.Substring(0, t.Length - 1);
                }
                if (t.IsEmpty()) continue;
                tmp = tmp + "/" + t;

            }
            // Same joining as GetFullPath, without the file-name check and with a trailing /, so a
            // file name can be appended directly.
            return tmp + "/";
        }
        /// <summary>
        /// 读取CSV中的字符串内容
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string getCSVStr(string filePath)
        {
            // Returns null rather than throwing when the file is missing.
            if (!File.Exists(filePath))
            {
                return null;
            }
            using (FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // Returns the whole file unparsed, decoded with Encoding.Default, whose code page
                // depends on the runtime and system.
                using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.Default))
                {
                    string abc = sr.ReadToEnd();
                    sr.Close();
                    fs.Close();
                    return abc;
                }
            }
        }
        /// <summary>
        /// 清除文件名与文件夹名可能的非法字符
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string FileFilterFileName(string str)
        {
            // Removes : ; / \ | , * ? " < > outright rather than replacing them; for example,
            // "a:b?.txt" becomes "ab.txt".
            string pattern = @"\:|\;|\/|\\|\||\,|\*|\?|\""|\<|\>";
            Regex r = new System.Text.RegularExpressions.Regex(pattern);
            string res = r.Replace(str, "");
            return res;
        }

        /// <summary>
        /// 0或1解析为bool
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool GetBool(string str)
        {
            // Only "1" or "true" in any letter case gives true. Null, "0", "yes" and everything
            // else give false.
            if (str == null) return false;
            else if (str.Equals("1") || str.ToLower().Equals("true")) return true;
            else return false;
        }
        /// <summary>
        /// 检查是否全部是数字
        /// </summary>
        /// <param name="_string"></param>
        /// <returns></returns>
        public static bool isNumberic(string _string)
        {
            if (string.IsNullOrEmpty(_string))
            {
                return false;
            }

            foreach (char c in _string)
            {
                // Accepts only ASCII 0–9, so signs, decimal points, spaces and non-ASCII digits
                // give false.
                if (c < '0' || c > '9')
                    return false;
            }
            return true;
        }
        /// <summary>
        /// 获取短UID--区别于GetSingleUniqueKey只能获取20数字为的唯一ID,该方法获取最长20位即可
        /// </summary>
        /// <returns></returns>
        public static string GetShortID()
        {
            var uid = Helper.GetSingleUniqueKey(true);
            // The key is split after 10 characters and each half is encoded separately. The key
            // therefore needs at least 10 characters, and each half goes through DecimalTo62's
            // digit and length condition.
            return DecimalTo62(uid.Substring(0, 10)) + DecimalTo62(uid.Substring(10));
        }

        /// <summary>
        /// Gives the symbol for each digit value from 0 to 61; a symbol's index in this string is
        /// its value.
        /// </summary>
        private static string keys = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";          //62个基本组成元素

        /// <summary>
        /// Radix 62, taken from the alphabet length.
        /// </summary>
        private static int exponent = keys.Length;        //基本的幂

        /// <summary>
        /// 10进制转换62进制
        /// </summary>
        /// <param name="num">10进制数字</param>
        /// <returns>62进制字符</returns>
        public static string DecimalTo62(string num)
        {
            EX.Error(!isNumberic(num) || num.Length > 19, "无效的数值,该10进制转62进制功能只能对19位(包含)以内的正整数进行转换");
            // Uses decimal rather than long because a 19-digit value such as 19 nines exceeds
            // long.MaxValue.
            decimal number = decimal.Parse(num);
            string returnStr = string.Empty;
            // The do-while emits at least one symbol, so 0 encodes as "0". For 125: 125 mod 62 = 1
            // gives "1", then (125-1)/62 = 2 gives "21".
            do
            {
                //最大数字除以基本幂数取余 获取最低位的数值
                decimal codeIndex = number % exponent;
                //根据数值获取最低位的62位符号组成部分 并附加到最终结果的最高位
                returnStr = keys[(int)codeIndex] + returnStr;
                //最大数字整除以基本幂数 把最后那位去掉继续做运算 
                number = (number - codeIndex) / exponent;
            } while (number > 0);
            return returnStr;
        }
        /// <summary>
        /// 62进制转换为长整形
        /// </summary>
        /// <param name="value">62进制</param>
        /// <returns>数值</returns>
        public static string DecimalFrom62(string value)
        {
            decimal tempA = 0;
            for (int i = 0; i < value.Length; i++)
            {
                int num = value.Length - 1 - i;
                // Adds each symbol's index times 62 to the power of its position from the right;
                // "21" gives 2*62 + 1 = 125. A character outside keys has IndexOf -1.
                tempA = tempA + keys.IndexOf(value[i]) * Pow(exponent, num);
            }
            return tempA.ToString();
        }
        private static decimal Pow(decimal baseNo, decimal x)
        {
            decimal value = 1;
            // Integer-power loop by repeated multiplication. An x of 0 or below returns 1.
            while (x > 0)
            {
                value *= baseNo;
                x--;
            }
            return value;
        }
    }
}
