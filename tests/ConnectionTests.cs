/*
 * Checks how DataAccess connects. It reads its defaults from appSettings and reaches one MariaDB
 * database through both the ODBC and MySQL drivers. It also checks PolarDB with ? parameters,
 * rollback of a failed transaction, and a reader that survives finalizers. Wrong driver types, a
 * MySQL string without Database, and plain strings where encryption is required are refused. Tests
 * that need different settings run in their own AppDomain through Common.InDomain.
 */
using System;
using System.Runtime.CompilerServices;
using GARLAZA;
using Runtime_Library;
using Xunit;

namespace BackEnd.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectsFromAppSettingsAndRoundTripsRowsWithParameters()
        {
            using (var da = new DataAccess())
            {
                Assert.Equal("MYSQL", da.DBType);
                // UID reports the Database value of the connection string.
                Assert.Equal("backend_test", da.UID);
                da.RunQuery("drop table if exists c_round");
                da.RunQuery("create table c_round(id int, name varchar(20))");
                // Values fill the ? placeholders in order. Passing "it's" as a parameter keeps the
                // quote out of the SQL text.
                da.RunQuery("insert into c_round values (?,?),(?,?)", NH.getParam(1, "one", 2, "it's"));
                var dt = da.GetTable("select name from c_round where id = ?", NH.getParam(2));
                Assert.Equal("it's", dt.Rows[0]["NAME"]);
            }
        }

        [Fact]
        public void ConnectsToMariaDbOverOdbc()
        {
            // The first argument names the SQL dialect and the second the driver. The row written
            // over ODBC is read back below through the MySQL driver.
            using (var da = new DataAccess("MARIADB", "ODBC", Common.MariaDbOdbc))
            {
                da.RunQuery("drop table if exists c_odbc");
                da.RunQuery("create table c_odbc(id int, name varchar(20))");
                da.RunQuery("insert into c_odbc values (?,?)", NH.getParam(7, "seven"));
                Assert.Equal("seven", da.GetStringValue("select name from c_odbc where id = ?", NH.getParam(7)));
            }
            using (var da = new DataAccess("MARIADB", "MYSQL", Common.MySql))
            {
                Assert.Equal("seven", da.GetStringValue("select name from c_odbc where id = ?", NH.getParam(7)));
            }
        }

        [Fact]
        public void ConnectsToPolarAndRewritesParameters()
        {
            using (var da = new DataAccess("POLAR", "POLAR", Common.Polar))
            {
                da.RunQuery("drop table if exists c_polar");
                da.RunQuery("create table c_polar(id int primary key, name varchar(20))");
                da.RunQuery("insert into c_polar values (?,?),(?,?)", NH.getParam(1, "one", 2, "two"));
                // The ? placeholders work on PolarDB too: id > 0 and name <> "one" leave only row
                // 2.
                var dt = da.GetTable("select name from c_polar where id > ? and name <> ?", NH.getParam(0, "one"));
                Assert.Equal("two", dt.Rows[0]["NAME"]);

                // The second insert repeats primary key 1. The error text carries "SQL:", and the
                // count stays at 2, so the first insert was rolled back as well.
                var ex = Assert.ThrowsAny<Exception>(() => da.TransRunQuery(new System.Collections.Generic.List<string>
                {
                    "insert into c_polar values (3, 'three')",
                    "insert into c_polar values (1, 'again')"
                }));
                Assert.Contains("SQL:", ex.Message);
                Assert.Equal(2, da.GetInt("select count(*) from c_polar"));
            }

            // Npgsql hands a pooled connection's reader on; a disposed instance's finalizer must not close it.
            ReadThenDispose();
            using (var da = new DataAccess("POLAR", "POLAR", Common.Polar))
            using (var dr = da.FillReader("select id from c_polar order by id"))
            {
                // Forces the finalizer of the instance dropped in ReadThenDispose to run before
                // the new reader is used.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Assert.True(dr.Read());
                Assert.Equal(1, dr.GetInt32(0));
            }
        }

        /// <summary>
        /// NoInlining keeps that DataAccess in a frame that has returned, so it can be collected
        /// before GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ReadThenDispose()
        {
            using (var da = new DataAccess("POLAR", "POLAR", Common.Polar))
                da.GetOneDimArray("select id from c_polar");
        }

        [Fact]
        public void RefusesAWrongDriverTypeAndAMySqlStringWithoutDatabase()
        {
            var wrong = Assert.ThrowsAny<Exception>(() => new DataAccess("MYSQL", "NOSUCH", Common.MySql));
            Assert.Contains("数据连接驱动类型不正确", wrong.Message);

            // A MySQL string without Database throws EX, not a general exception.
            var noDb = Assert.Throws<EX>(() => new DataAccess("MYSQL", "MYSQL", "Server=127.0.0.1;Uid=backend;Pwd=backend"));
            Assert.Contains("MYSQL连接中没有Database属性", noDb.Message);
        }

        static void ReadThroughEncryptedString()
        {
            using (var da = new DataAccess())
            {
                // Reads a value back through "select ?", which only succeeds if the decrypted
                // string connects.
                Common.Result(da.GetStringValue("select ?", NH.getParam("secret ok")));
            }
        }

        static void ConnectWithPlainStringWhileEncryptionIsRequired()
        {
            try { new DataAccess(); Common.Result("connected"); }
            catch (Exception ex) { Common.Result(ex.Message); }
        }

        [Fact]
        public void EncryptedConnectionStringIsDecryptedAndAPlainOneRefused()
        {
            // Encrypts with the same key Decrypto uses, and DbEncrypt "1" makes the domain expect
            // that format.
            string encrypted = AESEncryption.AESEncrypt(Common.MySql, new LicenseBase().getkey());
            Assert.Equal("secret ok", Common.InDomain("encrypted.config", ReadThroughEncryptedString,
                "DbEncrypt", "1", "DbConnectionString", encrypted));

            // With DbEncrypt "1" and the plain default string, the constructor's error message
            // becomes the result.
            Assert.Contains("当前连接字符串要求为加密格式", Common.InDomain("plain.config", ConnectWithPlainStringWhileEncryptionIsRequired,
                "DbEncrypt", "1"));
        }

        static void LicenceStatus()
        {
            using (var da = new DataAccess())
            {
                // Joins passFlag, days, malls and the static MallNum so that one string crosses
                // the domain boundary.
                Common.Result(da.passFlag + "," + da.days + "," + da.malls + "," + DataAccess.MallNum);
            }
        }

        [Fact]
        public void LicenceIsRefusedWithoutAKeyAndWithAnotherMachinesKey()
        {
            Assert.Equal("False,0,0,0", Common.InDomain("nokey.config", LicenceStatus));
            // The encrypted part is valid for this key, but the prefix does not belong to this
            // machine. The licence is still refused.
            string otherMachine = "0123456789abcdef0123456789abcdef" + AESEncryption.AESEncrypt("2099-01-01|5", new LicenseBase().getkey());
            Assert.Equal("False,0,0,0", Common.InDomain("key.config", LicenceStatus, "LicenseKey", otherMachine));
        }

        [Fact]
        public void HardInfoUnzipsWhatHelperCompressed()
        {
            Assert.Equal("cpu|mac|3", new HardInfoClass().unzipstring(Helper.StringCompress("cpu|mac|3")));
        }
    }
}
