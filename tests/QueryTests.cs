/*
 * Runs DataAccess reads and writes against the default connection, each test building its own
 * table through Open so no rows are shared. The assertions pin down result shapes: column names
 * come back in capitals even for aliases. Depending on the method, null or missing values become
 * empty strings, nulls or defaults, and failures carry the SQL text or a fixed message.
 * Transaction tests cover rollback, required affected rows, and callbacks that run inside or after
 * the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GARLAZA;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests
{
    public class QueryTests
    {
        public class Item
        {
            public int ID { get; set; }
            public string NAME { get; set; }
            public decimal? PRICE { get; set; }
        }

        /// <summary>
        /// Recreates the named table with three rows, the third with a null name, and returns the
        /// open DataAccess, which the caller disposes.
        /// </summary>
        static DataAccess Open(string table)
        {
            var da = new DataAccess();
            da.RunQuery("drop table if exists " + table);
            da.RunQuery("create table " + table + "(id int primary key, name varchar(20), price decimal(10,2), grp varchar(5))");
            da.RunQuery("insert into " + table + " values (?,?,?,?),(?,?,?,?),(?,?,?,?)",
                NH.getParam(1, "a", 1.5m, "x", 2, "b", 2.5m, "x", 3, null, 3.5m, "y"));
            return da;
        }

        [Fact]
        public void TablesDatasetsAndClones()
        {
            using (var da = Open("q_tables"))
            {
                // Parameters bind by position to ?, so ids 2 and 3 match.
                var dt = da.GetTable("select id, name from q_tables where id >= ? order by id", NH.getParam(2));
                Assert.Equal(new[] { "ID", "NAME" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.Equal(2, dt.Rows.Count);

                var given = new DataTable();
                // A supplied table is filled and returned as the same instance.
                Assert.Same(given, da.GetTable("select id from q_tables", null, given));
                Assert.Equal(3, given.Rows.Count);

                // Statements separated by ; give one table each.
                var ds = da.GetDataset("select id as lower_id from q_tables; select 1 as two");
                Assert.Equal("LOWER_ID", ds.Tables[0].Columns[0].ColumnName);
                Assert.Equal("TWO", ds.Tables[1].Columns[0].ColumnName);

                // The clone keeps all four columns but no rows.
                var clone = da.GetTableClone("select * from q_tables");
                Assert.Equal(0, clone.Rows.Count);
                Assert.Equal(4, clone.Columns.Count);
            }
        }

        [Fact]
        public void ScalarsAndTheirDefaultsAndErrors()
        {
            using (var da = Open("q_scalars"))
            {
                Assert.Equal("b", da.GetStringValue("select name from q_scalars where id = ?", NH.getParam(2)));
                // No row gives an empty string rather than null.
                Assert.Equal("", da.GetStringValue("select name from q_scalars where id = 9"));
                Assert.Equal(3, da.GetInt("select count(*) from q_scalars"));
                // The third argument is a default used when there is no row or the value is not a
                // number; without it, both cases throw.
                Assert.Equal(7, da.GetInt("select id from q_scalars where id = 9", null, 7));
                Assert.Equal(7, da.GetInt("select name from q_scalars where id = 1", null, 7));
                Assert.Contains("无返回结果", Assert.ThrowsAny<Exception>(() => da.GetInt("select id from q_scalars where id = 9")).Message);
                Assert.Contains("转换数字失败", Assert.ThrowsAny<Exception>(() => da.GetInt("select name from q_scalars where id = 1")).Message);
                Assert.True(da.HasRecord("select 1 from q_scalars where id = ?", NH.getParam(3)));
                Assert.False(da.HasRecord("select 1 from q_scalars where id = ?", NH.getParam(4)));
                // The error message includes the failing statement after "SQL : ".
                Assert.Contains("SQL : select nothing", Assert.ThrowsAny<Exception>(() => da.GetStringValue("select nothing from q_scalars")).Message);
            }
        }

        [Fact]
        public void GoBatchesRunForDbTypeSqlOverOdbc()
        {
            using (var da = new DataAccess("SQL", "ODBC", Common.MariaDbOdbc))
            {
                da.RunQuery("drop table if exists q_go");
                // Lines holding GO, in any case and with leading spaces, split the text into
                // separate batches for the SQL type, even on this ODBC connection.
                da.RunQuery("create table q_go(id int)\r\ngo\r\ninsert into q_go values (1)\r\n  GO\r\ninsert into q_go values (2)");
                Assert.Equal(2, da.GetInt("select count(*) from q_go"));
            }
        }

        [Fact]
        public void TransactionsCommitAndRollBackWithTheirCallbacksAndProgress()
        {
            using (var da = Open("q_trans"))
            {
                var progress = new List<string>();
                da.ProgressEvent += (current, max) => progress.Add(current + "/" + max);
                Assert.True(da.TransRunQuery(new List<string> { "insert into q_trans(id) values (10)", "insert into q_trans(id) values (11)" }));
                // Progress is reported once, after both statements: 2 of 2.
                Assert.Equal(new[] { "2/2" }, progress);

                // Id 10 already exists, so the second insert fails and the first, id 12, is rolled
                // back with it.
                Assert.ThrowsAny<Exception>(() => da.TransRunQuery(new List<string> { "insert into q_trans(id) values (12)", "insert into q_trans(id) values (10)" }));
                Assert.False(da.HasRecord("select 1 from q_trans where id = 12"));

                // The true flag requires affected rows; id 99 does not exist, so the update fails
                // with the friendly message.
                var stale = Assert.ThrowsAny<Exception>(() => da.TransRunQuery(new List<TransParams>
                {
                    new TransParams("update q_trans set name = ? where id = ?", NH.getParam("z", 99), true)
                }));
                Assert.Contains("没有影响任何行", stale.Message);
                Assert.Equal("数据已在其它操作员处编辑，请刷新数据后重试", stale.Data["FriendlyMsg"]);

                using (var other = new DataAccess())
                {
                    bool? seenInside = null, seenAfter = null;
                    // With IsUnderTrans the check assigned to AC runs before commit, when the
                    // other connection cannot yet see id 13; the second check, without the flag,
                    // runs after commit and sees it.
                    var inside = new TransParams("insert into q_trans(id, name) values (?, ?)", NH.getParam(13, "in"), true, "own message")
                    {
                        IsUnderTrans = true,
                        AC = () => seenInside = other.HasRecord("select 1 from q_trans where id = 13")
                    };
                    var after = new TransParams("update q_trans set name = ? where id = ?", NH.getParam("after", 13), true)
                    {
                        AC = () => seenAfter = other.HasRecord("select 1 from q_trans where id = 13")
                    };
                    da.TransRunQuery(new List<TransParams> { inside, after });
                    Assert.False(seenInside);
                    Assert.True(seenAfter);
                }

                // An exception from a callback inside the transaction rolls it back, and the
                // thrown message adds a fixed text.
                var failing = new TransParams("insert into q_trans(id) values (14)") { IsUnderTrans = true, AC = () => throw new InvalidOperationException("no") };
                var ex = Assert.ThrowsAny<Exception>(() => da.TransRunQuery(new List<TransParams> { failing }));
                Assert.Contains("运行外部事务逻辑时异常", ex.Message);
                Assert.False(da.HasRecord("select 1 from q_trans where id = 14"));
            }
        }

        [Fact]
        public void ReaderShapes()
        {
            using (var da = Open("q_shapes"))
            {
                string sql = "select id, name, price from q_shapes order by id";
                var all = da.GetDynamicList(sql);
                // Nulls stay as DBNull by default; passing true leaves null columns out of the
                // row, and the callback can add keys.
                Assert.Equal(DBNull.Value, all[2]["name"]);
                var filled = da.GetDynamicList(sql, null, true, row => { row["extra"] = 1; return row; });
                Assert.False(filled[2].ContainsKey("name"));
                Assert.Equal(1, filled[0]["extra"]);

                Assert.Equal("b", da.GetKeyValue(sql, "id", "name")["2"]);
                // A null value maps to an empty string.
                Assert.Equal("", da.GetKeyValue(sql, "id", "name")["3"]);

                Assert.Equal(2.5m, (decimal)da.GetKeyRow(sql, "id")["2"]["price"]);
                string grouped = "select grp, id from q_shapes order by id";
                // Two rows share grp x, so GetKeyRow throws unless false is passed; with false,
                // the first row, id 1, is kept.
                Assert.Contains("已存在", Assert.Throws<EX>(() => da.GetKeyRow(grouped, "grp")).Message);
                Assert.Equal(1, (int)da.GetKeyRow(grouped, "grp", null, false)["x"]["id"]);

                var groups = da.GetKeyGroup("grp", grouped);
                Assert.Equal(2, groups["x"].Count);
                // The key name must match as written in the query, so GRP fails where grp works.
                Assert.Contains("键字段不存在", Assert.Throws<EX>(() => da.GetKeyGroup("GRP", grouped)).Message);

                Assert.Equal("a", (string)da.GetJObject(sql)["name"]);
                // No row gives null.
                Assert.Null(da.GetJObject("select id from q_shapes where id = 9"));

                var obj = da.GetObj<Item>("select id as ID, name as NAME, price as PRICE from q_shapes where id = ?", NH.getParam(2));
                Assert.Equal(2.5m, obj.PRICE);
                Assert.Null(da.GetObj<Item>("select id as ID from q_shapes where id = 9"));

                Assert.Equal(3, da.GetJArray(sql).Count);
                var items = da.GetList<Item>("select id as ID, name as NAME, price as PRICE from q_shapes order by id");
                // A null NAME stays null in typed lists and becomes a JSON null token in GetList.
                Assert.Equal(new[] { "a", "b", null }, items.Select(i => i.NAME));
                Assert.Equal(JTokenType.Null, da.GetList(sql)[2]["name"].Type);

                // Only the first column is taken, with null as an empty string.
                Assert.Equal(new[] { "a", "b", "" }, da.GetOneDimArray("select name, id from q_shapes order by id"));
                // Each row becomes strings: the null name is empty and the decimal keeps its
                // two-place scale, 3.50.
                Assert.Equal(new[] { "3", "", "3.50" }, da.GetTwoDimArray(sql)[2]);
            }
        }
    }
}
