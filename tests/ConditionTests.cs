/*
 * Checks that one list of MemoryCondition picks the same rows in four ways: as SQL through
 * ORMCommon.query, and as compiled expressions over typed objects, DataRows and dictionaries. It
 * also checks paging, row caps, sorting, error reporting, null handling in the in-memory filters,
 * and predicate composition. Table() rebuilds a five-row fixture whose nulls, apostrophe, empty
 * name and deleted flag the expected IDs depend on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using GARLAZA;
using GARLAZA.Transform;
using Xunit;

namespace BackEnd.Tests
{
    public class CondItem
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string TAGS { get; set; }
        public int? QTY { get; set; }
        public decimal? PRICE { get; set; }
        public double? RATE { get; set; }
        public DateTime? MADE { get; set; }
    }

    public class ConditionTests
    {
        /// <summary>
        /// Logic defaults to And, so only cases that need Or pass it.
        /// </summary>
        static MemoryCondition C(string field, MType type, MOperator op, object value, MLogic logic = MLogic.And)
        {
            return new MemoryCondition { Field = field, Type = type, Operator = op, value = value, Logic = logic };
        }

        /// <summary>
        /// Drops the table and creates it again, so every run starts from the same five rows. The
        /// caller disposes the returned DataAccess.
        /// </summary>
        static DataAccess Table()
        {
            var da = new DataAccess();
            da.RunQuery("drop table if exists cond_item");
            da.RunQuery("create table cond_item(ID int, NAME varchar(20), TAGS varchar(20), QTY int, PRICE decimal(10,2), RATE double, MADE datetime, EB_ISDELETE char(1))");
            // Eight ? placeholders per row are filled in order. Row 3 has null TAGS and QTY and
            // EB_ISDELETE "1". Row 4 has an empty NAME and null RATE and MADE.
            da.RunQuery("insert into cond_item values (?,?,?,?,?,?,?,?),(?,?,?,?,?,?,?,?),(?,?,?,?,?,?,?,?),(?,?,?,?,?,?,?,?),(?,?,?,?,?,?,?,?)", NH.getParam(
                1, "apple", "[red][big]", 5, 1.5m, 0.5, new DateTime(2020, 1, 5, 13, 0, 0), "0",
                2, "banana", "[yellow]", 10, 2.5m, 1.5, new DateTime(2020, 1, 6, 8, 0, 0), "0",
                3, "it's", null, null, 3.5m, 2.5, new DateTime(2020, 2, 1), "1",
                4, "", "[red]", 20, 4.5m, null, null, "0",
                5, "cherry", "[red][small]", 15, 5.5m, 3.5, new DateTime(2020, 1, 31, 23, 0, 0), "0"));
            return da;
        }

        /// <summary>
        /// Sorting makes comparisons independent of the order in which rows come back.
        /// </summary>
        static int[] Ids(DataTable dt)
        {
            return dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["ID"])).OrderBy(i => i).ToArray();
        }

        [Fact]
        public void SqlAndInMemoryFiltersPickTheSameRows()
        {
            // Maps expected IDs to conditions. For example, NAME like "an" matches banana (2), and
            // Or QTY = 20 adds 4. A lone Or condition still filters (only 1). NotEqual, NotIn and
            // NotLikeIn keep rows whose value is null or empty. MADE Equal "2020-01-05" matches
            // the 13:00 row, so a date-only value covers the whole day. In the last case, QTY > 5
            // gives 2, 4 and 5, and the Or group with NAME like "'" adds 3.
            var cases = new Dictionary<int[], List<MemoryCondition>>
            {
                { new[] { 2, 4 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.Like, "an"), C("QTY", MType.Mint, MOperator.Equal, 20, MLogic.Or) } },
                { new[] { 2, 3, 4, 5 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.NotEqual, "apple") } },
                { new[] { 1 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.Equal, "apple", MLogic.Or) } },
                { new[] { 5 }, new List<MemoryCondition> { new MemoryCondition { Field = "", subCondition = new SubCondition { toParentLogic = MLogic.Or, l_Condition = { C("ID", MType.Mint, MOperator.Equal, 5) } } } } },
                { new[] { 3 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.Equal, "it's") } },
                { new[] { 1, 5 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.In, "apple,cherry") } },
                { new[] { 1, 2 }, new List<MemoryCondition> { C("NAME", MType.Mstring, MOperator.Between, "apple,banana") } },
                { new[] { 1, 2, 4, 5 }, new List<MemoryCondition> { C("TAGS", MType.Mstring, MOperator.LikeIn, "red,yellow") } },
                { new[] { 2, 3 }, new List<MemoryCondition> { C("TAGS", MType.Mstring, MOperator.NotLikeIn, "red") } },
                { new[] { 1, 2 }, new List<MemoryCondition> { C("QTY", MType.Mint, MOperator.Between, "5,15") } },
                { new[] { 3, 4, 5 }, new List<MemoryCondition> { C("QTY", MType.Mint, MOperator.NotIn, "5,10") } },
                { new[] { 3, 4, 5 }, new List<MemoryCondition> { C("PRICE", MType.Mdecimal, MOperator.LargeThan, "2.5") } },
                { new[] { 1, 2 }, new List<MemoryCondition> { C("RATE", MType.Mdouble, MOperator.LessEqualThan, 1.5) } },
                { new[] { 1 }, new List<MemoryCondition> { C("MADE", MType.Mdatetime, MOperator.Equal, "2020-01-05") } },
                { new[] { 1, 3, 4, 5 }, new List<MemoryCondition> { C("MADE", MType.Mdatetime, MOperator.NotEqual, "2020-01-06 10:00") } },
                { new[] { 1, 3 }, new List<MemoryCondition> { C("MADE", MType.Mdatetime, MOperator.In, "2020-01-05,2020-02-01,2020-01-06 08:00") } },
                { new[] { 1, 2, 5 }, new List<MemoryCondition> { C("MADE", MType.Mdatetime, MOperator.Between, "2020-01-01,2020-02-01") } },
                {
                    new[] { 2, 3, 4, 5 }, new List<MemoryCondition>
                    {
                        C("QTY", MType.Mint, MOperator.LargeThan, 5),
                        new MemoryCondition { Field = "", subCondition = new SubCondition { toParentLogic = MLogic.Or, l_Condition = { C("NAME", MType.Mstring, MOperator.Like, "'") } } }
                    }
                },
            };
            // The same rows are loaded as a DataTable, as typed objects and as dictionaries. Each
            // compiled filter must then agree with the SQL result.
            using (var da = Table())
            {
                var table = da.GetTable("select * from cond_item");
                var objects = table.ToList<CondItem>();
                var dicts = da.GetDynamicList("select * from cond_item");
                foreach (var c in cases)
                {
                    var mr = ORMCommon.query("cond_item", c.Value, null);
                    Assert.Null(mr.ErrorMsg);
                    Assert.Equal(c.Key, Ids(mr.result));
                    // makeexp<T> builds the predicate for typed objects, makeexp() for DataRows,
                    // and DynamicExp for dictionaries.
                    Assert.Equal(c.Key, objects.Where(c.Value.makeexp<CondItem>().Compile()).Select(o => o.ID).OrderBy(i => i));
                    Assert.Equal(c.Key, table.Rows.Cast<DataRow>().Where(c.Value.makeexp().Compile()).Select(r => (int)r["ID"]).OrderBy(i => i));
                    Assert.Equal(c.Key, dicts.Where(c.Value.DynamicExp().Compile()).Select(d => (int)d["ID"]).OrderBy(i => i));
                }
            }
        }

        [Fact]
        public void QueryPagesSortsCapsAndReportsErrors()
        {
            using (Table())
            {
                // With no conditions all five rows return, including row 3 with EB_ISDELETE "1".
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Ids(ORMCommon.query("cond_item", null, null).result));
                // PRICE > 3 matches rows 3, 4 and 5. With flag "false", row 3, which is marked
                // deleted, drops out.
                var notDeleted = ORMCommon.query("cond_item", new List<MemoryCondition> { C("PRICE", MType.Mdecimal, MOperator.LargeThan, 3) }, null, flag: "false");
                Assert.Equal(new[] { 4, 5 }, Ids(notDeleted.result));

                var byId = new SortParam { Field = "ID" };
                // Page size 2, page 2, sorted by ID: rows 3 and 4. The page count is 5 divided by
                // 2, rounded up, which is 3. The result table is named "Data".
                var page = ORMCommon.query("cond_item", null, null, 2, 2, true, byId);
                Assert.Equal(5, page.recordcount);
                Assert.Equal(3, page.pagecount);
                Assert.Equal(new[] { 3, 4 }, Ids(page.result));
                Assert.Equal("Data", page.result.TableName);

                // A cap of 3 limits recordcount to 3, so the page count becomes 3 divided by 2,
                // rounded up, which is 2.
                var capped = ORMCommon.query("cond_item", null, 3, 2, 1, true, byId);
                Assert.Equal(3, capped.recordcount);
                Assert.Equal(2, capped.pagecount);

                var desc = ORMCommon.query("cond_item", null, 2, sp: new SortParam { Field = "PRICE", SortDirection = Direction.DESC });
                // The query returns the two highest prices, 5.5 and 4.5, in descending order. Ids
                // is not used here, so the order itself is checked.
                Assert.Equal(new[] { 5, 4 }, desc.result.Rows.Cast<DataRow>().Select(r => (int)r["ID"]));

                // The server's message about the missing table comes back in ErrorMsg.
                Assert.Contains("doesn't exist", ORMCommon.query("no_such_table", null, null).ErrorMsg);
            }
        }

        [Fact]
        public void InMemoryFilterRules()
        {
            var items = new[] { new CondItem { ID = 1, QTY = 5 }, new CondItem { ID = 2, QTY = 6 }, new CondItem { ID = 3 } };
            // The unknown field's own test is not applied. Only the group ID < 3 filters, which
            // keeps items 1 and 2.
            var unknownWithGroup = new List<MemoryCondition>
            {
                new MemoryCondition { Field = "NOSUCH", value = "x", subCondition = new SubCondition { l_Condition = { C("ID", MType.Mint, MOperator.LessThan, 3) } } }
            };
            Assert.Equal(new[] { 1, 2 }, items.Where(unknownWithGroup.makeexp<CondItem>().Compile()).Select(o => o.ID));
            // Type 1 is Mint and Operator 2 is Equal. The JSON number decodes as a long but still
            // compares with the int? QTY, so only item 1 (QTY 5) matches.
            var fromJson = "[{\"Type\":1,\"Field\":\"QTY\",\"Operator\":2,\"value\":5}]".JsonToObject<List<MemoryCondition>>();
            Assert.IsType<long>(fromJson[0].value);
            Assert.Equal(new[] { 1 }, items.Where(fromJson.makeexp<CondItem>().Compile()).Select(o => o.ID));

            var one = C("QTY", MType.Mint, MOperator.LargeEqualThan, 6);
            Assert.Equal(new[] { 2 }, items.Where(one.makeexp<CondItem>().Compile()).Select(o => o.ID));
            // A null condition builds a predicate that accepts every item.
            Assert.Equal(3, items.Count(((MemoryCondition)null).makeexp<CondItem>().Compile()));

            var table = new DataTable();
            table.Columns.Add("QTY", typeof(long));
            table.Rows.Add(6L);
            table.Rows.Add(DBNull.Value);
            // The long 6 passes QTY >= 6, and the DBNull row fails without throwing.
            Assert.Equal(1, table.Rows.Cast<DataRow>().Count(one.makeexp().Compile()));
            Assert.Equal(2, table.Rows.Cast<DataRow>().Count(((MemoryCondition)null).makeexp().Compile()));

            var dicts = new[] { new Dictionary<string, object> { { "QTY", 7m } }, new Dictionary<string, object>() };
            // A decimal 7 passes the Mint comparison. A dictionary without the key fails.
            Assert.Equal(1, dicts.Count(one.DynamicExp().Compile()));
            Assert.Equal(2, dicts.Count(((MemoryCondition)null).DynamicExp().Compile()));
        }

        [Fact]
        public void SortingAndPredicateComposition()
        {
            var items = new[] { new CondItem { ID = 1, PRICE = 2 }, new CondItem { ID = 2, PRICE = 1 } };
            // sorting<T> returns a key selector for PRICE: ascending puts price 1 (ID 2) first.
            Assert.Equal(new[] { 2, 1 }, items.OrderBy(ORMCommon.sorting<CondItem>(new SortParam { Field = "PRICE" })).Select(o => o.ID));
            // Field lookup is case-sensitive: "price" gives null.
            Assert.Null(ORMCommon.sorting<CondItem>(new SortParam { Field = "price" }));

            // False matches nothing. Or with True matches both items, and True And ID == 2 matches
            // one.
            var none = PredicateExtensions.False<CondItem>();
            Assert.Equal(0, items.Count(none.Compile()));
            Assert.Equal(2, items.Count(none.Or(PredicateExtensions.True<CondItem>()).Compile()));
            Assert.Equal(1, items.Count(PredicateExtensions.True<CondItem>().And(o => o.ID == 2).Compile()));
        }
    }
}
