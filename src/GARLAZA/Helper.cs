/*
 * Static utilities that work independently of each other. They cover random key generation from a
 * cryptographic source, GZip+Base64 string compression, copying the first rows of a DataTable,
 * GZip file compression and decompression, and a primary-key existence check against the database.
 * StringCompress pairs with StringDeCompress and CompressFile with DecompressFile, each side
 * relying on the other's byte layout. EX uses GetSingleUniqueKey for its default Code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GARLAZA
{
    /// <summary>
    /// 唯一ID、字符串 生成类
    /// </summary>
    public class Helper
    {
        #region 生成唯一串方法
        /// <summary>
        /// 生成唯一值,20位
        /// </summary>
        /// <returns></returns>
        public static string GetSingleUniqueKey(bool IsOnlyNumber = false)
        {
            // Both branches ask for one 20-character string and take it from the returned list.
            if (IsOnlyNumber)
                return GetUniqueKey(20, 1).First();
            else
                return GetUniqueKey("ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890", 20, 1).First();
        }

        /// <summary>
        /// 生成count个strLength位的随机字符串，字符串仅包含数字
        /// </summary>
        /// <param name="strlength">字符串长度</param>
        /// <param name="count">生成个数</param>
        /// <returns></returns>
        public static List<string> GetUniqueKey(int strlength, int count)
        {
            string chars = "1234567890";
            byte[] b = new byte[1];
            RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
            List<string> ls = new List<string>();

            for (int i = 0; i < count; i++)
            {
                b = new byte[strlength];
                // GetNonZeroBytes fills the buffer with values 1 to 255, one byte per output
                // character.
                rand.GetNonZeroBytes(b);
                StringBuilder sb = new StringBuilder(strlength);
                foreach (byte bb in b)
                {
                    // Each byte picks a character by modulo: byte 37 gives 37 % 10 = 7, which is
                    // '8'. A count of 0 returns an empty list.
                    sb.Append(chars[bb % chars.Length]);
                }
                ls.Add(sb.ToString());
            }
            return ls;
        }

        /// <summary>
        /// 生成count个strLength位的随机字符串
        /// </summary>
        /// <param name="chars">自定义的生成字符数组</param>
        /// <param name="strlength">字符串长度</param>
        /// <param name="count">生成个数</param>
        /// <returns></returns>
        public static List<string> GetUniqueKey(string chars, int strlength, int count)
        {
            byte[] b = new byte[1];
            RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
            List<string> ls = new List<string>();

            for (int i = 0; i < count; i++)
            {
                b = new byte[strlength];
                rand.GetNonZeroBytes(b);
                StringBuilder sb = new StringBuilder(strlength);
                foreach (byte bb in b)
                {
                    // Same mapping with a caller-supplied alphabet: with the 36-character set in
                    // GetSingleUniqueKey, byte 40 gives 40 % 36 = 4, which is 'E'. An empty chars
                    // string makes the modulo divide by zero.
                    sb.Append(chars[bb % chars.Length]);
                }
                ls.Add(sb.ToString());
            }
            return ls;
        }
        #endregion

        #region 字符串压缩与解压
        ///<summary>
        /// 字符串压缩
        ///</summary>
        ///<param name="strUncompressed"></param>
        ///<returns></returns>
        public static string StringCompress(string strUncompressed)
        {
            // Encodes as UTF-16 (Encoding.Unicode), so StringDeCompress must decode with the same
            // encoding.
            byte[] bytData = System.Text.Encoding.Unicode.GetBytes(strUncompressed);
            MemoryStream ms = new MemoryStream();
            Stream s = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress);
            s.Write(bytData, 0, bytData.Length);
            // Closing the GZip stream writes its final block and trailer into ms; reading ms
            // before this would give incomplete data.
            s.Close();
            byte[] compressedData = (byte[])ms.ToArray();
            return System.Convert.ToBase64String(compressedData, 0, compressedData.Length);
        }
        ///<summary>
        /// 字符串解压
        ///</summary>
        ///<param name="strCompressed"></param>
        ///<returns></returns>
        public static string StringDeCompress(string strCompressed)
        {
            StringBuilder strBuilder = new StringBuilder();
            int totalLength = 0;
            // Reverses StringCompress: Base64 decode, GZip decompress, then UTF-16 decode in
            // chunks of up to 4096 bytes until Read returns 0.
            byte[] bytCompressed = System.Convert.FromBase64String(strCompressed);
            System.IO.Stream s = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(bytCompressed), System.IO.Compression.CompressionMode.Decompress);
            byte[] bytData = new byte[4096];
            while (true)
            {
                int readSize = s.Read(bytData, 0, bytData.Length);
                if (readSize > 0)
                {
                    totalLength += readSize;
                    strBuilder.Append(System.Text.Encoding.Unicode.GetString(bytData, 0, readSize));
                }
                else
                {
                    break;
                }
            }
            s.Close();
            return strBuilder.ToString();
        }
        #endregion

        #region 取DataTable里的指定行数，同时保留DataTable的格式
        /// <summary>
        /// 取DataTable里的指定行数，同时保留DataTable的格式
        /// </summary>
        /// <param name="TopItem"></param>
        /// <param name="oDT"></param>
        /// <returns></returns>
        public static System.Data.DataTable DtSelectTop(int TopItem, System.Data.DataTable oDT)
        {
            // With fewer rows than TopItem, the same table instance is returned rather than a
            // copy. With exactly TopItem rows or more, a new table is built.
            if (oDT.Rows.Count < TopItem)
                return oDT;
            else
            {
                // Clone copies the schema and constraints but no rows, so ImportRow can add rows
                // that keep their values and state. Example: 10 rows with TopItem 3 gives a new
                // 3-row table.
                System.Data.DataTable newdt = oDT.Clone();
                System.Data.DataRow[] dr = oDT.Select("1=1");
                for (int i = 0; i < TopItem; i++)
                {
                    newdt.ImportRow(dr[i]);
                }
                return newdt;
            }
        }
        #endregion

        #region 文件压缩(zip)与解压(unzip)
        /// <summary>
        /// 压缩文件
        /// </summary>
        /// <param name="iFile">待压缩文件</param>
        /// <param name="oFile">压缩后文件</param>
        public static void CompressFile(string iFile, string oFile)
        {
            if (!System.IO.File.Exists(iFile))
            {
                throw new System.IO.FileNotFoundException("文件未找到!");
            }
            byte[] buffer = null;
            System.IO.FileStream fs = null;
            System.IO.FileStream destFileStream = null;
            System.IO.Compression.GZipStream zipStream = null;
            try
            {
                fs = new System.IO.FileStream(iFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                buffer = new byte[fs.Length];
                //读取文件
                int readCount = fs.Read(buffer, 0, buffer.Length);
                // The whole file is read in one call into a buffer the size of the file; a short
                // read throws instead of compressing partial data.
                if (readCount != buffer.Length)
                {
                    throw new ApplicationException("压缩文件异常!");
                }
                destFileStream = new System.IO.FileStream(oFile, System.IO.FileMode.Create, System.IO.FileAccess.Write);
                // leaveOpen is true, so the file stream must be closed separately after zipStream.
                zipStream = new System.IO.Compression.GZipStream(destFileStream, System.IO.Compression.CompressionMode.Compress, true);
                zipStream.Write(buffer, 0, buffer.Length);
            }
            finally
            {
                if (fs != null) fs.Close();
                // zipStream is closed before destFileStream because closing it writes the GZip
                // trailer into the still-open file.
                if (zipStream != null) zipStream.Close();
                if (destFileStream != null) destFileStream.Close();
            }
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="iFile">待解压文件</param>
        /// <param name="oFile">解压后文件</param>
        public static void DecompressFile(string iFile, string oFile)
        {
            if (!System.IO.File.Exists(iFile))
            {
                throw new System.IO.FileNotFoundException("文件未找到!");
            }
            System.IO.FileStream fs = null;
            System.IO.FileStream outFileStream = null;
            System.IO.Compression.GZipStream zipStream = null;
            byte[] bLen = new byte[4];
            try
            {
                fs = new System.IO.FileStream(iFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                zipStream = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress, true);
                //后4位表示原文件大小
                int posTotal = (int)fs.Length - 4;
                // The GZip trailer ends with the original size as a 4-byte little-endian value, so
                // the last 4 bytes are read before rewinding to 0 for decompression.
                fs.Position = posTotal;
                fs.Read(bLen, 0, 4);
                fs.Position = 0;
                int totalCount = BitConverter.ToInt32(bLen, 0);
                // The 100 spare bytes let the last Read still ask for 100 bytes at offset
                // totalCount. For a 250-byte original, the buffer is 350 and reads of 100, 100 and
                // 50 are followed by a read of 0 at offset 250.
                byte[] buffer = new byte[totalCount + 100];
                int offset = 0;
                int totalReadCount = 0;
                while (true)
                {
                    int bytesRead = zipStream.Read(buffer, offset, 100);
                    if (bytesRead == 0)
                    {
                        break;
                    }
                    offset += bytesRead;
                    totalReadCount += bytesRead;
                }
                // Only the bytes actually decompressed are written, not the whole buffer.
                outFileStream = new System.IO.FileStream(oFile, System.IO.FileMode.Create);
                outFileStream.Write(buffer, 0, totalReadCount);
                outFileStream.Flush();
            }
            finally
            {
                if (fs != null) fs.Close();
                if (zipStream != null) zipStream.Close();
                if (outFileStream != null) outFileStream.Close();
            }
        }
        #endregion

        #region 判断记录存在：判断依据使用主键如子表存储主键
        /// <summary>
        /// 根据指定主键Exists
        /// </summary>
        /// <typeparam name="T">仅限于T: IORMModel的类型</typeparam>
        /// <param name="t">T的实例，限定的主键必须不为null</param>
        /// <returns></returns>
        public static bool Exists<T>(T t) where T : IORMModel
        {
            bool ret = false;
            // The data access object from DBHelper is disposed when the using block ends.
            using (var Conn = DBHelper.dataaccess)
            {
                string table = typeof(T).Name;
                // Primary-key names come from ORMCommon.TableNameAndPK, keyed by the type name,
                // which is also used as the table name.
                string[] pkkeys = global::ORMCommon.TableNameAndPK[table];
                PropertyInfo[] ps = typeof(T).GetProperties();
                List<GARLAZA.dsParams> param = new List<GARLAZA.dsParams>();
                string sql = $"select 1 from {table} where ";
                foreach (var pkname in pkkeys)
                {
                    // Key names with no matching public property on T are skipped without adding a
                    // condition or a parameter.
                    var p = ps.Where(x => x.Name == pkname).FirstOrDefault();
                    if (p != null)
                    {
                        if (param.Count == 0)
                            sql += $"{p.Name} = ? ";
                        else
                            sql += $"and {p.Name} = ? ";
                        // Parameters are positional "?" markers added in key order. Keys ID and
                        // LINE on Order give "select 1 from Order where ID = ? and LINE = ? " with
                        // two values.
                        param.Add(new GARLAZA.dsParams("", p.GetValue(t, null)));
                    }
                }
                var retstr = Conn.GetStringValue(sql, param, CommandType.Text);
                // Any non-empty string returned for the select 1 counts as an existing row.
                ret = !string.IsNullOrEmpty(retstr);
            }
            return ret;
        }
        #endregion
    }
}
