/*
 * Builds a license string from an information file and an expiry date. The file's text, after
 * hardInfo.unzipstring, is split on '|'; the first two fields are hashed into a check code, and
 * the expiry date plus the third field are passed to AESEncryption.AESEncrypt with the key from
 * getkey, and the check code is prefixed to that result.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Web.Security;
using System.Data;


namespace Runtime_Library
{
    internal sealed class LicenseBase
    {
        #region SoftLicense.info


        /// <summary>
        /// 產生license
        /// </summary>
        /// <param name="expire">使用期限</param>
        /// <param name="li_path">資訊本體</param>
        /// <returns></returns>
        public string biuldlicense(DateTime expire, string li_path)
        {
            byte[] fileBytes = System.IO.File.ReadAllBytes(li_path);
            string FileString = Encoding.UTF8.GetString(fileBytes);
            String[] value;
            HardInfoClass hardInfo = new HardInfoClass();
            // The text must split into at least three '|' fields, otherwise indexing value[2]
            // throws IndexOutOfRangeException.
            value = hardInfo.unzipstring(FileString).Split('|');
            // HashPasswordForStoringInConfigFile returns 32 uppercase hex digits for MD5; lowering
            // them means the first 32 characters of the license are always the lowercase check
            // code.
            string checkcode = FormsAuthentication.HashPasswordForStoringInConfigFile((value[0] + "|" + value[1]), "MD5").ToLower();
            string licensecode = AESEncryption.AESEncrypt(expire.ToString("yyyy-MM-dd") + "|" + value[2], getkey());
            return checkcode + licensecode;
        }



        //ascii code
        int[] key = { 75, 69, 89, 95, 80, 76, 65, 67, 69, 72, 79, 76, 68, 69, 82, 95 };

        public static String Chr(int asciiCode)
        {
            // Values from 128 to 255 pass this check, but ASCIIEncoding decodes bytes above 127 as
            // '?'.
            if (asciiCode < 0 || asciiCode > 255)
            {
                throw new Exception("ASCII Code is not valid.");
            }
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();
            byte[] byteArray = new byte[] { (byte)asciiCode };
            return asciiEncoding.GetString(byteArray);
        }

        public string getkey()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // One character per entry, so the key string has 16 characters.
            foreach (int k in key)
            {
                sb.Append(Chr(k));
            }
            return sb.ToString();
        }

        #endregion
    }
}
