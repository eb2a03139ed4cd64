/*
 * Turns IORMModel objects into parameterised INSERT, UPDATE, UPDATEDIRECT and DELETE statements,
 * runs them in transactions on a POLAR connection, and reads the tables back. The generated SQL
 * uses the class name, in capitals, as the table name. Each database test points DBHelper.DBFunc
 * at its connection and clears it in finally. The Table, ExcludeColumn and DesignatedColumn
 * attributes select which properties become columns. ORMCommon.TableNameAndPK supplies the key
 * columns that Helper.Exists matches on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARLAZA;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// UPDATE checks LASTMODIFYTIME as a version, and insert stores CREATETIME though the objects
    /// never set it.
    /// </summary>
    public class ORM_ITEM : IORMModel
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public DateTime LASTMODIFYTIME { get; set; }
        public DateTime CREATETIME { get; set; }
    }

    /// <summary>
    /// With Exclude search, every property is a column except those marked ExcludeColumn.
    /// </summary>
    [Table(SearchWays = SearchColumnWays.Exclude)]
    public class ORM_NOTE : IORMModel
    {
        public int ID { get; set; }
        public string NOTE { get; set; }
        [ExcludeColumn]
        public string EXTRA { get; set; }
    }

    /// <summary>
    /// With Designated search, only marked properties become columns, so EXTRA is left out.
    /// </summary>
    [Table(SearchWays = SearchColumnWays.Designated)]
    public class ORM_PART : IORMModel
    {
        [DesignatedColumn]
        public int ID { get; set; }
        [DesignatedColumn]
        public string NOTE { get; set; }
        public string EXTRA { get; set; }
    }

    public class t_cfg_item : IORMModel
    {
        public int ID { get; set; }
        public string CODE { get; set; }
        public string NAME { get; set; }
    }

    public class OrmTests
    {
        [Fact]
        public void OrmStatementsRunOnPolar()
        {
            using (var polar = new DataAccess("POLAR", "POLAR", Common.Polar))
            {
                polar.RunQuery("drop table if exists orm_item");
                polar.RunQuery("create table orm_item(id int primary key, name varchar(20), lastmodifytime timestamp, createtime timestamp)");
                try
                {
                    DBHelper.DBFunc = () => polar;
                    var rows = new List<ORM_ITEM> { new ORM_ITEM { ID = 1, NAME = "one" }, new ORM_ITEM { ID = 2, NAME = "two" } };
                    // Both rows are inserted in one transaction.
                    polar.TransRunQuery(rows.OperationSQLParams(OperationEnum.INSERT));
                    var stored = polar.GetTable("select id, lastmodifytime, createtime from orm_item where id = 1").Rows[0];
                    Assert.NotEqual(DBNull.Value, stored["CREATETIME"]);

                    // Carrying the stored LASTMODIFYTIME lets UPDATE pass its check; the update
                    // then moves the timestamp forward and leaves CREATETIME untouched.
                    var row = new ORM_ITEM { ID = 1, NAME = "uno", LASTMODIFYTIME = (DateTime)stored["LASTMODIFYTIME"] };
                    polar.TransRunQuery(row.OperationSQLParams<ORM_ITEM>(OperationEnum.UPDATE));
                    Assert.Equal("uno", polar.GetStringValue("select name from orm_item where id = ?", NH.getParam(1)));
                    Assert.True(polar.HasRecord("select 1 from orm_item where id = 1 and lastmodifytime > ?", NH.getParam(row.LASTMODIFYTIME)));
                    Assert.Equal(stored["CREATETIME"], polar.GetTable("select createtime from orm_item where id = 1").Rows[0][0]);

                    row.NAME = "stale";
                    // row still holds the old timestamp, so this UPDATE is refused with the
                    // friendly message and "uno" stays.
                    var refused = Assert.ThrowsAny<Exception>(() => polar.TransRunQuery(row.OperationSQLParams<ORM_ITEM>(OperationEnum.UPDATE)));
                    Assert.Equal("数据已在其它操作员处编辑，请刷新数据后重试", refused.Data["FriendlyMsg"]);
                    Assert.Equal("uno", polar.GetStringValue("select name from orm_item where id = 1"));

                    // UPDATEDIRECT skips the timestamp check and writes the stale name.
                    polar.TransRunQuery(row.OperationSQLParams<ORM_ITEM>(OperationEnum.UPDATEDIRECT));
                    Assert.Equal("stale", polar.GetStringValue("select name from orm_item where id = 1"));
                    // Passing "NAME" with a fresh object updates row 1's name, and row 2 is
                    // untouched.
                    polar.TransRunQuery(new ORM_ITEM { ID = 1, NAME = "only" }.OperationSQLParams<ORM_ITEM>(OperationEnum.UPDATEDIRECT, "NAME"));
                    Assert.Equal(new[] { "only", "two" }, polar.GetOneDimArray("select name from orm_item order by id"));

                    // DELETE needs only the key, so an object with just ID = 2 removes that row.
                    polar.TransRunQuery(new[] { new ORM_ITEM { ID = 2 } }.OperationSQLParams(OperationEnum.DELETE));
                    Assert.Equal(new[] { "1" }, polar.GetOneDimArray("select id from orm_item"));
                }
                finally
                {
                    DBHelper.DBFunc = null;
                }
            }
        }

        [Fact]
        public void TableAttributeLeavesColumnsOut()
        {
            using (var polar = new DataAccess("POLAR", "POLAR", Common.Polar))
            {
                polar.RunQuery("drop table if exists orm_note; drop table if exists orm_part");
                polar.RunQuery("create table orm_note(id int primary key, note varchar(20)); create table orm_part(id int primary key, note varchar(20))");
                try
                {
                    DBHelper.DBFunc = () => polar;
                    var note = new ORM_NOTE { ID = 1, NOTE = "n", EXTRA = "x" }.OperationSQLParams<ORM_NOTE>(OperationEnum.INSERT);
                    // EXTRA is excluded, leaving two placeholders.
                    Assert.Equal("insert into ORM_NOTE (ID,NOTE) values(?,?)", note[0].sql);
                    var part = new ORM_PART { ID = 1, NOTE = "p", EXTRA = "x" };
                    polar.TransRunQuery(part.OperationSQLParams<ORM_PART>(OperationEnum.INSERT).Concat(note).ToList());
                    part.NOTE = "q";
                    var update = part.OperationSQLParams<ORM_PART>(OperationEnum.UPDATEDIRECT);
                    // ID becomes the WHERE key and NOTE the only set column.
                    Assert.Equal("update ORM_PART set NOTE = ? where ID = ?", update[0].sql);
                    polar.TransRunQuery(update);
                    Assert.Equal("q", polar.GetStringValue("select note from orm_part where id = 1"));
                    Assert.Equal("n", polar.GetStringValue("select note from orm_note where id = 1"));
                }
                finally
                {
                    DBHelper.DBFunc = null;
                }
            }
        }

        [Fact]
        public void TableRegistryGivesPrimaryKeysForExists()
        {
            // t_cfg_item's keys are listed in order; the other two tables have none.
            Assert.Equal(new[] { "ID", "CODE" }, ORMCommon.TableNameAndPK["t_cfg_item"]);
            Assert.Empty(ORMCommon.TableNameAndPK["t_cfg_log"]);
            Assert.Empty(ORMCommon.TableNameAndPK["t_cfg_note"]);

            using (var da = new DataAccess())
            {
                da.RunQuery("drop table if exists t_cfg_item");
                da.RunQuery("create table t_cfg_item(id int, code varchar(5), name varchar(5))");
                da.RunQuery("insert into t_cfg_item values (1, 'a', 'x')");
            }
            // Exists matches on key columns only: a different NAME still finds the row, a
            // different CODE does not.
            Assert.True(Helper.Exists(new t_cfg_item { ID = 1, CODE = "a", NAME = "other" }));
            Assert.False(Helper.Exists(new t_cfg_item { ID = 1, CODE = "b" }));
        }
    }
}
