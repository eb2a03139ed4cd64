/*
 * Tests DBHelper's choice of a shared DataAccess and its row helpers. On the desktop, binding
 * shares one instance. On the web, one instance is kept per request, or per thread when there is
 * no request. A closed instance is replaced by a new open one. The row helpers cover inserts,
 * updates and deletes by key, and reads in several shapes. DBFunc is reset in finally blocks so an
 * override does not leak into other tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using GARLAZA;
using Xunit;

namespace BackEnd.Tests
{
    public class DBHelperTests
    {
        [Fact]
        public void DesktopSharesOneDataAccessAfterBindingAndReplacesAClosedOne()
        {
            try
            {
                DBHelper.DBFunc = null;
                // Before binding, each read of dataaccess gives a new instance.
                Assert.NotSame(DBHelper.dataaccess, DBHelper.dataaccess);
                DBHelper.BindGlobalDataAccess();
                var shared = DBHelper.dataaccess;
                Assert.Same(shared, DBHelper.dataaccess);
                // Closing the shared connection makes the next read create and keep a fresh, open
                // instance.
                shared.dbcon.Close();
                var replaced = DBHelper.dataaccess;
                Assert.NotSame(shared, replaced);
                Assert.Equal(ConnectionState.Open, replaced.dbcon.State);
            }
            finally
            {
                DBHelper.DBFunc = null;
            }
        }

        static void WebRequest()
        {
            // Outside a web host, Mono's first HttpContext switches ConfigurationManager to System.Web's
            // configuration system, which does not find this domain's web.config: keep the domain's own.
            var configSystem = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            object own = configSystem.GetValue(null);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            configSystem.SetValue(null, own);
            DBHelper.BindGlobalDataAccess();
            var first = DBHelper.dataaccess;
            // The request's instance is the one stored in HttpContext.Items["DS"].
            bool same = first == DBHelper.dataaccess && first == HttpContext.Current.Items["DS"];
            first.dbcon.Close();
            var replaced = DBHelper.dataaccess;
            bool kept = replaced != first && replaced == DBHelper.dataaccess && replaced == HttpContext.Current.Items["DS"];
            // Each query adds its duration to Items["CostTime"]. A 0.05 s sleep must add at least
            // 40 ms, which leaves slack for timer granularity.
            replaced.GetTable("select 1");
            var cost = (TimeSpan)HttpContext.Current.Items["CostTime"];
            replaced.GetStringValue("select sleep(0.05)");
            bool added = (TimeSpan)HttpContext.Current.Items["CostTime"] >= cost + TimeSpan.FromMilliseconds(40);
            // The four flags are joined in order; the test expects "True,True,True,True".
            Common.Result(NH.IsWeb + "," + same + "," + kept + "," + added);
        }

        /// <summary>
        /// With no HttpContext, a thread keeps its own instance across reads, and another thread
        /// gets a different one.
        /// </summary>
        static void WebWithoutContext()
        {
            DBHelper.BindGlobalDataAccess();
            var mine = DBHelper.dataaccess;
            DataAccess theirs = null;
            var t = new Thread(() => theirs = DBHelper.dataaccess);
            t.Start();
            t.Join();
            Common.Result((mine == DBHelper.dataaccess) + "," + (theirs != null && theirs != mine));
        }

        [Fact]
        public void WebKeepsOneDataAccessPerRequestOrPerThread()
        {
            // Both bodies run in a domain configured by web.config, where NH.IsWeb is expected to
            // be true.
            Assert.Equal("True,True,True,True", Common.InDomain("web.config", WebRequest));
            Assert.Equal("True,True", Common.InDomain("web.config", WebWithoutContext));
        }

        [Fact]
        public void RowsAreInsertedUpdatedReadAndDeletedByKey()
        {
            var da = new DataAccess();
            da.RunQuery("drop table if exists h_rows");
            da.RunQuery("create table h_rows(id int, name varchar(20), qty int)");
            try
            {
                // Every DBHelper call below uses this one DataAccess.
                DBHelper.DBFunc = () => da;
                Assert.True(DBHelper.InsertRow(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "id", 1 }, { "name", "a" }, { "qty", 5 } } }));
                Assert.True(DBHelper.InsertRow(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "id", 2 }, { "name", "b" } } }));
                // The table has no key, so a second row with id 2 is accepted.
                Assert.True(DBHelper.InsertRow(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "id", 2 }, { "name", "c" } } }));
                Assert.False(DBHelper.InsertRow(new DBRow { tableName = "h_rows" }));

                // Both "@@" keys go into the match, so the row with id 1 and qty 5 gets the name
                // "A".
                Assert.True(DBHelper.UpdateRowByID(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "name", "A" }, { "@@id", 1 }, { "@@qty", 5 } } }));
                Assert.Equal("A", DBHelper.GetStr("select name from h_rows where id = ?", NH.getParam(1)));
                // Without an "@@" key there is nothing to match, and the method returns false.
                // With only an "@@" key there is nothing to set, which also returns false.
                Assert.False(DBHelper.UpdateRowByID(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "name", "x" } } }));
                Assert.False(DBHelper.UpdateRowByID(new DBRow { tableName = "h_rows", Cols = new Dictionary<string, object> { { "@@id", 1 } } }));

                Assert.Equal(2, DBHelper.GetRowByID("h_rows", "id", 2).Rows.Count);
                // A blank key column gives null instead of running a query.
                Assert.Null(DBHelper.GetRowByID("h_rows", " ", 2));
                // With two rows for id 2 the delete returns false and removes nothing, so three
                // rows remain.
                Assert.False(DBHelper.DeleteRowByID("h_rows", "id", 2));
                Assert.Equal(3, DBHelper.GetInt("select count(*) from h_rows"));
                Assert.True(DBHelper.DeleteRowByID("h_rows", "id", 1));
                Assert.False(DBHelper.DeleteRowByID("h_rows", "id", 1));
                Assert.False(DBHelper.HasRecord("select 1 from h_rows where id = 1"));

                string sql = "select id, name from h_rows order by name";
                // Rows come back ordered b then c. Both have id 2, and the later row wins, so key
                // "2" holds "c".
                Assert.Equal("c", DBHelper.GetKeyValue(sql, "id", "name")["2"]);
                // With these arguments the first row for a key is kept: "b".
                Assert.Equal("b", (string)DBHelper.GetKeyRow(sql, "id", null, false)["2"]["name"]);
                Assert.Equal("b", (string)DBHelper.GetJObject(sql)["name"]);
                Assert.Equal(2, DBHelper.GetJArray(sql).Count);
                Assert.Equal(2, DBHelper.GetList(sql).Count);
                Assert.Equal(new[] { "b", "c" }, DBHelper.GetOneDimArray("select name from h_rows order by name"));
                // Index [1][1] is the second row's second column, name "c".
                Assert.Equal("c", DBHelper.GetTwoDimArray(sql)[1][1]);
                Assert.Equal(2, DBHelper.GetObj<QueryTests.Item>("select id as ID from h_rows").ID);
                Assert.Equal(2, DBHelper.GetList<QueryTests.Item>("select id as ID from h_rows").Count);
            }
            finally
            {
                DBHelper.DBFunc = null;
            }
        }
    }
}
